using System;
using System.Collections.Generic;
using System.Linq;
using CalreLor.Camera.Settings;

namespace CalreLor.LuxLogic.Experiments
{
    /// <summary>
    /// What an experiment records: a snapshot with each camera setting at every interval, until it
    /// is stopped or, unless AutoStop is zero, until AutoStop has passed.
    /// </summary>
    public class ExperimentSettings
    {
        public ExperimentSettings(Guid experimentId, string name, TimeSpan snapshotInterval, TimeSpan autoStop,
            Guid experimentSecret, IEnumerable<CameraSettings> cameraSettings, Lux3ExperimentType experimentType)
        {
            ExperimentId = experimentId;
            Name = name;
            SnapshotInterval = snapshotInterval;
            AutoStop = autoStop;
            ExperimentSecret = experimentSecret;
            CameraSettings = cameraSettings?.ToList() ?? new List<CameraSettings>();
            ExperimentType = experimentType;
        }

        public Guid ExperimentId { get; }
        public string Name { get; }
        public TimeSpan SnapshotInterval { get; }
        public TimeSpan AutoStop { get; }
        public Guid ExperimentSecret { get; }
        public IReadOnlyList<CameraSettings> CameraSettings { get; }
        public Lux3ExperimentType ExperimentType { get; }
    }
}
