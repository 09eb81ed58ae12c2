/*
 * Mirrors the device's current camera setup into three stored setups, one per colour channel, and
 * pushes caller changes back to the device. Initialize must run first: it subscribes
 * ProcessDeviceCameraSettings to the device's setting stream, whose first value seeds the three
 * setups and picks the active one by the device's channel. Later device values matter only when
 * mode or image size differ; then the new mode and size are copied into every stored setup while
 * each channel keeps its own exposure, gain and other values. ChangeColorChannel and
 * ChangeSettings write to the device and then announce the result through two subjects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Device;
using Device.Cameras.Settings;
using Device.Interfaces;

namespace CalreLor.LuxService.Managers
{
    /// <summary>
    /// Keeps one camera setup per colour channel (green, red, brightfield) and the one in use; all changes
    /// to these go through _lock.
    /// </summary>
    public class CameraSettingsManager : IDisposable
    {
        private readonly IReactiveDevice _device;

        private bool _isDisposed;
        private readonly object _lock = new object();
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();
        /// <summary>
        /// Fires from ChangeColorChannel, and from ProcessDeviceCameraSettings when a mode or size
        /// change arrives with a channel other than the active one.
        /// </summary>
        private readonly Subject<CameraSettings> _colorChannelChangedSubject = new Subject<CameraSettings>();
        /// <summary>
        /// Fires from ChangeColorChannel and ChangeSettings only; updates that come from the device
        /// are not announced here.
        /// </summary>
        private readonly Subject<CameraSettings> _cameraSettingsChangedSubject = new Subject<CameraSettings>();

        /// <summary>
        /// Stays empty until the device reports its first setup; ProcessDeviceCameraSettings
        /// replaces the whole list rather than adding to it.
        /// </summary>
        private IList<CameraSettings> _availableCameraSettings = new List<CameraSettings>();

        public CameraSettingsManager(IReactiveDevice device) 
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
        }

        public IObservable<CameraSettings> OnColorChannelChanged => _colorChannelChangedSubject.AsObservable();

        public IObservable<CameraSettings> OnCameraSettingsChanged => _cameraSettingsChangedSubject.AsObservable();

        public IEnumerable<CameraSettings> AvailableCameraSettings => _availableCameraSettings.AsEnumerable();

        public CameraSettings ActiveSettings { get; private set; }

        public void Initialize()
        {
            _subscriptions.Add(_device.CurrentCameraSetting.Subscribe(ProcessDeviceCameraSettings));
        }

        public void ChangeColorChannel(ColorChannel colorChannel)
        {
            lock (_lock)
            {
                // Before the first device value there is nothing to switch to, and picking the
                // channel already in use emits no events.
                if (ActiveSettings == null || ActiveSettings.ColorChannel == colorChannel)
                {
                    return;
                }

                // Throws if no stored setup has this channel; the list only ever holds green, red
                // and brightfield once populated.
                var newSettings = _availableCameraSettings.First(x => x.ColorChannel == colorChannel);

                ActiveSettings = newSettings;

                // The device is updated before the subjects fire, so subscribers see a setup that
                // is already applied.
                _device.SetNewSettings(newSettings);

                _colorChannelChangedSubject.OnNext(newSettings);
                _cameraSettingsChangedSubject.OnNext(newSettings);
            }
        }

        public void ChangeSettings(CameraSettings settings, double focus)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }
            lock (_lock)
            {
                // The bounds are inclusive: with a range of 1 to 1000, exposures 1 and 1000 pass
                // while 0 and 1001 throw.
                var exposureRange = _device.ExposureRange;

                if (settings.Exposure < exposureRange.Minimum 
                    || settings.Exposure > exposureRange.Maximum)
                {
                    throw new ArgumentOutOfRangeException(nameof(settings), settings,
                        $"Exposure must be in the range of {exposureRange.Minimum}>=(exposure)<={exposureRange.Maximum}.");
                }

                // Overwrites the stored entry at the active setup's position, so switching to
                // another channel and back restores this setup; before seeding, the list is left
                // as it is.
                if (ActiveSettings != null)
                {
                    _availableCameraSettings[_availableCameraSettings.IndexOf(ActiveSettings)] = settings;
                }

                ActiveSettings = settings;

                _device.SetNewSettings(settings);
                // The focus argument is a base value shifted by the setup's own offset, e.g. focus
                // 10 with offset -2 moves the device to 8.
                _device.SetFocus(focus + settings.FocusOffset);
                _cameraSettingsChangedSubject.OnNext(settings);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A second call does nothing because of the _isDisposed check.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_isDisposed)
            {
                return;
            }

            if (disposing)
            {
                _subscriptions.Dispose();
                _colorChannelChangedSubject.Dispose();
                _cameraSettingsChangedSubject.Dispose();
            }

            _isDisposed = true;
        }

        private void ProcessDeviceCameraSettings(CameraSettings settings)
        {
            lock (_lock)
            {
                // Seeding case: all three copies take the device's values but with auto exposure
                // off, and the active one is chosen by the device's channel, so a channel outside
                // these three makes First throw.
                if (_availableCameraSettings == null || !_availableCameraSettings.Any() || ActiveSettings == null)
                {
                    _availableCameraSettings = new List<CameraSettings>
                    {
                        new CameraSettings(settings.Mode, settings.ImageSize, settings.Exposure,
                            settings.Gain, settings.Gamma, settings.Brightness, settings.FocusOffset, ColorChannel.Green, false),
                        new CameraSettings(settings.Mode, settings.ImageSize, settings.Exposure,
                            settings.Gain, settings.Gamma, settings.Brightness, settings.FocusOffset, ColorChannel.Red, false),
                        new CameraSettings(settings.Mode, settings.ImageSize, settings.Exposure,
                            settings.Gain, settings.Gamma, settings.Brightness, settings.FocusOffset, ColorChannel.Brightfield, false)
                    };

                    ActiveSettings = _availableCameraSettings.First(x => x.ColorChannel == settings.ColorChannel);

                    return;
                }

                // Same mode and size: exposure and other values reported by the device are
                // ignored, keeping the stored per-channel values.
                if (ActiveSettings.Mode == settings.Mode && ActiveSettings.ImageSize == settings.ImageSize)
                {
                    return;
                }

                // Rebuilds every stored setup with the device's mode and size while keeping each
                // channel's exposure, gain, gamma, brightness, focus offset and auto exposure
                // flag.
                _availableCameraSettings = _availableCameraSettings
                    .Select(s =>
                        new CameraSettings(settings.Mode, settings.ImageSize,
                        s.Exposure, s.Gain, s.Gamma, s.Brightness, s.FocusOffset, s.ColorChannel, s.UseAutoExposure))
                    .ToList();

                // The channel event carries the device's setup, not the stored one.
                if (ActiveSettings.ColorChannel != settings.ColorChannel)
                {
                    _colorChannelChangedSubject.OnNext(settings);
                }

                // ActiveSettings still refers to the old object, so its channel finds the rebuilt
                // entry, which is then replaced by a copy of the old active setup with the new
                // mode and size; the active channel stays the same even if the device reported
                // another.
                var activeSettings = ActiveSettings.With(settings.Mode, settings.ImageSize);
                var oldSetting = _availableCameraSettings.First(x => x.ColorChannel == ActiveSettings.ColorChannel);

                _availableCameraSettings[_availableCameraSettings.IndexOf(oldSetting)] = activeSettings;
                ActiveSettings = activeSettings;
            }
        }
    }
}
