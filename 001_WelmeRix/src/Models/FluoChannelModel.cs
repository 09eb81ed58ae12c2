/*
 * Holds the camera, LED and focus settings for one fluorescence channel and turns them into the
 * camera settings object the device code uses. The constructor stores every value as given, with
 * one exception: when gamma is enabled, a gamma below its minimum is raised to that minimum.
 * Exposure, gain, gamma, brightness and focus offset can be changed later through plain setters
 * that raise no change notification. UseInExperiment is the only property that notifies the UI
 * when it changes. ToCameraSettings then copies the current values, together with the device
 * metadata, into a new CameraSettings.
 */
using System;
using Caliburn.Micro;
using CalreLor.Camera.Settings;
using CalreLor.Device.Core.Enums;
using CalreLor.Device.Core.Models;

namespace WelmeRix.Models
{
    internal class FluoChannelModel : PropertyChangedBase
    {
        public FluoChannelModel(
            string name, LedChannel ledChannel, CameraMode cameraMode, ImageSize imageSize,
            double exposureMinimum, double exposureMaximum, double exposure,
            int brightnessMinimum, int brightnessMaximum, int brightness,
            bool isGainEnabled = false, int gainMinimum = 0, int gainMaximum = 0, int gain = 0,
            bool isGammaEnabled = false, double gammaMinimum = 0, double gammaMaximum = 0, double gamma = 0,
            double focusOffset = 0,
            double focusOffsetMinimum = 0, double focusOffsetMaximum = 0,
            bool useInExperiment = false)
        {
            // A null or empty name is rejected here, so every instance, Empty included, carries a
            // non-empty name.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Value was null or empty.", nameof(name));
            }

            Name = name;
            LedChannel = ledChannel;
            CameraMode = cameraMode;
            ImageSize = imageSize;

            // Minimums and maximums are stored without checking the current values against them,
            // so for example an exposure above ExposureMaximum is kept as given.
            ExposureMinimum = exposureMinimum;
            ExposureMaximum = exposureMaximum;
            Exposure = exposure;

            IsGainEnabled = isGainEnabled;
            GainMinimum = gainMinimum;
            GainMaximum = gainMaximum;
            Gain = gain;

            IsGammaEnabled = isGammaEnabled;
            GammaMinimum = gammaMinimum;
            GammaMaximum = gammaMaximum;
            // Only the lower bound is applied, and only when gamma is enabled: with minimum 0.5
            // and gamma 0.2, an enabled channel gets 0.5 and a disabled one keeps 0.2.
            Gamma = isGammaEnabled && gamma < gammaMinimum ? gammaMinimum : gamma;

            BrightnessMinimum = brightnessMinimum;
            BrightnessMaximum = brightnessMaximum;
            Brightness = brightness;

            FocusOffset = focusOffset;
            FocusOffsetMinimum = focusOffsetMinimum;
            FocusOffsetMaximum = focusOffsetMaximum;

            UseInExperiment = useInExperiment;
        }

        public string Name { get; }
        public LedChannel LedChannel { get; }
        public CameraMode CameraMode { get; }
        public ImageSize ImageSize { get; }

        public double ExposureMinimum { get; }
        public double ExposureMaximum { get; }
        public double Exposure { get; set; }

        public bool IsGainEnabled { get; }
        public int GainMinimum { get; }
        public int GainMaximum { get; }
        public int Gain { get; set; }

        public bool IsGammaEnabled { get; }
        public double GammaMinimum { get; }
        public double GammaMaximum { get; }
        public double Gamma { get; set; }

        public int BrightnessMinimum { get; }
        public int BrightnessMaximum { get; }
        public int Brightness { get; set; }

        public double FocusOffset { get; set; }
        public double FocusOffsetMinimum { get; }
        public double FocusOffsetMaximum { get; }

        private bool _useInExperiment;

        /// <summary>
        /// Setting the value it already holds does nothing, so bound views are notified only on a
        /// real change.
        /// </summary>
        public bool UseInExperiment
        {
            get => _useInExperiment;
            set
            {
                if (_useInExperiment != value)
                {
                    _useInExperiment = value;
                    NotifyOfPropertyChange(nameof(UseInExperiment));
                }
            }
        }

        /// <summary>
        /// A shared placeholder whose name is "Empty", since the constructor refuses an empty name;
        /// all optional values take their defaults of false and 0.
        /// </summary>
        public static FluoChannelModel Empty { get; } = new FluoChannelModel(
            name: "Empty", ledChannel: default, cameraMode: default, imageSize: ImageSize.Empty,
            exposureMinimum: 0, exposureMaximum: 0, exposure: 0,
            brightnessMinimum: 0, brightnessMaximum: 0, brightness: 0
        );
    }

    internal static class FluoChannelModelExtensions
    {
        /// <summary>
        /// Creates a new CameraSettings from the channel's current values each time it is called.
        /// The ranges, gamma and UseInExperiment are not passed on, and reconfiguration is never
        /// forced.
        /// </summary>
        internal static CameraSettings ToCameraSettings(
            this FluoChannelModel fluoChannelModel,
            DeviceMetadata deviceMetadata)
        {
            return new CameraSettings(
                deviceMetadata,
                cameraMode: fluoChannelModel.CameraMode,
                imageSize: fluoChannelModel.ImageSize,
                exposure: fluoChannelModel.Exposure,
                gain: fluoChannelModel.Gain,
                brightness: fluoChannelModel.Brightness,
                focusOffset: fluoChannelModel.FocusOffset,
                ledChannel: fluoChannelModel.LedChannel,
                forceReconfigure: false
            );
        }
    }
}
