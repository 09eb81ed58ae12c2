/*
 * Immutable carrier for the values needed to start an experiment, all set once in the constructor:
 * a name, experiment id and secret, snapshot interval, auto-stop time and experiment type.
 */
using CalreLor.LuxLogic.Experiments;
using System;

namespace WelmeRix.Models
{
    internal class StartExperimentCloudDataModel
    {
        #region Properties

        public string Name { get; }

        public Guid ExperimentId { get; }

        public Guid ExperimentSecret { get; }

        public int SnapshotIntervalInSeconds { get; }

        public int AutoStopInSeconds { get; }

        public Lux3ExperimentType Lux3ExperimentType { get; }

        #endregion

        #region Constructors

        public StartExperimentCloudDataModel(string name, Guid experimentId, Guid experimentSecret, int snapshotIntervalInSeconds, int autoStopInSeconds, Lux3ExperimentType lux3ExperimentType)
        {
            // Only the name is checked, and a null name throws; the Guids and integers are stored
            // as given, so zero or negative seconds pass through.
            Name = name ?? throw new ArgumentNullException(nameof(name));
            ExperimentId = experimentId;
            ExperimentSecret = experimentSecret;
            SnapshotIntervalInSeconds = snapshotIntervalInSeconds;
            AutoStopInSeconds = autoStopInSeconds;
            Lux3ExperimentType = lux3ExperimentType;
        }

        #endregion
    }
}
