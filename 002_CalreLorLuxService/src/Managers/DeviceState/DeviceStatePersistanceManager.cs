/*
 * Saves and restores one device's state in a per-device file with a .csf extension under the
 * program-data state folder, named by the device reference. LoadLast reads that file or falls back
 * to defaults, and Persist writes the requested channel, focus and converted camera settings to
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalreLor.Camera.Settings;
using CalreLor.Device.Core.Enums;
using CalreLor.Device.Core.Models;
using Logging.Interfaces;

namespace CalreLor.LuxService.Managers.DeviceState
{
  public class DeviceStatePersistanceManager
  {
    private readonly string _fileName;
    private readonly ILogger _logger;

    public DeviceStatePersistanceManager(DeviceMetadata metadata, ILogger logger)
    {
      _logger = logger;
      _fileName = Util.FileSystem.FilePathInProgramData($"{metadata.DeviceRef}.csf", "state");
    }

    /// <summary>
    /// A file that fails to load is logged and deleted, so the next load starts clean; a failed
    /// delete is only logged. A missing or unreadable file yields focus 0.5, the blue channel and
    /// an empty settings list.
    /// </summary>
    public DeviceStatePersistencyObject LoadLast()
    {
      try
      {
        if (System.IO.File.Exists(_fileName))
        {
          return Util.Persistency.Deserialize<DeviceStatePersistencyObject>(_fileName);
        }
      }
      catch (Exception e)
      {
        _logger.Warn(e, "Could not load installed devices from file, delete file.");
        try
        {
          System.IO.File.Delete(_fileName);
        }
        catch (Exception ex)
        {
          _logger.Warn(ex, "Could not delete file.");
        }
      }

      return new DeviceStatePersistencyObject
      {
        RequestedFocus = 0.5,
        RequestedChannel = LedChannel.BlueChannel, 
        CameraSettingsList = new List<CameraSettingsPersistencyObject>()
      };
    }

    public void Persist(LedChannel requeatedChannel, double requestedFocus, IList<CameraSettings> settings)
    {
      // Each CameraSettings is flattened by FromCameraSettings before serializing, so a null list
      // throws before anything is written.
      Util.Persistency.Serialize(new DeviceStatePersistencyObject
      {
        RequestedChannel = requeatedChannel,
        RequestedFocus = requestedFocus,
        CameraSettingsList = settings.AsEnumerable().Select(s => CameraSettingsPersistencyObject.FromCameraSettings(s)).ToList()
      }, _fileName);
    }
  }
}
