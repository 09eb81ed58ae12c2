using System;
using System.Collections.Generic;
using CalreLor.Camera.Settings;

namespace CalreLor.LuxLogic.Experiments
{
    /// <summary>
    /// What an experiment records: a snapshot with each camera setting at every interval; with no
    /// setting, one with the device's current setting.
    /// </summary>
    public class ExperimentSettings : ExperimentSettingsBase<CameraSettings>
    {
        public ExperimentSettings(Guid experimentId, string name, TimeSpan snapshotInterval, TimeSpan autoStop,
            Guid experimentSecret, IEnumerable<CameraSettings> cameraSettings, Lux3ExperimentType experimentType)
            : base(experimentId, name, snapshotInterval, autoStop, experimentSecret, cameraSettings, experimentType)
        {
        }
    }
}
