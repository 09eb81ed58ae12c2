/*
 * Tracks an idle timeout: Wake moves the sleep deadline one minute ahead and reports waking, and a
 * one-second interval calls Sleep once the deadline passes. State goes out through a
 * BehaviorSubject, so each subscriber first receives the current state.
 */
using System;
using System.Diagnostics;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace CalreLor.LuxService
{
    public class SleepManager : IDisposable
    {
        private readonly IDisposable _sleepIntervalSubscriber;

        private readonly TimeSpan _timeToSleep = TimeSpan.FromMinutes(1);

        private readonly Stopwatch _sleepStopwatch = new Stopwatch();

        private readonly BehaviorSubject<bool> _sleepStateSubject = new BehaviorSubject<bool>(false);

        /// <summary>
        /// Starting at MaxValue means no sleep until the first Wake; after a Wake at time T, sleep
        /// is reported on the first tick at or after T plus one minute.
        /// </summary>
        private DateTime _momentToSleep = DateTime.MaxValue;

        public SleepManager()
        {
            _sleepIntervalSubscriber = Observable.Interval(TimeSpan.FromSeconds(1))
                                                 .Where(_ => DateTime.UtcNow >= _momentToSleep)
                                                 .Subscribe(_ => Sleep());
            _sleepStopwatch.Start();
        }

        public IObservable<bool> SleepStateChange => _sleepStateSubject.AsObservable();

        public void Sleep()
        {
            // Reports only transitions, so repeated interval ticks past the deadline emit nothing
            // more.
            if (!_sleepStateSubject.Value)
            {
                _sleepStateSubject.OnNext(true);
            }
        }

        public void Wake()
        {
            _momentToSleep = DateTime.UtcNow + _timeToSleep;
            // Emits false only when currently sleeping, so Wake calls while awake just extend the
            // deadline.
            if (_sleepStateSubject.Value)
            {
                _sleepStateSubject.OnNext(false);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _sleepIntervalSubscriber.Dispose();
                _sleepStateSubject.Dispose();
            }
        }
    }
}
