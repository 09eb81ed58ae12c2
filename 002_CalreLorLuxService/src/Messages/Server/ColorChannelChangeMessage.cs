/*
 * Reports a device's color channel as a string, empty by default; sent as COLOR_CHANNEL_CHANGE.
 */
using CalreLor.LuxService.Messages.Server.Base;

namespace CalreLor.LuxService.Messages.Server
{
    [MessageInfo("COLOR_CHANNEL_CHANGE")]
    public sealed class ColorChannelChangeMessage : DeviceServerMessage
    {
        public string ColorChannel { get; set; } = string.Empty;
    }
}
