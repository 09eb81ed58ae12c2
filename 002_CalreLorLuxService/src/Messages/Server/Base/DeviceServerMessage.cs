/*
 * Concrete server message tied to one device by SerialNumber, which is empty by default.
 */
namespace CalreLor.LuxService.Messages.Server.Base
{
    public class DeviceServerMessage : ServerMessage
    {
        public string SerialNumber { get; set; } = string.Empty;
    }
}
