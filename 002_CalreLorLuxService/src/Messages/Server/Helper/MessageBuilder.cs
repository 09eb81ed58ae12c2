/*
 * Static factory methods turn device and application state into server message objects, one method
 * per message kind. Each method only builds and returns a new object through property initializers
 * and keeps no state, so calls may come in any order. The device builders copy the serial from the
 * device reference into SerialNumber, while the charger and network builders carry no serial. Some
 * values are derived rather than copied: camera ranges depend on the colour channel, and
 * experiment fields are blanked when the experiment is inactive or offline.
 */
using System;
using System.Globalization;
using System.Linq;
using CalreLor.LuxLogic.Configuration;
using CalreLor.LuxLogic.Experiments;
using Device.Cameras.Settings;
using Util;

namespace CalreLor.LuxService.Messages.Server.Helper
{
    public static class MessageBuilder
    {
        /// <summary>
        /// These floors apply to the exposure range sent out: the minimum never falls below 0.03
        /// and the maximum never below 5, and on brightfield the maximum is exactly 5.
        /// </summary>
        private const double DefaultExposureMinimum = 0.03;
        private const double DefaultExposureMaximum = 5;

        /// <summary>
        /// The current camera values are copied as they are, and only the advertised ranges are
        /// derived. On brightfield, the gain, gamma and brightness maxima equal their minima, so
        /// each range collapses to one value, and the exposure maximum is fixed at 5. On other
        /// channels the exposure maximum is the larger of the argument and 5. For example, 0.01 and
        /// 8 give a range of 0.03 to 8 on Red but 0.03 to 5 on Brightfield. The focus offset range
        /// never depends on the channel.
        /// </summary>
        public static CameraSettingsChangeMessage BuildCameraSettingsChangeMessage(Device.Device.DeviceRef deviceRef, CameraSettings cameraSettings, double exposureMinimum, double exposureMaximum)
            => new CameraSettingsChangeMessage
            {
                SerialNumber = deviceRef.Serial,
                Exposure = cameraSettings.Exposure,
                Gain = cameraSettings.Gain,
                Gamma = cameraSettings.Gamma,
                Brightness = cameraSettings.Brightness,
                FocusOffset = cameraSettings.FocusOffset,
                GainMinimum = CameraSettings.MinimumGain,
                GainMaximum = cameraSettings.ColorChannel == ColorChannel.Brightfield ? CameraSettings.MinimumGain : CameraSettings.MaximumGain,
                ExposureMinimum = Math.Max(exposureMinimum, DefaultExposureMinimum),
                ExposureMaximum = cameraSettings.ColorChannel != ColorChannel.Brightfield ? Math.Max(exposureMaximum, DefaultExposureMaximum) : DefaultExposureMaximum,
                GammaMinimum = CameraSettings.MinimumGamma,
                GammaMaximum = cameraSettings.ColorChannel == ColorChannel.Brightfield ? CameraSettings.MinimumGamma : CameraSettings.MaximumGamma,
                BrightnessMinimum = CameraSettings.MinimumBrightness,
                BrightnessMaximum = cameraSettings.ColorChannel == ColorChannel.Brightfield ? CameraSettings.MinimumBrightness : CameraSettings.MaximumBrightness,
                FocusOffsetMinimum = CameraSettings.MinimumFocusOffset,
                FocusOffsetMaximum = CameraSettings.MaximumFocusOffset
            };

        public static ChargerChangeMessage BuildChargerChangeMessage(bool isConnected)
            => new ChargerChangeMessage
            {
                IsConnected = isConnected
            };

        /// <summary>
        /// Any channel other than the three listed maps to an empty string instead of throwing.
        /// </summary>
        public static ColorChannelChangeMessage BuildColorChannelChangeMessage(Device.Device.DeviceRef deviceRef, ColorChannel colorChannel)
            => new ColorChannelChangeMessage
            {
                SerialNumber = deviceRef.Serial,
                ColorChannel = colorChannel switch
                {
                    ColorChannel.Brightfield => "BRIGHTFIELD",
                    ColorChannel.Green => "GREEN",
                    ColorChannel.Red => "RED",
                    _ => string.Empty,
                },
            };

        /// <summary>
        /// The environment name is upper-cased with the invariant culture, so it does not vary with
        /// the thread culture. Flags is a deferred LINQ query, so feature flag names are read when
        /// it is enumerated, not when the message is built.
        /// </summary>
        public static ConnectedMessage BuildConnectedMessage(System.Reflection.AssemblyName asmName, Guid sessionId, ServerAccess.ServerEnvironment environment, IApplicationInformation applicationInformation)
            => new ConnectedMessage
            {
                Name = asmName.Name,
                Version = asmName.Version.ToString(),
                SessionId = sessionId.ToString(),
                Environment = environment.ToString().ToUpperInvariant(),
                Flags = applicationInformation.FeatureFlags.Select(f => f.Name),
            };

