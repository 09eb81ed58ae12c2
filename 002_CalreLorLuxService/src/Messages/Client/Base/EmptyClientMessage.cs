/*
 * Client message with no fields, used as the shared ClientMessage.Empty instance.
 */
namespace CalreLor.LuxService.Messages.Client.Base
{
    internal class EmptyClientMessage : ClientMessage
    {
    }
}
