/*
 * Client message with no payload, tagged with the RESET_OVERHEAT_STATUS message name.
 */
using CalreLor.LuxService.Messages.Client.Base;

namespace CalreLor.LuxService.Messages.Client
{
  [MessageInfo("RESET_OVERHEAT_STATUS")]
  public sealed class ResetOverheatStatusMessage : DeviceClientMessage
  {
    public ResetOverheatStatusMessage() { }
  }
}