        /// <summary>
        /// SerialNumber comes from the device reference and Serial from the reported device info,
        /// so both are sent. HasFluo is true when the device reports fluorescence or when the
        /// ForceFluo feature flag is set.
        /// </summary>
        public static DeviceChangeMessage BuildDeviceChangeMessage(Device.Device.DeviceRef deviceRef, bool isConnected, Device.DeviceInfo deviceInfo, IApplicationInformation applicationInformation, int pixelsPerMM)
            => new DeviceChangeMessage
            {
                SerialNumber = deviceRef.Serial,
                IsConnected = isConnected,
                Serial = deviceInfo.SerialNumber,
                HasFluo = deviceInfo.HasFluo || applicationInformation.HasFlag(StandardFeatureFlags.ForceFluo),
                PixelsPerMM = pixelsPerMM,
            };

        public static ErrorMessage BuildErrorMessage(string message, string details)
            => new ErrorMessage
            {
                Message = message,
                Details = details
            };

        /// <summary>
        /// Empty strings stand for absent values. ExperimentId and StartedAt are filled only while
        /// the experiment is active, and StartedAt also needs a time later than MinValue. It is
        /// written in the invariant pattern yyyy-MM-ddTHH:mm:ss, which drops the offset. ProjectId
        /// depends only on IsOnline, so an inactive but online state still carries it.
        /// </summary>
        public static ExperimentChangeMessage BuildExperimentChangeMessage(Device.Device.DeviceRef deviceRef, ExperimentState expState, Guid projectId)
            => new ExperimentChangeMessage
            {
                SerialNumber = deviceRef.Serial,
                IsActive = expState.IsActive,
                ExperimentId = expState.IsActive ? expState.ExperimentId.ToString() : string.Empty,
                IsOnline = expState.IsOnline,
                StartedAt = expState.IsActive && expState.StartedAt > DateTimeOffset.MinValue ? expState.StartedAt.ToString("s", CultureInfo.InvariantCulture) : string.Empty,
                ProjectId = expState.IsOnline ? projectId.ToString() : string.Empty,
                ExperimentType = expState.ExperimentType,
            };

        public static FocusChangeMessage BuildFocusChangeMessage(Device.Device.DeviceRef deviceRef, double focus)
            => new FocusChangeMessage
            {
                SerialNumber = deviceRef.Serial,
                Value = focus
            };

        public static LiveStreamChangeMessage BuildLiveStreamChangeMessage(Device.Device.DeviceRef deviceRef, bool isEnabled)
            => new LiveStreamChangeMessage
            {
                SerialNumber = deviceRef.Serial,
                IsEnabled = isEnabled
            };

        /// <summary>
        /// No device reference is taken, so this message, like the charger one, has no serial
        /// number.
        /// </summary>
        public static NetworkChangeMessage BuildNetworkChangeMessage(bool isConnected)
            => new NetworkChangeMessage
            {
                IsConnected = isConnected
            };

        public static OverheatStatusChangeMessage BuildOverheatStatusChangeMessage(Device.Device.DeviceRef deviceRef, bool hasOverheated)
            => new OverheatStatusChangeMessage
            {
                SerialNumber = deviceRef.Serial,
                HasOverheated = hasOverheated
            };

        public static FluoPowerlineChangeMessage BuildFluoPowerlineChangeMessage(Device.Device.DeviceRef deviceRef, bool isPluggedIn)
            => new FluoPowerlineChangeMessage
            {
                SerialNumber = deviceRef.Serial,
                IsPluggedIn = isPluggedIn
            };

        public static SleepChangeMessage BuildSleepChangeMessage(Device.Device.DeviceRef deviceRef, bool isSleeping)
            => new SleepChangeMessage
            {
                SerialNumber = deviceRef.Serial,
                IsSleeping = isSleeping
            };

        public static SnapshotTakenMessage BuildSnapshotTakenMessage(Device.Device.DeviceRef deviceRef)
            => new SnapshotTakenMessage
            {
                SerialNumber = deviceRef.Serial
            };

        public static TemperatureChangeMessage BuildTemperatureChangeMessage(Device.Device.DeviceRef deviceRef, double temperature)
            => new TemperatureChangeMessage
            {
                SerialNumber = deviceRef.Serial,
                Value = temperature
            };

        /// <summary>
        /// queueLength is passed through unchanged, with no range check.
        /// </summary>
        public static UploadChangeMessage BuildUploadChangeMessage(Device.Device.DeviceRef deviceRef, int queueLength)
            => new UploadChangeMessage
            {
                SerialNumber = deviceRef.Serial,
                QueueLength = queueLength
            };

        public static ZoomChangeMessage BuildZoomChangeMessage(Device.Device.DeviceRef deviceRef, bool isZoomed)
            => new ZoomChangeMessage
            {
                SerialNumber = deviceRef.Serial,
                IsZoomed = isZoomed
            };
    }
}
