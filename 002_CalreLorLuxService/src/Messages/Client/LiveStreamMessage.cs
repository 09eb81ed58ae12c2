/*
 * Client request tagged LIVE_STREAM; Enable holds the requested on or off state.
 */
using CalreLor.LuxService.Messages.Client.Base;

namespace CalreLor.LuxService.Messages.Client
{
    [MessageInfo("LIVE_STREAM")]
    public sealed class LiveStreamMessage : DeviceClientMessage
    {
        public bool Enable { get; set; }
    }
}
