/*
 * Turns the device's raw image stream into JPEG byte arrays published through CameraImage, and
 * reports through StreamActive whether frames are flowing. StartStream subscribes to the device
 * stream, moves each frame onto this instance's own scheduler thread, encodes it at quality 0.93
 * and publishes it under _objLock. StopStream disposes that subscription and publishes false.
 * Start, stop, dispose and each frame's publishing step all share the lock, and Initialize runs
 * one short start and stop cycle before use.
 */
using System;
using System.IO;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Device.Interfaces;
using ImageProcessing;

namespace CalreLor.LuxService.Managers
{
    public class CameraStreamManager : IDisposable
    {
        private readonly IReactiveDevice _device;
        private readonly EventLoopScheduler _scheduler;

        /// <summary>
        /// Starts with an empty array, so a subscriber that arrives before any frame first receives
        /// an empty one.
        /// </summary>
        private readonly BehaviorSubject<byte[]> _cameraImageSubject = new BehaviorSubject<byte[]>(Array.Empty<byte>());
        /// <summary>
        /// Starts false and turns true only on the first frame after a StartStream call.
        /// </summary>
        private readonly BehaviorSubject<bool> _streamActiveSubject = new BehaviorSubject<bool>(false);

        private bool _isDisposed;
        private IDisposable _cameraStreamSubscription;
        private readonly object _objLock = new object();

        public CameraStreamManager(IReactiveDevice device)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
            // All encoding runs on one dedicated thread, one frame at a time in arrival order.
            _scheduler = new EventLoopScheduler(GetThread);
        }
        
        public IObservable<byte[]> CameraImage => _cameraImageSubject.AsObservable();

        public IObservable<bool> StreamActive => _streamActiveSubject.AsObservable();

        public void Initialize()
        {
            //starting and stopping before anyone subscribes to these subjects, 
            //makes sure the first frames aren't messed up.
            StartStream();
            // Blocks the calling thread for about one second.
            Task.Delay(1000).Wait();
            StopStream();
        }

        public void StartStream()
        {
            bool isFirst;

            lock (_objLock)
            {
                if (_isDisposed)
                {
                    throw new ObjectDisposedException(nameof(CameraStreamManager));
                }

                // Already streaming: a second start is ignored and does not announce the stream
                // again.
                if (_cameraStreamSubscription != null)
                {
                    return;
                }

                // The lambda captures this local, so each run gets its own flag and StreamActive
                // turns true again on the first frame of every new run.
                isFirst = true;

                _cameraStreamSubscription = _device.ImageStream
                    .ObserveOn(_scheduler)
                    .Where(cameraImage => cameraImage != null)
                    .OfType<CameraImage>()
                    .Subscribe(
                        cameraImage =>
                        {
                            byte[] jpegImage;

                            using (var stream = new MemoryStream())
                            {
                                // Encoding happens outside the lock; only the publishing step is
                                // serialized with Start, Stop and Dispose.
                                ImageSaver.SaveToMemoryStream(cameraImage, stream, ImageProcessingFormat.JPEG, 0.93);
                                jpegImage = stream.ToArray();
                            }

                            // A frame that encodes to nothing is dropped and does not change the
                            // active flag.
                            if (jpegImage == null || jpegImage.Length == 0)
                            {
                                return;
                            }

                            // A frame whose encoding ends after Dispose is dropped.
                            lock (_objLock)
                            {
                                if (_isDisposed)
                                {
                                    return;
                                }

                                _cameraImageSubject.OnNext(jpegImage);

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

                // False is published even when no stream was running, so repeated calls repeat the
                // value.
                _streamActiveSubject.OnNext(false);

                if (_cameraStreamSubscription == null)
                {
                    return;
                }

                _cameraStreamSubscription.Dispose();
                _cameraStreamSubscription = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Once this has run, StartStream and StopStream throw ObjectDisposedException.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            lock (_objLock)
            {
                if (_isDisposed)
                {
                    return;
                }

                if (disposing)
                {
                    _cameraImageSubject?.Dispose();
                    _streamActiveSubject?.Dispose();
                    _cameraStreamSubscription?.Dispose();
                    _scheduler.Dispose();
                }

                _isDisposed = true;
            }
        }

        /// <summary>
        /// Creating a new EventLoopScheduler thread per CameraStreamManager.
        /// </summary>
        private static Thread GetThread(ThreadStart ts) => new Thread(ts)
        {
            Name = "REC",
            IsBackground=true,
            Priority = ThreadPriority.AboveNormal
        };
    }
}
