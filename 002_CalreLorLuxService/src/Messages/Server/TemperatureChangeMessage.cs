/*
 * Reports a device's temperature value as a double; sent as TEMPERATURE_CHANGE.
 */
using CalreLor.LuxService.Messages.Server.Base;

namespace CalreLor.LuxService.Messages.Server
{
    [MessageInfo("TEMPERATURE_CHANGE")]
    public sealed class TemperatureChangeMessage : DeviceServerMessage
    {
        public double Value { get; set; }
    }
}
