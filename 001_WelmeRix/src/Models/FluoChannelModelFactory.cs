/*
 * Builds FluoChannelModel instances for the brightfield, red and green LED channels, each with a
 * fixed display name and LED channel. Callers supply the camera mode, image size, exposure and
 * brightness ranges and the current brightness. Exposure, gain, gamma and focus offset are
 * optional and fall back to the constants below when null. Gamma and focus-offset ranges come from
 * CameraSettings, and every model starts with useInExperiment false.
 */
using CalreLor.Camera.Settings;
using CalreLor.Device.Core.Enums;

namespace WelmeRix.Models
{
    internal static class FluoChannelModelFactory
    {
        #region Fields

        /// <summary>
        /// The brightfield default exposure is one hundredth of the fluorescence default, and
        /// neither default is checked against the caller's exposure range.
        /// </summary>
        private const double DefaultExposureBrightfield = 5;
        private const double DefaultExposureFluo = 500;

        /// <summary>
        /// This default is used only by red and green; brightfield always passes gain 0 with a 0 to
        /// 0 range.
        /// </summary>
        private const int DefaultGain = 45;

        /// <summary>
        /// All three channels share this gamma default when gamma is null; brightfield stores it
        /// even though gamma is disabled there.
        /// </summary>
        private const double DefaultGamma = 1;

        private const double DefaultFocusOffset = 0;

        #endregion

        /// <summary>
        /// Brightfield turns gain and gamma off and takes no gain argument; for example, a null
        /// exposure yields 5, a null gamma yields 1 and a null focusOffset yields 0.
        /// </summary>
        internal static FluoChannelModel CreateBrightfield(double exposureMinimum, double exposureMaximum, CameraMode cameraMode, ImageSize imageSize, int brightnessMinimum, int brightnessMaximum, int brightness, double? exposure = null, double? gamma = null, double? focusOffset = null)
        {
            // Named arguments fix the parameter mapping, and the exposure is passed on without
            // being clamped to exposureMinimum and exposureMaximum.
            return new FluoChannelModel(
                name: "Brightfield",
                ledChannel: LedChannel.Brightfield,
                cameraMode: cameraMode,
                imageSize: imageSize,
                exposureMinimum: exposureMinimum,
                exposureMaximum: exposureMaximum,
                exposure: exposure.GetValueOrDefault(DefaultExposureBrightfield),
                brightnessMinimum: brightnessMinimum,
                brightnessMaximum: brightnessMaximum,
                brightness: brightness,
                isGainEnabled: false,
                gainMinimum: 0,
                gainMaximum: 0,
                gain: 0,
                isGammaEnabled: false,
                gammaMinimum: CameraSettings.MinimumGamma,
                gammaMaximum: CameraSettings.MaximumGamma,
                gamma: gamma.GetValueOrDefault(DefaultGamma),
                focusOffset: focusOffset.GetValueOrDefault(DefaultFocusOffset),
                focusOffsetMinimum: CameraSettings.MinimumFocusOffset,
                focusOffsetMaximum: CameraSettings.MaximumFocusOffset,
                useInExperiment: false);
        }

        /// <summary>
        /// Red turns gain and gamma on and takes its gain range from CameraSettings; for example, a
        /// null gain yields 45 and a null exposure yields 500.
        /// </summary>
        internal static FluoChannelModel CreateRed(double exposureMinimum, double exposureMaximum, CameraMode cameraMode, ImageSize imageSize, int brightnessMinimum, int brightnessMaximum, int brightness, double? exposure = null, int? gain = null, double? gamma = null, double? focusOffset = null)
        {
            return new FluoChannelModel(
                name: "Red",
                ledChannel: LedChannel.Red,
                cameraMode: cameraMode,
                imageSize: imageSize,
                exposureMinimum: exposureMinimum,
                exposureMaximum: exposureMaximum,
                exposure: exposure.GetValueOrDefault(DefaultExposureFluo),
                brightnessMinimum: brightnessMinimum,
                brightnessMaximum: brightnessMaximum,
                brightness: brightness,
                isGainEnabled: true,
                gainMinimum: CameraSettings.MinimumGain,
                gainMaximum: CameraSettings.MaximumGain,
                gain: gain.GetValueOrDefault(DefaultGain),
                isGammaEnabled: true,
                gammaMinimum: CameraSettings.MinimumGamma,
                gammaMaximum: CameraSettings.MaximumGamma,
                gamma: gamma.GetValueOrDefault(DefaultGamma),
                focusOffset: focusOffset.GetValueOrDefault(DefaultFocusOffset),
                focusOffsetMinimum: CameraSettings.MinimumFocusOffset,
                focusOffsetMaximum: CameraSettings.MaximumFocusOffset,
                useInExperiment: false);
        }

        /// <summary>
        /// Builds the same model as CreateRed apart from the name and LedChannel.Green, so an edit
        /// to the red construction is not shared with this method.
        /// </summary>
        internal static FluoChannelModel CreateGreen(double exposureMinimum, double exposureMaximum, CameraMode cameraMode, ImageSize imageSize, int brightnessMinimum, int brightnessMaximum, int brightness, double? exposure = null, int? gain = null, double? gamma = null, double? focusOffset = null)
        {
            return new FluoChannelModel(
                name: "Green",
                ledChannel: LedChannel.Green,
                cameraMode: cameraMode,
                imageSize: imageSize,
                exposureMinimum: exposureMinimum,
                exposureMaximum: exposureMaximum,
                exposure: exposure.GetValueOrDefault(DefaultExposureFluo),
                brightnessMinimum: brightnessMinimum,
                brightnessMaximum: brightnessMaximum,
                brightness: brightness,
                isGainEnabled: true,
                gainMinimum: CameraSettings.MinimumGain,
                gainMaximum: CameraSettings.MaximumGain,
                gain: gain.GetValueOrDefault(DefaultGain),
                isGammaEnabled: true,
                gammaMinimum: CameraSettings.MinimumGamma,
                gammaMaximum: CameraSettings.MaximumGamma,
                gamma: gamma.GetValueOrDefault(DefaultGamma),
                focusOffset: focusOffset.GetValueOrDefault(DefaultFocusOffset),
                focusOffsetMinimum: CameraSettings.MinimumFocusOffset,
                focusOffsetMaximum: CameraSettings.MaximumFocusOffset,
                useInExperiment: false);
        }
    }
}
