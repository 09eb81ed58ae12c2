/*
 * Reports whether the network is connected; sent as NETWORK_CHANGE.
 */
using CalreLor.LuxService.Messages.Server.Base;

namespace CalreLor.LuxService.Messages.Server
{
    [MessageInfo("NETWORK_CHANGE")]
    public sealed class NetworkChangeMessage : ServerMessage
    {
        public bool IsConnected { get; set; }
    }
}
