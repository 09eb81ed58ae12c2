/*
 * Client request tagged FOCUS, carrying one numeric focus value.
 */
using CalreLor.LuxService.Messages.Client.Base;

namespace CalreLor.LuxService.Messages.Client
{
    [MessageInfo("FOCUS")]
    public sealed class FocusMessage : DeviceClientMessage
    {
        public double Value { get; set; }
    }
}
