/*
 * Server message tagged FLUO_POWERLINE_CHANGE that reports whether the powerline is plugged in.
 */
using CalreLor.LuxService.Messages.Server.Base;

namespace CalreLor.LuxService.Messages.Server
{
  [MessageInfo("FLUO_POWERLINE_CHANGE")]
  public sealed class FluoPowerlineChangeMessage : DeviceServerMessage
  {
    public bool IsPluggedIn { get; set; }
  }
}
