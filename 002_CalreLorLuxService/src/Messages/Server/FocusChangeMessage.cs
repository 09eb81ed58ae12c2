/*
 * Reports a device's focus value as a double; sent as FOCUS_CHANGE.
 */
using CalreLor.LuxService.Messages.Server.Base;

namespace CalreLor.LuxService.Messages.Server
{
    [MessageInfo("FOCUS_CHANGE")]
    public sealed class FocusChangeMessage : DeviceServerMessage
    {
        public double Value { get; set; }
    }
}
