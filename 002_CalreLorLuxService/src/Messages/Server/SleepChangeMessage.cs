/*
 * Reports whether a device is sleeping; sent as SLEEP_CHANGE with isSleeping.
 */
using CalreLor.LuxService.Messages.Server.Base;

namespace CalreLor.LuxService.Messages.Server
{
    [MessageInfo("SLEEP_CHANGE")]
    public sealed class SleepChangeMessage : DeviceServerMessage
    {
        public bool IsSleeping { get; set; }
    }
}
