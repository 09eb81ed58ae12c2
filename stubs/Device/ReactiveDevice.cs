// Stand-in for the service's device API (global namespaces Device.*): the device manager that attaches
// the simulated microscopes (stubs/DeviceSimulation) that its setting lists, the per-scope device
// claim, and the reactive device that a scope talks to.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DeviceSimulation;
using global::Device;
using Device.Cameras.Settings;
using Device.Device;
using Device.Device.Manager;
using Device.Interfaces;
using ImageProcessing;

namespace Device.Interfaces
{
    public interface IReactiveDevice
    {
        IObservable<DeviceInfo> DeviceInfo { get; }
        IObservable<DeviceState> State { get; }
        IObservable<double> TemperatureCelsius { get; }
        IObservable<double> Focus { get; }
        IObservable<CameraSettings> CurrentCameraSetting { get; }
        IObservable<CameraImage> ImageStream { get; }
        IObservable<FluoLedTemperatureState> FluoLedTemperatureState { get; }
        ExposureRange ExposureRange { get; }
        void SetFocus(double focus);
        void ZoomIn();
        void ZoomOut();
        void SetNewSettings(CameraSettings settings);
        void SetLedOff();
    }

    public interface IDeviceSettings
    {
    }

    public interface IDeviceConfiguration
    {
    }
}

namespace Device.Device
{
    public interface IDeviceClaim
    {
        DeviceRef DeviceRef { get; }
        void SetClaim(DeviceRef deviceRef);
    }

    public class DeviceClaim : IDeviceClaim
    {
        public DeviceRef DeviceRef { get; private set; } = DeviceRef.None;

        public void SetClaim(DeviceRef deviceRef) => DeviceRef = deviceRef;
    }
}

namespace Device.Device.Manager
{
    public interface IDeviceManager
    {
        IObservable<DeviceRef> DeviceAttached { get; }
        void ForceNotifyDeviceAttached();
        void ForgetDevice(DeviceRef deviceRef);
    }

    public class DeviceManager : IDeviceManager, IDisposable
    {
        private readonly Subject<DeviceRef> _deviceAttached = new Subject<DeviceRef>();
        private readonly Dictionary<DeviceRef, SimulatedMicroscope> _devices;

        public DeviceManager()
        {
            _devices = SimulatedMicroscope.FromSetting().ToDictionary(d => new DeviceRef(d.Serial));
        }

        public IObservable<DeviceRef> DeviceAttached => _deviceAttached.AsObservable();

        public void ForceNotifyDeviceAttached()
        {
            List<DeviceRef> attached;
            lock (_devices)
            {
                attached = _devices.Keys.ToList();
            }
            attached.ForEach(_deviceAttached.OnNext);
        }

        public void ForgetDevice(DeviceRef deviceRef)
        {
            lock (_devices)
            {
                _devices.Remove(deviceRef);
            }
        }

        public void Dispose()
        {
            foreach (var device in _devices.Values)
            {
                device.Dispose();
            }
            _deviceAttached.Dispose();
        }

        internal SimulatedMicroscope GetDevice(DeviceRef deviceRef)
        {
            lock (_devices)
            {
                return _devices[deviceRef];
            }
        }
    }
}

namespace CalreLor.LuxLogic.Device
{
    public class DeviceSettings : IDeviceSettings
    {
    }

    public class DeviceConfiguration : IDeviceConfiguration
    {
    }

    public class ReactiveDevice : IReactiveDevice
    {
        private readonly SimulatedMicroscope _device;
        private readonly BehaviorSubject<CameraSettings> _cameraSetting;

        public ReactiveDevice(IDeviceClaim deviceClaim, IDeviceManager deviceManager)
        {
            _device = ((DeviceManager)deviceManager).GetDevice(deviceClaim.DeviceRef);
            _cameraSetting = new BehaviorSubject<CameraSettings>(new CameraSettings(
                _device.IsZoomedNow ? CameraMode.Zoomed : CameraMode.Normal,
                new ImageSize(SimulatedMicroscope.FrameWidth, SimulatedMicroscope.FrameHeight),
                1, CameraSettings.MinimumGain, CameraSettings.MinimumGamma, CameraSettings.MinimumBrightness, 0,
                ColorChannel.Brightfield, false));
        }

        public IObservable<DeviceInfo> DeviceInfo => Observable.Return(new DeviceInfo(_device.Serial, _device.HasFluo));
        public IObservable<DeviceState> State => Observable.Return(DeviceState.Connected);
        public IObservable<double> TemperatureCelsius => _device.TemperatureCelsius;
        public IObservable<double> Focus => _device.Focus;
        public IObservable<CameraSettings> CurrentCameraSetting => _cameraSetting.AsObservable();
        public IObservable<CameraImage> ImageStream => _device.Frames;
        public IObservable<FluoLedTemperatureState> FluoLedTemperatureState =>
            _device.Led.Select(led => new FluoLedTemperatureState(led.PowerPluggedIn, led.Overheated));
        public ExposureRange ExposureRange => new ExposureRange(SimulatedMicroscope.ExposureMinimum, SimulatedMicroscope.ExposureMaximum);

        public void SetFocus(double focus) => _device.SetFocus(focus);

        public void ZoomIn() => Zoom(true);

        public void ZoomOut() => Zoom(false);

        public void SetNewSettings(CameraSettings settings)
        {
            _device.SetFluoLed(settings.ColorChannel != ColorChannel.Brightfield);
            _cameraSetting.OnNext(settings);
        }

        public void SetLedOff() => _device.SetLedOff();

        private void Zoom(bool isZoomed)
        {
            _device.SetZoom(isZoomed);
            _cameraSetting.OnNext(_cameraSetting.Value.With(isZoomed ? CameraMode.Zoomed : CameraMode.Normal));
        }
    }
}
