/*
 * Reports whether a device's live stream is enabled; sent as LIVE_STREAM_CHANGE.
 */
using CalreLor.LuxService.Messages.Server.Base;

namespace CalreLor.LuxService.Messages.Server
{
    [MessageInfo("LIVE_STREAM_CHANGE")]
    public sealed class LiveStreamChangeMessage : DeviceServerMessage
    {
        public bool IsEnabled { get; set; }
    }
}
