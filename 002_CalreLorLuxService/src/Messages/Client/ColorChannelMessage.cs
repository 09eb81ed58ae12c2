/*
 * Client request tagged COLOR_CHANNEL, naming the channel as a string that is empty by default.
 */
using CalreLor.LuxService.Messages.Client.Base;

namespace CalreLor.LuxService.Messages.Client
{
    [MessageInfo("COLOR_CHANNEL")]
    public sealed class ColorChannelMessage : DeviceClientMessage
    {
        public string ColorChannel { get; set; } = string.Empty;
    }
}
