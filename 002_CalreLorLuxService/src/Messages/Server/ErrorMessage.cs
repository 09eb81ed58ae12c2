/*
 * Carries error text and details as ERROR. The class isn't sealed, but any subclass needs its own
 * MessageInfo to be sent.
 */
using CalreLor.LuxService.Messages.Server.Base;

namespace CalreLor.LuxService.Messages.Server
{
    [MessageInfo("ERROR")]
    public class ErrorMessage : ServerMessage
    {
        public string Message { get; set; } = string.Empty;
        public string Details { get; set; } = string.Empty;
    }
}
