// Stand-in for the maker's device library (newer generation, as 001_WelmeRix calls it): the device
// manager, the claim and the device, over the simulated microscopes of stubs/DeviceSimulation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using CalreLor.Camera.Settings;
using CalreLor.Device.Core.Enums;
using CalreLor.Device.Core.Models;
using CalreLor.Device.Device;
using CalreLor.Device.Device.Manager;
using CalreLor.Device.Interfaces;
using DeviceSimulation;
using ImageProcessing;

namespace CalreLor.Device.Device.Manager
{
    /// <summary>
    /// Attaches the simulated devices that the setting CALRELOR_DEVICES lists.
    /// </summary>
    public class DeviceManager : IDeviceManager, IDisposable
    {
        private readonly IList<SimulatedMicroscope> _microscopes = SimulatedMicroscope.FromSetting();
        private readonly Subject<DeviceMetadata> _deviceAttached = new Subject<DeviceMetadata>();

        public IObservable<DeviceMetadata> DeviceAttached => _deviceAttached.AsObservable();

        public void ForceNotifyDeviceAttached()
        {
            foreach (var microscope in _microscopes)
            {
                _deviceAttached.OnNext(new DeviceMetadata(new DeviceRef(microscope.Serial), new FirmwareInfo(microscope.HasFluo)));
            }
        }

        internal SimulatedMicroscope Find(DeviceRef deviceRef) =>
            _microscopes.FirstOrDefault(m => m.Serial == deviceRef.Serial)
            ?? throw new InvalidOperationException($"Device {deviceRef} is not attached.");

        public void Dispose()
        {
            foreach (var microscope in _microscopes)
            {
                microscope.Dispose();
            }
        }
    }
}

namespace CalreLor.Device.Device
{
    public class DeviceClaim : IDeviceClaim
    {
        public DeviceMetadata DeviceMetadata { get; private set; }

        public void SetClaim(DeviceMetadata deviceMetadata) => DeviceMetadata = deviceMetadata;
    }
}

namespace CalreLor.Device
{
    /// <summary>
    /// The claimed simulated device. A fluorescence channel switches the fluorescence LED on.
    /// </summary>
    public class ReactiveDevice : IReactiveDevice, IDisposable
    {
        private readonly SimulatedMicroscope _microscope;
        private readonly ReplaySubject<DeviceState> _state = new ReplaySubject<DeviceState>(2);
        private readonly BehaviorSubject<bool> _isZooming = new BehaviorSubject<bool>(false);
        private readonly BehaviorSubject<CameraSettings> _cameraSettings;

        public ReactiveDevice(IDeviceClaim deviceClaim, IDeviceManager deviceManager)
        {
            DeviceMetadata = deviceClaim.DeviceMetadata;
            _microscope = ((DeviceManager)deviceManager).Find(DeviceMetadata.DeviceRef);
            ExposureRange = new ExposureRange(SimulatedMicroscope.ExposureMinimum, SimulatedMicroscope.ExposureMaximum);
            _cameraSettings = new BehaviorSubject<CameraSettings>(new CameraSettings(DeviceMetadata,
                _microscope.IsZoomedNow ? CameraMode.Zoomed : CameraMode.FullFrame,
                new ImageSize(SimulatedMicroscope.FrameWidth, SimulatedMicroscope.FrameHeight),
                SimulatedMicroscope.ExposureMinimum, CameraSettings.MinimumGain,
                (CameraSettings.MinimumBrightness + CameraSettings.MaximumBrightness) / 2,
                0, LedChannel.Brightfield, false));
            // The state went through Connected to Ready; both are replayed, so a late subscriber
            // also sees the connection.
            _state.OnNext(DeviceState.Connected);
            _state.OnNext(DeviceState.Ready);
        }

        public DeviceMetadata DeviceMetadata { get; }
        public ExposureRange ExposureRange { get; }
        public IObservable<DeviceState> State => _state.AsObservable();
        public IObservable<CameraImage> ImageStream => _microscope.Frames;
        public IObservable<bool> IsZooming => _isZooming.AsObservable();
        public IObservable<double> TemperatureCelsius => _microscope.TemperatureCelsius;
        public IObservable<CameraSettings> CurrentCameraSetting => _cameraSettings.AsObservable();
        public IObservable<double> Focus => _microscope.Focus;

        public IObservable<FluoLedTemperatureState> FluoLedTemperatureState => DeviceMetadata.FirmwareInfo.HasFluo
            ? _microscope.Led.Select(led => new FluoLedTemperatureState(led.PowerPluggedIn, led.Overheated))
            : Observable.Never<FluoLedTemperatureState>();

        public void SetFocus(double normalisedFocus) => _microscope.SetFocus(Math.Max(0, Math.Min(1, normalisedFocus)));

        public Task<CameraImage> GetSnapshot(SnapType snapType) => _microscope.Frames.Take(1).ToTask();

        public void ZoomIn() => SetZoom(true);

        public void ZoomOut() => SetZoom(false);

        public void SetNewSettings(CameraSettings settings)
        {
            _microscope.SetFluoLed(settings.LedChannel != LedChannel.Brightfield);
            _cameraSettings.OnNext(settings);
        }

        public void SetLedOff() => _microscope.SetLedOff();

        public void Dispose()
        {
            _state.Dispose();
            _isZooming.Dispose();
            _cameraSettings.Dispose();
        }

        private void SetZoom(bool isZoomed)
        {
            _isZooming.OnNext(true);
            _microscope.SetZoom(isZoomed);
            _cameraSettings.OnNext(_cameraSettings.Value.With(mode: isZoomed ? CameraMode.Zoomed : CameraMode.FullFrame));
            _isZooming.OnNext(false);
        }
    }
}
