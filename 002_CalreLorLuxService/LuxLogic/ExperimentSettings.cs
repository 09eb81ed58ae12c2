using System;
using System.Collections.Generic;
using Device.Cameras.Settings;

namespace CalreLor.LuxLogic.Experiments
{
    /// <summary>
    /// What an experiment is started with; an empty channel list takes the device's current setting.
    /// </summary>
    public class ExperimentSettings : ExperimentSettingsBase<CameraSettings>
    {
        public ExperimentSettings(Guid experimentId, string name, TimeSpan snapshotInterval, TimeSpan autoStopTime,
            Guid sasToken, IEnumerable<CameraSettings> channels, Lux3ExperimentType experimentType)
            : base(experimentId, name, snapshotInterval, autoStopTime, sasToken, channels, experimentType)
        {
        }
    }
}
