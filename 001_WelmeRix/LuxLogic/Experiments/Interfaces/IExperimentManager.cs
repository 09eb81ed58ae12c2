using System;

namespace CalreLor.LuxLogic.Experiments.Interfaces
{
    public interface IExperimentManager
    {
        /// <summary>
        /// Replays the current state to each new subscriber.
        /// </summary>
        IObservable<ExperimentState> ExperimentState { get; }

        /// <summary>
        /// The number of snapshots waiting for upload.
        /// </summary>
        IObservable<int> QueueLength { get; }

        /// <summary>
        /// False when an experiment is already running or the settings can't start one.
        /// </summary>
        bool StartOnline(ExperimentSettings settings);

        bool StartOffline(ExperimentSettings settings);

        void Stop();
    }
}
