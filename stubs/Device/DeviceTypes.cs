// Stand-in for the service's device API (global namespaces Device.*): the values and settings that
// pass between the service and a microscope. The devices themselves are simulated (stubs/DeviceSimulation).
using System;

namespace Device
{
    public class DeviceInfo
    {
        public DeviceInfo(string serialNumber, bool hasFluo)
        {
            SerialNumber = serialNumber;
            HasFluo = hasFluo;
        }

        public string SerialNumber { get; }
        public bool HasFluo { get; }
        public bool IsValid => !string.IsNullOrEmpty(SerialNumber);
    }

    public struct FluoLedTemperatureState
    {
        public FluoLedTemperatureState(bool powerPluggedIn, bool hasOverheated)
        {
            PowerPluggedIn = powerPluggedIn;
            HasOverheated = hasOverheated;
        }

        public bool PowerPluggedIn { get; }
        public bool HasOverheated { get; }
    }
}

namespace Device.Device
{
    public enum DeviceState
    {
        Disconnected,
        Connected,
        Kicked
    }

    public sealed class DeviceRef : IEquatable<DeviceRef>
    {
        public static readonly DeviceRef None = new DeviceRef(string.Empty);

        public DeviceRef(string serial) => Serial = serial ?? string.Empty;

        public string Serial { get; }

        public bool Equals(DeviceRef other) => other is object && Serial == other.Serial;
        public override bool Equals(object obj) => Equals(obj as DeviceRef);
        public override int GetHashCode() => Serial.GetHashCode();
        public override string ToString() => $"Device {Serial}";
        public static bool operator ==(DeviceRef left, DeviceRef right) => left is null ? right is null : left.Equals(right);
        public static bool operator !=(DeviceRef left, DeviceRef right) => !(left == right);
    }
}

namespace Device.Cameras.Settings
{
    public enum ColorChannel
    {
        Brightfield,
        Green,
        Red
    }

    public enum CameraMode
    {
        Normal,
        Zoomed
    }

    public struct ImageSize : IEquatable<ImageSize>
    {
        public ImageSize(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }

        public bool Equals(ImageSize other) => Width == other.Width && Height == other.Height;
        public override bool Equals(object obj) => obj is ImageSize other && Equals(other);
        public override int GetHashCode() => Width * 31 + Height;
        public static bool operator ==(ImageSize left, ImageSize right) => left.Equals(right);
        public static bool operator !=(ImageSize left, ImageSize right) => !left.Equals(right);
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

    public class CameraSettings
    {
        public const int MinimumGain = 1;
        public const int MaximumGain = 16;
        public const double MinimumGamma = 1;
        public const double MaximumGamma = 4;
        public const int MinimumBrightness = 0;
        public const int MaximumBrightness = 100;
        public const double MinimumFocusOffset = -0.1;
        public const double MaximumFocusOffset = 0.1;

        public CameraSettings(CameraMode mode, ImageSize imageSize, double exposure, int gain, double gamma,
            int brightness, double focusOffset, ColorChannel colorChannel, bool useAutoExposure)
        {
            Mode = mode;
            ImageSize = imageSize;
            Exposure = exposure;
            Gain = gain;
            Gamma = gamma;
            Brightness = brightness;
            FocusOffset = focusOffset;
            ColorChannel = colorChannel;
            UseAutoExposure = useAutoExposure;
        }

        public CameraMode Mode { get; }
        public ImageSize ImageSize { get; }
        public double Exposure { get; }
        public int Gain { get; }
        public double Gamma { get; }
        public int Brightness { get; }
        public double FocusOffset { get; }
        public ColorChannel ColorChannel { get; }
        public bool UseAutoExposure { get; }
        public bool IsZoomed => Mode == CameraMode.Zoomed;

        public CameraSettings With(CameraMode? mode = null, ImageSize? imageSize = null, double? exposure = null,
            int? gain = null, double? gamma = null, int? brightness = null, double? focusOffset = null)
            => new CameraSettings(mode ?? Mode, imageSize ?? ImageSize, exposure ?? Exposure, gain ?? Gain,
                gamma ?? Gamma, brightness ?? Brightness, focusOffset ?? FocusOffset, ColorChannel, UseAutoExposure);
    }
}
