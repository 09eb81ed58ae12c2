/*
 * Base for client messages aimed at one device, named by SerialNumber, which defaults to empty.
 */
namespace CalreLor.LuxService.Messages.Client.Base
{
    public abstract class DeviceClientMessage : ClientMessage
    {
        public string SerialNumber { get; set; } = string.Empty;
    }
}
