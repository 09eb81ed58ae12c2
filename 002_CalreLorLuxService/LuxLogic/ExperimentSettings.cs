using System;
using System.Collections.Generic;
using System.Linq;
using Device.Cameras.Settings;

namespace CalreLor.LuxLogic.Experiments
{
    /// <summary>
    /// What an experiment is started with; an empty channel list takes the device's current setting.
    /// </summary>
    public class ExperimentSettings
    {
        public ExperimentSettings(Guid experimentId, string name, TimeSpan snapshotInterval, TimeSpan autoStopTime,
            Guid sasToken, IEnumerable<CameraSettings> channels, Lux3ExperimentType experimentType)
        {
            ExperimentId = experimentId;
            Name = name;
            SnapshotInterval = snapshotInterval;
            AutoStopTime = autoStopTime;
            SasToken = sasToken;
            Channels = channels.ToList();
            ExperimentType = experimentType;
        }

        public Guid ExperimentId { get; }
        public string Name { get; }
        public TimeSpan SnapshotInterval { get; }
        public TimeSpan AutoStopTime { get; }
        public Guid SasToken { get; }
        public IList<CameraSettings> Channels { get; }
        public Lux3ExperimentType ExperimentType { get; }
    }
}
