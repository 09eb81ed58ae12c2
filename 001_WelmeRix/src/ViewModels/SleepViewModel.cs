/*
 * Shows the sleep screen: its message, a temperature line, a connection error, and a way back to
 * live mode. On activation it subscribes to the device's connection state, to its temperature and
 * to the experiment state. All of these subscriptions are kept in one CompositeDisposable that is
 * disposed when the screen is closed. A tap calls Wake, which navigates to the live screen once.
 * An experiment that becomes active and then stops sends the app to the recording screen.
 */
using System;
using System.Globalization;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Caliburn.Micro;
using CalreLor.Device.Device;
using CalreLor.Device.Interfaces;
using CalreLor.LuxLogic.Experiments;
using CalreLor.LuxLogic.Experiments.Interfaces;
using WelmeRix.ViewModels.Interfaces;
using Logging.Interfaces;

namespace WelmeRix.ViewModels
{
    internal class SleepViewModel : Screen, IDisposable
    {
        private readonly ILogger _logger;
        private readonly ILuxNavigationService _navigationService;
        private readonly IReactiveDevice _device;
        private readonly IExperimentManager _experimentManager;
        
        /// <summary>
        /// Set by the first Wake and never cleared here, so later taps cause no further navigation.
        /// </summary>
        private bool _wakingUp;

        public SleepViewModel(
            ILuxNavigationService navigationService, IReactiveDevice device,
            IExperimentManager experimentManager, ILogger logger)
        {
            _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
            _device = device ?? throw new ArgumentNullException(nameof(device));
            _experimentManager = experimentManager ?? throw new ArgumentNullException(nameof(experimentManager));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            _text = "Sleeping, tap the screen to wake up";
            _projectString = string.Empty;
            _errorText = string.Empty;
            _logger.Info("Created sleep viewmodel");
        }

        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();

        /// <summary>
        /// Each read builds a new observable. A reading of 36.46 °C is rounded to 36.5 and
        /// formatted with invariant culture as "36.5°C"; a disconnect emits an empty string so the
        /// old reading disappears.
        /// </summary>
        public IObservable<string> TemperatureString => 
            Observable.Merge
            (
                _device.TemperatureCelsius.Select(c => Math.Round(c, 1).ToString("N1", CultureInfo.InvariantCulture) + "°C"),
                DeviceConnected.Where(c => !c).Select(_ => string.Empty)
            );

        private string _text;

        public string Text
        {
            get => _text;
            set
            {
                if (value != _text)
                {
                    _text = value;
                    NotifyOfPropertyChange();
                }
            }
        }

        private string _projectString;

        public string ProjectString
        {
            get => _projectString;
            set
            {
                if (value != _projectString)
                {
                    _projectString = value;
                    NotifyOfPropertyChange();
                }
            }
        }

        private string _errorText;
        public string ErrorText
        {
            get => _errorText;
            set
            {
                if (value != _errorText)
                {
                    _errorText = value;
                    NotifyOfPropertyChange();
                }
            }
        }

        /// <summary>
        /// Counts every state except NotConnected and OccupiedByOtherApp as connected. Repeated
        /// equal results are dropped, so consecutive connected states yield a single true.
        /// </summary>
        private IObservable<bool> DeviceConnected => 
            _device.State
                .Select(s => s != DeviceState.NotConnected && s != DeviceState.OccupiedByOtherApp)
                .DistinctUntilChanged();

        public void Wake()
        {
            if (!_wakingUp)
            {
                _wakingUp = true;
                _logger.Info("Screen touched: waking up");

                _navigationService.NavigateToViewModel<LiveViewModel>();
            }
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool _isDisposed;

        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    _subscriptions.Dispose();
                }
                _isDisposed = true;
            }
        }

        #endregion

        #region Conductor

        protected override void OnActivate()
        {
            var dispatcher = DispatcherScheduler.Current;
            _subscriptions.Add
            (
                DeviceConnected
                    .ObserveOn(dispatcher)
                    .Subscribe(c => ErrorText = c ? string.Empty : "Device disconnected")
            );
            _subscriptions.Add
            (
                TemperatureString
                    .ObserveOn(dispatcher)
                    .Subscribe(s =>
                    {
                        // Take(1).Wait() synchronously takes the first state that ExperimentState
                        // yields, so the prefix reflects the experiment state at the moment each
                        // temperature arrives.
                        if (_experimentManager.ExperimentState
                            .Take(1)
                            .Wait()
                            .IsActive)
                            ProjectString = "Experiment active. " + (string.IsNullOrEmpty(s) ? string.Empty : "Current temperature: " + s);
                        else 
                            ProjectString = "Current temperature: " + s;
                    })
            );

            // Each time an experiment turns active, a one-shot watch is added that goes to the
            // recording screen when it stops; further updates while it stays active add none.
            _subscriptions.Add
            (
                _experimentManager.ExperimentState
                    .DistinctUntilChanged(state => state.IsActive)
                    .Where(state => state.IsActive)
                    .Subscribe(a =>
                    {
                        // The one-shot watch goes into the same composite, so it is also disposed
                        // when the screen closes.
                        _subscriptions.Add
                        (
                            _experimentManager.ExperimentState
                                .ObserveOn(dispatcher)
                                .Where(state => !state.IsActive)
                                .Take(1)
                                .Subscribe(_ => { _navigationService.NavigateToViewModel<LiveRecordingViewModel>(); })
                        );
                    })
            );
            base.OnActivate();
        }

        protected override void OnDeactivate(bool close)
        {
            // The subscriptions are disposed only when the screen closes; a plain deactivation
            // keeps them running.
            if (close)
            {
                Dispose();
            }

            base.OnDeactivate(close);
        }

        #endregion
    }
}
