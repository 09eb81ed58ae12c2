/*
 * Turns frames from the device's image stream into JPEG byte arrays and publishes them through
 * CameraImage, and reports through StreamActive whether frames are flowing. StartStream subscribes
 * to the device at most once at a time. The first non-empty image of each subscription sets
 * StreamActive to true, and StopStream publishes false and drops the subscription. Both outputs
 * are BehaviorSubjects, so a new subscriber immediately gets the last image (initially an empty
 * array) and the last state (initially false).
 */
using Device.Interfaces;
using ImageProcessing;
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace CalreLor.LuxService
{
    public class CameraStreamManager : IDisposable
    {
        #region Fields
        private readonly IReactiveDevice _device;
        private readonly object _objLock = new object();
        private readonly BehaviorSubject<byte[]> _cameraImageSubject = new BehaviorSubject<byte[]>(Array.Empty<byte>());
        private readonly BehaviorSubject<bool> _streamActiveSubject = new BehaviorSubject<bool>(false);
        private bool _isDisposed;
        private IDisposable _cameraStreamSubscription;
        #endregion

        #region ctor
        public CameraStreamManager(IReactiveDevice device)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
        }
        #endregion

        #region Observables
        public IObservable<byte[]> CameraImage => _cameraImageSubject.AsObservable();
        public IObservable<bool> StreamActive => _streamActiveSubject.AsObservable();
        #endregion

        #region Methods
        /// <summary>
        /// Blocks the calling thread for about one second while the stream runs, and leaves
        /// StreamActive at false.
        /// </summary>
        public void Initialize()
        {
            // Wait till image stream has been initialized
            StartStream();
            Task.Delay(1000).Wait();
            StopStream();
        }

        public void StartStream()
        {
            lock (_objLock)
            {
                if (_isDisposed)
                {
                    throw new ObjectDisposedException(nameof(CameraStreamManager));
                }

                // A second call while streaming returns early, so frames are never delivered
                // twice.
                if (_cameraStreamSubscription != null)
                {
                    return;
                }

                // Each StartStream creates a fresh flag, so after a stop and restart, the first
                // frame reports true again.
                var isFirst = true;
                // Null frames and items that are not CameraImage are dropped before encoding.
                _cameraStreamSubscription = _device.ImageStream.Where(cameraImage => cameraImage != null)
                    .OfType<CameraImage>()
                    .Subscribe(cameraImage =>
                {
                    byte[] image;
                    using (var memoryStream = new MemoryStream())
                    {
                        // Each frame is encoded into a new memory stream and copied out with
                        // ToArray, so every published array is independent of the stream.
                        ImageSaver.SaveToMemoryStream(cameraImage, memoryStream, ImageProcessingFormat.Jpeg, 0.93, false);
                        image = memoryStream.ToArray();
                    }

                    // Empty encodings are not published and do not count as the first frame.
                    if (image != null && image.Length > 0)
                    {
                        _cameraImageSubject.OnNext(image);
                        if (isFirst)
                        {
                            isFirst = false;
                            _streamActiveSubject.OnNext(true);
                        }
                    }
                });
            }
        }

        public void StopStream()
        {
            lock (_objLock)
            {
                if (_isDisposed)
                {
                    throw new ObjectDisposedException(nameof(CameraStreamManager));
                }

                // False is published even when no stream was running.
                _streamActiveSubject.OnNext(false);

                if (_cameraStreamSubscription != null)
                {
                    _cameraStreamSubscription.Dispose();
                    _cameraStreamSubscription = null;
                }
            }
        }
        #endregion

        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Taking the same lock as StartStream and StopStream keeps disposal from interleaving
            // with them. After disposal, both of those methods throw ObjectDisposedException.
            lock (_objLock)
            {
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        // StreamActive subscribers are not sent false before the subjects are
                        // disposed.
                        _cameraStreamSubscription?.Dispose();
                        (_cameraImageSubject as IDisposable)?.Dispose();
                        (_streamActiveSubject as IDisposable)?.Dispose();
                    }

                    _isDisposed = true;
                }
            }
        }
        #endregion
    }
}
