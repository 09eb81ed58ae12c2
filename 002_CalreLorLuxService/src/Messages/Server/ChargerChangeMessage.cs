/*
 * Reports whether a charger is connected; sent as CHARGER_CHANGE.
 */
using CalreLor.LuxService.Messages.Server.Base;

namespace CalreLor.LuxService.Messages.Server
{
    [MessageInfo("CHARGER_CHANGE")]
    public sealed class ChargerChangeMessage : ServerMessage
    {
        public bool IsConnected { get; set; }
    }
}
