/*
 * Base for server messages whose payload is a byte array, which is empty rather than null by
 * default.
 */
namespace CalreLor.LuxService.Messages.Server.Base
{
    public abstract class BinaryServerMessage : ServerMessage
    {
        public byte[] Data { get; set; } = System.Array.Empty<byte>();
    }
}
