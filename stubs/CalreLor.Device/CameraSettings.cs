// Stand-in for the maker's camera settings (newer generation, as 001_WelmeRix calls them).
using System;
using CalreLor.Device.Core.Enums;
using CalreLor.Device.Core.Models;

namespace CalreLor.Camera.Settings
{
    public enum CameraMode
    {
        FullFrame,
        Zoomed
    }

    public struct ImageSize : IEquatable<ImageSize>
    {
        public static ImageSize Empty { get; } = default;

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

        public static bool operator ==(ImageSize a, ImageSize b) => a.Equals(b);

        public static bool operator !=(ImageSize a, ImageSize b) => !a.Equals(b);
    }

    /// <summary>
    /// One camera and LED configuration. Zooming in doubles the magnification; the image keeps its size.
    /// </summary>
    public sealed class CameraSettings
    {
        public const int MinimumGain = 0;
        public const int MaximumGain = 100;
        public const int MinimumBrightness = 0;
        public const int MaximumBrightness = 100;
        public const double MinimumGamma = 0.5;
        public const double MaximumGamma = 2.5;
        public const double MinimumFocusOffset = -0.1;
        public const double MaximumFocusOffset = 0.1;
        private const double FullFramePixelsPerMm = 200;

        public CameraSettings(DeviceMetadata deviceMetadata, CameraMode cameraMode, ImageSize imageSize, double exposure,
            int gain, int brightness, double focusOffset, LedChannel ledChannel, bool forceReconfigure)
        {
            DeviceMetadata = deviceMetadata;
            Mode = cameraMode;
            ImageSize = imageSize;
            Exposure = exposure;
            Gain = gain;
            Brightness = brightness;
            FocusOffset = focusOffset;
            LedChannel = ledChannel;
            ForceReconfigure = forceReconfigure;
        }

        public DeviceMetadata DeviceMetadata { get; }
        public CameraMode Mode { get; }
        public ImageSize ImageSize { get; }
        public double Exposure { get; }
        public int Gain { get; }
        public int Brightness { get; }
        public double FocusOffset { get; }
        public LedChannel LedChannel { get; }
        public bool ForceReconfigure { get; }

        public bool IsZoomed => Mode == CameraMode.Zoomed;

        public double PixelsPerMm => IsZoomed ? 2 * FullFramePixelsPerMm : FullFramePixelsPerMm;

        public CameraSettings With(CameraMode? mode = null, ImageSize? imageSize = null) =>
            new CameraSettings(DeviceMetadata, mode ?? Mode, imageSize ?? ImageSize, Exposure, Gain, Brightness,
                FocusOffset, LedChannel, ForceReconfigure);
    }
}
