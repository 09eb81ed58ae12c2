/*
 * Reports a device's connection state, HasFluo flag, PixelsPerMM value and serial as
 * DEVICE_CHANGE. Serial defaults to empty.
 */
using CalreLor.LuxService.Messages.Server.Base;

namespace CalreLor.LuxService.Messages.Server
{
    [MessageInfo("DEVICE_CHANGE")]
    public sealed class DeviceChangeMessage : DeviceServerMessage
    {
        public bool IsConnected { get; set; }
        public bool HasFluo { get; set; }
        public int PixelsPerMM { get; set; }
        public string Serial { get; set; } = string.Empty;
    }
}
