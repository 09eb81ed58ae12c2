/*
 * Base of all client messages; Empty holds one shared EmptyClientMessage instance.
 */
namespace CalreLor.LuxService.Messages.Client.Base
{
    public abstract class ClientMessage
    {
        public static ClientMessage Empty { get; } = new EmptyClientMessage();
    }
}
