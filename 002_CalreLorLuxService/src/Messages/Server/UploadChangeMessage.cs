/*
 * Reports a device's upload queue length as an integer; sent as UPLOAD_CHANGE.
 */
using CalreLor.LuxService.Messages.Server.Base;

namespace CalreLor.LuxService.Messages.Server
{
    [MessageInfo("UPLOAD_CHANGE")]
    public sealed class UploadChangeMessage : DeviceServerMessage
    {
        public int QueueLength { get; set; }
    }
}
