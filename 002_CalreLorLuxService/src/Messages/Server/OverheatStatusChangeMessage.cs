/*
 * Server message tagged OVERHEAT_STATUS_CHANGE that reports whether the device has overheated.
 */
using CalreLor.LuxService.Messages.Server.Base;

namespace CalreLor.LuxService.Messages.Server
{
  [MessageInfo("OVERHEAT_STATUS_CHANGE")]
  public sealed class OverheatStatusChangeMessage : DeviceServerMessage
  {
    public bool HasOverheated { get; set; }
  }
}
