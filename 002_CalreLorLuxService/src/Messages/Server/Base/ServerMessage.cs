/*
 * Base of all server messages; Empty holds one shared EmptyServerMessage instance.
 */
namespace CalreLor.LuxService.Messages.Server.Base
{
    public abstract class ServerMessage
    {
        public static ServerMessage Empty { get; } = new EmptyServerMessage();
    }
}
