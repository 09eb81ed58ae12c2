/*
 * Server message with no fields, used as the shared ServerMessage.Empty instance.
 */
namespace CalreLor.LuxService.Messages.Server.Base
{
    internal class EmptyServerMessage : ServerMessage
    {
    }
}
