using System.Collections.Generic;
using System.Linq;
using CalreLor.Device.Core.Models;

namespace CalreLor.LuxLogic.Device
{
    /// <summary>
    /// Gives each attached device a display name, its serial until the user renames it, and keeps
    /// the devices in the order they were attached, which is the order they are shown in.
    /// </summary>
    public class MultiDeviceNameHandler
    {
        private readonly List<DeviceDisplayModel> _devices = new List<DeviceDisplayModel>();

        public IEnumerable<DeviceDisplayModel> CurrentConnectedDevices => _devices;

        public void AddConnectedDevice(DeviceRef deviceRef)
        {
            if (Find(deviceRef) == null)
            {
                _devices.Add(new DeviceDisplayModel(deviceRef.Serial));
            }
        }

        public void ChangeDeviceName(DeviceRef deviceRef, string newName)
        {
            var device = Find(deviceRef);
            if (device != null && !string.IsNullOrEmpty(newName))
            {
                device.DisplayName = newName;
            }
        }

        /// <summary>
        /// The position at which the device is shown, or -1 for a device never added.
        /// </summary>
        public int GetActiveDeviceIndex(DeviceRef deviceRef) => _devices.IndexOf(Find(deviceRef));

        private DeviceDisplayModel Find(DeviceRef deviceRef) => _devices.FirstOrDefault(d => d.SerialNumber == deviceRef.Serial);
    }

    public class DeviceDisplayModel
    {
        public DeviceDisplayModel(string serialNumber)
        {
            SerialNumber = serialNumber;
            DisplayName = serialNumber;
        }

        public string SerialNumber { get; }

        public string DisplayName { get; set; }
    }
}
