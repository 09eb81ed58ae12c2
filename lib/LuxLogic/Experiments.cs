using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using CalreLor.LuxLogic.Files.Interfaces;
using ImageProcessing;
using Logging.Interfaces;

namespace CalreLor.LuxLogic.Experiments
{
    public enum Lux3ExperimentType
    {
        None
    }

    public class ExperimentState
    {
        /// <summary>No experiment has run.</summary>
        public static ExperimentState InActive => new ExperimentState();

        public bool IsActive { get; set; }
        public bool IsOnline { get; set; }
        public Guid ExperimentId { get; set; }
        public string Name { get; set; }
        public DateTimeOffset StartedAt { get; set; }
        public Lux3ExperimentType ExperimentType { get; set; }
        public string SerialNumber { get; set; }
    }

    /// <summary>What an experiment is started with; TChannel is a generation's camera setting.</summary>
    public class ExperimentSettingsBase<TChannel>
    {
        public ExperimentSettingsBase(Guid experimentId, string name, TimeSpan snapshotInterval, TimeSpan autoStopTime,
            Guid experimentSecret, IEnumerable<TChannel> channels, Lux3ExperimentType experimentType)
        {
            ExperimentId = experimentId;
            Name = name;
            SnapshotInterval = snapshotInterval;
            AutoStopTime = autoStopTime;
            ExperimentSecret = experimentSecret;
            Channels = (channels ?? Enumerable.Empty<TChannel>()).ToList();
            ExperimentType = experimentType;
        }

        public Guid ExperimentId { get; }
        public string Name { get; }
        public TimeSpan SnapshotInterval { get; }

        /// <summary>Zero for no automatic stop.</summary>
        public TimeSpan AutoStopTime { get; }

        /// <summary>The token that the uploads of an online experiment carry.</summary>
        public Guid ExperimentSecret { get; }

        public IReadOnlyList<TChannel> Channels { get; }
        public Lux3ExperimentType ExperimentType { get; }
    }

    /// <summary>
    /// The experiment logic that names no device type. A generation's ExperimentManager derives from it
    /// with its camera setting type as TChannel, passes an ISnapshotManager (SnapshotManager) and its logger
    /// to this constructor, implements IExperimentManager with StartOnline / StartOffline calling
    /// <see cref="Start"/> (ExperimentSettings deriving from ExperimentSettingsBase&lt;TChannel&gt;), and
    /// overrides SerialNumber, CurrentChannel, ApplyChannel and TakeSnapshot. An experiment without channels
    /// takes its snapshots with the device's current setting; one with channels applies each in turn and
    /// then gives the device back the setting it had before the round.
    /// ExperimentState, SnapshotSaved, QueueLength and Stop are public here already.
    /// </summary>
    public abstract class ExperimentManagerBase<TChannel> : IDisposable
    {
        private readonly ISnapshotManager _snapshotManager;
        private readonly ILogger _logger;
        private readonly BehaviorSubject<ExperimentState> _state = new BehaviorSubject<ExperimentState>(Experiments.ExperimentState.InActive);
        private readonly object _lock = new object();
        private readonly object _roundLock = new object();
        private IDisposable _run;

        protected ExperimentManagerBase(ISnapshotManager snapshotManager, ILogger logger)
        {
            _snapshotManager = snapshotManager;
            _logger = logger;
        }

        /// <summary>Replays the current state; a stopped experiment keeps its fields with IsActive false.</summary>
        public IObservable<ExperimentState> ExperimentState => _state.AsObservable();

        public IObservable<string> SnapshotSaved => _snapshotManager.SnapshotSaved;
        public IObservable<int> QueueLength => _snapshotManager.QueueLength;

        /// <summary>The serial number of the device the experiment runs on.</summary>
        protected abstract string SerialNumber { get; }

        /// <summary>The device's current setting.</summary>
        protected abstract TChannel CurrentChannel { get; }

        /// <summary>Sends the channel's setting to the device.</summary>
        protected abstract void ApplyChannel(TChannel channel);

        /// <summary>Takes the device's next frame.</summary>
        protected abstract CameraImage TakeSnapshot();

        /// <summary>The channel's part of the snapshot file names.</summary>
        protected virtual string GetChannelName(TChannel channel) => channel?.ToString() ?? "Current";

        /// <summary>Starts the experiment unless one runs; tells whether it started.</summary>
        protected bool Start(ExperimentSettingsBase<TChannel> settings, bool online)
        {
            lock (_lock)
            {
                if (_state.Value.IsActive)
                {
                    return false;
                }

                var state = new ExperimentState
                {
                    IsActive = true,
                    IsOnline = online,
                    ExperimentId = settings.ExperimentId,
                    Name = settings.Name,
                    StartedAt = DateTimeOffset.UtcNow,
                    ExperimentType = settings.ExperimentType,
                    SerialNumber = SerialNumber
                };
                var run = new CompositeDisposable();
                _run = run;
                _state.OnNext(state);
                _logger.Info($"Experiment '{state.Name}' started, {(online ? "online" : "offline")}");
                run.Add(Observable.Interval(settings.SnapshotInterval, NewThreadScheduler.Default).Subscribe(_ =>
                {
                    lock (_roundLock)
                    {
                        TakeSnapshots(settings, state, run);
                    }
                }));
                if (settings.AutoStopTime > TimeSpan.Zero)
                {
                    run.Add(Observable.Timer(settings.AutoStopTime).Subscribe(_ => Stop()));
                }

                return true;
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                var state = _state.Value;
                if (!state.IsActive)
                {
                    return;
                }

                EndRun();
                _state.OnNext(new ExperimentState
                {
                    IsOnline = state.IsOnline,
                    ExperimentId = state.ExperimentId,
                    Name = state.Name,
                    StartedAt = state.StartedAt,
                    ExperimentType = state.ExperimentType,
                    SerialNumber = state.SerialNumber
                });
                _logger.Info($"Experiment '{state.Name}' stopped");
            }
        }

        private void TakeSnapshots(ExperimentSettingsBase<TChannel> settings, ExperimentState state, ICancelable run)
        {
            var channels = settings.Channels.Count > 0 ? settings.Channels : new[] { default(TChannel) };
            var live = default(TChannel);
            foreach (var channel in channels)
            {
                if (run.IsDisposed)
                {
                    break;
                }

                try
                {
                    if (channel != null)
                    {
                        if (live == null)
                        {
                            live = CurrentChannel;
                        }

                        ApplyChannel(channel);
                    }

                    var image = TakeSnapshot();
                    if (!run.IsDisposed)
                    {
                        _snapshotManager.SaveExperimentSnapshot(image, state, settings.ExperimentSecret, GetChannelName(channel));
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Experiment snapshot failed");
                }
            }

            try
            {
                if (live != null)
                {
                    ApplyChannel(live);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Experiment could not restore the device's setting");
            }
        }

        /// <summary>Ends the run and waits for its round in progress, so that nothing of it follows the stop.</summary>
        private void EndRun()
        {
            _run?.Dispose();
            lock (_roundLock)
            {
            }
        }

        public virtual void Dispose()
        {
            lock (_lock)
            {
                EndRun();
            }
        }
    }
}
