/*
 * Client request tagged ZOOM; Action is a plain string, empty by default, whose two named values
 * are the IN and OUT constants.
 */
using CalreLor.LuxService.Messages.Client.Base;

namespace CalreLor.LuxService.Messages.Client
{
    [MessageInfo("ZOOM")]
    public sealed class ZoomMessage : DeviceClientMessage
    {
        public const string ActionTypeIn = "IN";
        public const string ActionTypeOut = "OUT";

        public string Action { get; set; } = string.Empty;
    }
}
