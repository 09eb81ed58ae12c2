/*
 * Reports whether a device is zoomed; sent as ZOOM_CHANGE with isZoomed.
 */
using CalreLor.LuxService.Messages.Server.Base;

namespace CalreLor.LuxService.Messages.Server
{
    [MessageInfo("ZOOM_CHANGE")]
    public sealed class ZoomChangeMessage : DeviceServerMessage
    {
        public bool IsZoomed { get; set; }
    }
}
