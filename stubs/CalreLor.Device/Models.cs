// Stand-in for the maker's device library (newer generation, as 001_WelmeRix calls it): device models.
using System;

namespace CalreLor.Device.Core.Models
{
    public sealed class DeviceRef : IEquatable<DeviceRef>
    {
        public static DeviceRef None { get; } = new DeviceRef(string.Empty);

        public DeviceRef(string serial)
        {
            Serial = serial ?? string.Empty;
        }

        public string Serial { get; }

        public bool Equals(DeviceRef other) => !(other is null) && Serial == other.Serial;

        public override bool Equals(object obj) => Equals(obj as DeviceRef);

        public override int GetHashCode() => Serial.GetHashCode();

        public override string ToString() => Serial;

        public static bool operator ==(DeviceRef a, DeviceRef b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(DeviceRef a, DeviceRef b) => !(a == b);
    }

    public sealed class FirmwareInfo
    {
        public FirmwareInfo(bool hasFluo)
        {
            HasFluo = hasFluo;
        }

        public bool HasFluo { get; }
    }

    public sealed class DeviceMetadata
    {
        public DeviceMetadata(DeviceRef deviceRef, FirmwareInfo firmwareInfo)
        {
            DeviceRef = deviceRef;
            FirmwareInfo = firmwareInfo;
        }

        public DeviceRef DeviceRef { get; }

        public FirmwareInfo FirmwareInfo { get; }
    }

    public struct ExposureRange
    {
        public ExposureRange(double minimum, double maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        public double Minimum { get; }

        public double Maximum { get; }
    }

    /// <summary>
    /// Whether the fluorescence LED has power and whether it shut itself off from overheating.
    /// </summary>
    public struct FluoLedTemperatureState
    {
        public static FluoLedTemperatureState InvalidLedTemperatureState { get; } = default;

        public FluoLedTemperatureState(bool powerPluggedIn, bool isOverheated)
        {
            PowerPluggedIn = powerPluggedIn;
            IsOverheated = isOverheated;
        }

        public bool PowerPluggedIn { get; }

        public bool IsOverheated { get; }
    }
}
