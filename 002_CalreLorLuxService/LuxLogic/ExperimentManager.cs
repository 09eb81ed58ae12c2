using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using CalreLor.LuxLogic.Experiments.Interfaces;
using Device.Interfaces;

namespace CalreLor.LuxLogic.Experiments.Interfaces
{
    public interface IExperimentManager
    {
        IObservable<ExperimentState> ExperimentState { get; }
        IObservable<string> SnapshotSaved { get; }
        IObservable<int> QueueLength { get; }
        void StartOnline(ExperimentSettings settings);
        void StartOffline(ExperimentSettings settings);
        void Stop();
    }
}

namespace CalreLor.LuxLogic.Experiments
{
    public class ExperimentManager : IExperimentManager, IDisposable
    {
        private readonly IReactiveDevice _device;
        private readonly BehaviorSubject<ExperimentState> _state = new BehaviorSubject<ExperimentState>(Experiments.ExperimentState.InActive);
        private readonly Subject<string> _snapshotSaved = new Subject<string>();
        private readonly BehaviorSubject<int> _queueLength = new BehaviorSubject<int>(0);

        public ExperimentManager(IReactiveDevice device)
        {
            _device = device;
        }

        public IObservable<ExperimentState> ExperimentState => _state.AsObservable();
        public IObservable<string> SnapshotSaved => _snapshotSaved.AsObservable();
        public IObservable<int> QueueLength => _queueLength.AsObservable();

        public void StartOnline(ExperimentSettings settings) => throw new NotImplementedException();
        public void StartOffline(ExperimentSettings settings) => throw new NotImplementedException();
        public void Stop() => throw new NotImplementedException();

        public void Dispose()
        {
            _state.Dispose();
            _snapshotSaved.Dispose();
            _queueLength.Dispose();
        }
    }
}
