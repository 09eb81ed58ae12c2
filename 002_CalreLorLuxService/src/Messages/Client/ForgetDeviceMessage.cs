/*
 * Client request tagged FORGET_DEVICE; it carries only the inherited serial number.
 */
using CalreLor.LuxService.Messages.Client.Base;

namespace CalreLor.LuxService.Messages.Client
{
    [MessageInfo("FORGET_DEVICE")]
    public sealed class ForgetDeviceMessage : DeviceClientMessage
    {
    }
}
