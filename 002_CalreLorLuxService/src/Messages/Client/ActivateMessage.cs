/*
 * Client request tagged ACTIVATE; it carries only the inherited device serial number.
 */
using CalreLor.LuxService.Messages.Client.Base;

namespace CalreLor.LuxService.Messages.Client
{
    [MessageInfo("ACTIVATE")]
    public sealed class ActivateMessage : DeviceClientMessage
    {
    }
}
