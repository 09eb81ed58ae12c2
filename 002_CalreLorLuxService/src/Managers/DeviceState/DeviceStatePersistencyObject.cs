/*
 * Serializable snapshot of a device's requested focus and LED channel, plus one flattened entry
 * per camera setting.
 */
using System;
using System.Collections.Generic;
using CalreLor.Device.Core.Enums;

namespace CalreLor.LuxService.Managers.DeviceState
{
  [Serializable]
  public class DeviceStatePersistencyObject
  {
    public IList<CameraSettingsPersistencyObject> CameraSettingsList { get; set; } = new List<CameraSettingsPersistencyObject>();
    /// <summary>
    /// Defaults to -1, whereas LoadLast's fallback object uses 0.5.
    /// </summary>
    public double RequestedFocus { get; set; } = -1;
    public LedChannel RequestedChannel { get; set; } = LedChannel.BlueChannel;
  }
}
