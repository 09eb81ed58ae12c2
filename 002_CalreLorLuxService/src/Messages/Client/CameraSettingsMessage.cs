/*
 * Client request tagged CAMERA_SETTINGS with new gain, exposure, gamma, brightness and focus
 * offset values for one device; no range checks are made here.
 */
using CalreLor.LuxService.Messages.Client.Base;

namespace CalreLor.LuxService.Messages.Client
{
    [MessageInfo("CAMERA_SETTINGS")]
    public sealed class CameraSettingsMessage : DeviceClientMessage
    {
        public int Gain { get; set; }
        public double Exposure { get; set; }
        public double Gamma { get; set; }
        public int Brightness { get; set; }
        public double FocusOffset { get; set; }
    }
}
