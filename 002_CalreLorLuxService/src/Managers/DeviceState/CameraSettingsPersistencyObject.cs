/*
 * Converts camera settings to and from a flat serializable form for saving device state. The image
 * size is split into separate width and height fields. Device metadata is not stored and must be
 * supplied again when the settings are rebuilt.
 */
using System;
using CalreLor.Camera.Settings;
using CalreLor.Device.Core.Enums;
using CalreLor.Device.Core.Models;

namespace CalreLor.LuxService.Managers.DeviceState
{
  [Serializable]
  public class CameraSettingsPersistencyObject
  {
    public bool UseAutoExposure { get; set; }
    public bool IsGainEnabled { get; set; }
    public int Gain { get; set; }
    public double Exposure { get; set; }
    public CameraMode Mode { get; set; }
    public LedChannel LedChannel { get; set; }
    /// <summary>
    /// Height and Width hold the two parts of ImageSize and are recombined into one ImageSize in
    /// ToCameraSettings.
    /// </summary>
    public int Height { get; set; }
    public int Width { get; set; }
    public int Brightness { get; set; }
    public double FocusOffset { get; set; }

    /// <summary>
    /// Copies the settings field by field, so a null settings argument throws when its first member
    /// is read.
    /// </summary>
    public static CameraSettingsPersistencyObject FromCameraSettings(CameraSettings settings)
    {
      return new CameraSettingsPersistencyObject
      {
        UseAutoExposure = settings.UseAutoExposure,
        IsGainEnabled = settings.IsGainEnabled,
        Gain = settings.Gain,
        Exposure = settings.Exposure,
        LedChannel = settings.LedChannel, 
        Height = settings.ImageSize.Height,
        Width = settings.ImageSize.Width,
        Brightness = settings.Brightness,
        FocusOffset = settings.FocusOffset,
        Mode = settings.Mode
      };
    }

    /// <summary>
    /// Rebuilds the settings through the CameraSettings constructor, with metadata taken from the
    /// caller. Values are passed by position, so swapping same-typed arguments such as Exposure and
    /// FocusOffset would silently mix them up.
    /// </summary>
    public CameraSettings ToCameraSettings(CameraSettingsPersistencyObject persisted, DeviceMetadata metadata)
    {
      return new CameraSettings(metadata, persisted.Mode, new ImageSize(persisted.Width, persisted.Height),
        persisted.Exposure, persisted.Gain, persisted.Brightness, persisted.FocusOffset, persisted.LedChannel, persisted.UseAutoExposure);
    }
  }
}
