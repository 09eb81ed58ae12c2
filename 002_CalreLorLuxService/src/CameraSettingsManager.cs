/*
 * Keeps one camera settings entry per color channel (red, green and blue), seeded from the first
 * settings the device reports, and tracks which entry is active. Device reports arrive through
 * ProcessDeviceCameraSettings. Caller changes arrive through ChangeColorChannel and
 * ChangeSettings. All three share _lock, write the active entry back into the list, and push
 * caller changes to the device before announcing them on the two subjects. Until the device has
 * reported once, ActiveSettings is null and ChangeColorChannel does nothing.
 */
using CalreLor.Common.Util;
using Device.Cameras;
using Device.Cameras.Settings;
using Device.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace CalreLor.LuxService
{
    public class CameraSettingsManager : IDisposable
    {
        #region fields
        private readonly IReactiveDevice _device;
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();
        private readonly Subject<CameraSettings> _colorChannelChangedSubject = new Subject<CameraSettings>();
        private readonly Subject<CameraSettings> _cameraSettingsChangedSubject = new Subject<CameraSettings>();
        private readonly object _lock = new object();
        private bool _isDisposed;
        private IList<CameraSettings> _availableCameraSettings = new List<CameraSettings>();
        #endregion

        #region ctor
        public CameraSettingsManager(IReactiveDevice device)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
            // The subscription goes into _subscriptions so that Dispose also stops device reports
            // from reaching this instance.
            _subscriptions.Add(device.CurrentCameraSetting.Subscribe(ProcessDeviceCameraSettings));
        }
        #endregion

        #region Observables
        public IObservable<CameraSettings> OnColorChannelChanged => _colorChannelChangedSubject.AsObservable();
        public IObservable<CameraSettings> OnCameraSettingsChanged => _cameraSettingsChangedSubject.AsObservable();
        #endregion

        #region Properties
        public IEnumerable<CameraSettings> AvailableCameraSettings => _availableCameraSettings.AsEnumerable();
        public CameraSettings ActiveSettings
        {
            get;
            private set;
        }
        #endregion

        #region Methods
        public void ChangeColorChannel(ColorChannel colorChannel)
        {
            lock (_lock)
            {
                if (ActiveSettings == null)
                {
                    return;
                }

                // Choosing the channel that is already active returns without touching the device
                // or raising events.
                if (ActiveSettings.ColorChannel == colorChannel)
                {
                    return;
                }

                // First throws InvalidOperationException if no entry has this channel. The seeded
                // list holds only red, green and blue.
                var settings = _availableCameraSettings.First(x => x.ColorChannel == colorChannel);
                ActiveSettings = settings;
                _device.SetNewSettings(settings);
                // The color channel event is raised before the general settings event, and both
                // carry the same settings object.
                _colorChannelChangedSubject.OnNext(settings);
                _cameraSettingsChangedSubject.OnNext(settings);
            }
        }

        /// <summary>
        /// Overwrites the active channel's entry in the list, so the exposure and gain stay with
        /// that channel when the caller switches away and back.
        /// </summary>
        public void ChangeSettings(CameraSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            lock (_lock)
            {
                if (ActiveSettings != null && settings.Equals(ActiveSettings))
                {
                    return;
                }

                var exposureRange = _device.ExposureRange;
                // The bounds are inclusive. With Minimum 10 and Maximum 1000, an exposure of 1000
                // is accepted and 1001 throws. The check runs before any state changes, so a
                // rejected value leaves the list, the device and the events untouched.
                if (settings.Exposure < exposureRange.Minimum || settings.Exposure > exposureRange.Maximum)
                {
                    throw new ArgumentOutOfRangeException(nameof(settings), settings, "Exposure must be in the range of " +
                                                          $"{exposureRange.Minimum}>=(exposure)<={exposureRange.Maximum}.");
                }

                if (ActiveSettings != null)
                {
                    // IndexOf finds the slot holding the current active entry, and the new
                    // settings take that slot, including whatever color channel they carry.
                    _availableCameraSettings[_availableCameraSettings.IndexOf(ActiveSettings)] = settings;
                }

                ActiveSettings = settings;
                _device.SetNewSettings(settings);
                _cameraSettingsChangedSubject.OnNext(settings);
            }
        }
        #endregion

        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose is not locked. A second call does nothing because _isDisposed is already set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    _subscriptions.Dispose();
                    _colorChannelChangedSubject.Dispose();
                    _cameraSettingsChangedSubject.Dispose();
                }

                _isDisposed = true;
            }
        }
        #endregion

        #region private methods
        private void ProcessDeviceCameraSettings(CameraSettings settings)
        {
            lock (_lock)
            {
                // On the first report, the list gets three entries that share the reported mode,
                // image size, exposure and gain, with auto-exposure off, and the entry matching
                // the reported channel becomes active. Nothing is sent to the device and no event
                // is raised.
                if (_availableCameraSettings == null ||
                    !_availableCameraSettings.Any() || ActiveSettings == null)
                {
                    _availableCameraSettings = new List<CameraSettings>
                    {
                        new CameraSettings(settings.Mode, settings.ImageSize, settings.Exposure,
                            settings.Gain, ColorChannel.Red, false),
                        new CameraSettings(settings.Mode, settings.ImageSize, settings.Exposure,
                            settings.Gain, ColorChannel.Green, false),
                        new CameraSettings(settings.Mode, settings.ImageSize, settings.Exposure,
                            settings.Gain, ColorChannel.Blue, false)
                    };
                    ActiveSettings = _availableCameraSettings.First(x => x.ColorChannel == settings.ColorChannel);
                    return;
                }

                // Reports that differ only in exposure, gain or channel are ignored, so the stored
                // per-channel values are not overwritten by the device.
                if (ActiveSettings.Mode == settings.Mode && ActiveSettings.ImageSize == settings.ImageSize)
                {
                    return;
                }

                // Every entry keeps its own exposure, gain, channel and auto-exposure flag and
                // takes the new mode and image size. For example, red at exposure 200 and green at
                // 300 both keep those values after a size change.
                _availableCameraSettings = _availableCameraSettings.Select(s =>
                    new CameraSettings(settings.Mode, settings.ImageSize,
                        s.Exposure, s.Gain, s.ColorChannel, s.UseAutoExposure)).ToList();

                if (ActiveSettings.ColorChannel != settings.ColorChannel)
                {
                    // Only the color channel event fires, and it carries the device's settings.
                    // ActiveSettings keeps its own channel.
                    _colorChannelChangedSubject.OnNext(settings);
                }

                var sSettings = ActiveSettings.With(mode: settings.Mode, imageSize: settings.ImageSize);
                // ActiveSettings still holds the old entry here, so this finds the rebuilt entry
                // for the active channel, which sSettings then replaces. That keeps ActiveSettings
                // an element of the list for later IndexOf lookups.
                var tSettings = _availableCameraSettings
                    .First(x => x.ColorChannel == ActiveSettings.ColorChannel);

                _availableCameraSettings[_availableCameraSettings.IndexOf(tSettings)] = sSettings;
                ActiveSettings = sSettings;
            }
        }
        #endregion
    }
}
