/*
 * Carries a device's camera settings for gain, exposure, gamma, brightness and focus offset.
 * MessageSerializer sends them as CAMERA_SETTINGS_CHANGE with camelCase fields.
 */
using CalreLor.LuxService.Messages.Server.Base;

namespace CalreLor.LuxService.Messages.Server
{
    [MessageInfo("CAMERA_SETTINGS_CHANGE")]
    public sealed class CameraSettingsChangeMessage : DeviceServerMessage
    {
        public int Gain { get; set; }
        public double Exposure { get; set; }
        public double Gamma { get; set; }
        public int Brightness { get; set; }
        public double FocusOffset { get; set; }

        /// <summary>
        /// Each setting has a Minimum and Maximum pair of the same numeric type as the setting
        /// itself.
        /// </summary>
        public int GainMinimum { get; set; }
        public int GainMaximum { get; set; }
        public double ExposureMinimum { get; set; }
        public double ExposureMaximum { get; set; }
        public double GammaMinimum { get; set; }
        public double GammaMaximum { get; set; }
        public int BrightnessMinimum { get; set; }
        public int BrightnessMaximum { get; set; }
        public double FocusOffsetMinimum { get; set; }
        public double FocusOffsetMaximum { get; set; }
    }
}
