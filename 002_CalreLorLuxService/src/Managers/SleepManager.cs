/*
 * Tracks an idle sleep state: Wake marks it awake and sets the sleep deadline one minute ahead,
 * and a one-second timer calls Sleep once that deadline has passed. Because _momentToSleep starts
 * at DateTime.MaxValue, the timer never triggers until Wake has been called once. SleepStateChange
 * emits only real transitions after its initial false.
 */
using System;
using System.Diagnostics;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace CalreLor.LuxService.Managers
{
    public class SleepManager : IDisposable
    {
        private readonly IDisposable _sleepIntervalSubscriber;

        private readonly TimeSpan _timeToSleep = TimeSpan.FromMinutes(1);
        private readonly Stopwatch _sleepStopwatch = new Stopwatch();
        private readonly BehaviorSubject<bool> _sleepStateSubject = new BehaviorSubject<bool>(false);

        private DateTime _momentToSleep = DateTime.MaxValue;

        public SleepManager()
        {
            // The timer keeps ticking after sleep; past the deadline each tick calls Sleep, which
            // emits nothing while already asleep.
            _sleepIntervalSubscriber = Observable.Interval(TimeSpan.FromSeconds(1))
                .Where(_ => DateTime.UtcNow >= _momentToSleep)
                .Subscribe(_ => Sleep());

            _sleepStopwatch.Start();
        }

        public IObservable<bool> SleepStateChange => _sleepStateSubject.AsObservable();

        public void Sleep()
        {
            if (!_sleepStateSubject.Value)
            {
                _sleepStateSubject.OnNext(true);
            }
        }

        public void Wake()
        {
            // Each call pushes the deadline forward: waking at time t moves it to t plus one
            // minute.
            _momentToSleep = DateTime.UtcNow + _timeToSleep;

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
