// Stand-in for the maker's device library (newer generation, as 001_WelmeRix calls it): the device contracts.
using System;
using System.Threading.Tasks;
using CalreLor.Camera.Settings;
using CalreLor.Device.Core.Enums;
using CalreLor.Device.Core.Models;
using CalreLor.Device.Device;
using ImageProcessing;

namespace CalreLor.Device.Interfaces
{
    /// <summary>
    /// The claimed device. Each stream replays its latest value to a new subscriber.
    /// </summary>
    public interface IReactiveDevice
    {
        DeviceMetadata DeviceMetadata { get; }
        ExposureRange ExposureRange { get; }
        IObservable<DeviceState> State { get; }
        /// <summary>
        /// Null while there is no frame.
        /// </summary>
        IObservable<CameraImage> ImageStream { get; }
        IObservable<bool> IsZooming { get; }
        IObservable<double> TemperatureCelsius { get; }
        IObservable<CameraSettings> CurrentCameraSetting { get; }
        IObservable<FluoLedTemperatureState> FluoLedTemperatureState { get; }
        /// <summary>
        /// Normalised to 0..1.
        /// </summary>
        IObservable<double> Focus { get; }
        void SetFocus(double normalisedFocus);
        Task<CameraImage> GetSnapshot(SnapType snapType);
        void ZoomIn();
        void ZoomOut();
        void SetNewSettings(CameraSettings settings);
        /// <summary>
        /// Switches the fluorescence LED off, which clears an overheat shutdown.
        /// </summary>
        void SetLedOff();
    }
}

namespace CalreLor.Device.Device
{
    /// <summary>
    /// Names the device that the services of one scope work with.
    /// </summary>
    public interface IDeviceClaim
    {
        DeviceMetadata DeviceMetadata { get; }
        void SetClaim(DeviceMetadata deviceMetadata);
    }
}

namespace CalreLor.Device.Device.Manager
{
    public interface IDeviceManager
    {
        IObservable<DeviceMetadata> DeviceAttached { get; }
        /// <summary>
        /// Sends the devices already attached again.
        /// </summary>
        void ForceNotifyDeviceAttached();
    }
}
