/*
 * Runs a live camera view. The constructor checks its dependencies, builds an error bar whose
 * changes raise property notifications, and registers three device-busy streams. OnInitialize
 * wires reactive subscriptions for device state, frames, temperature, focus, camera settings,
 * power events and timers, and each one updates bound properties on the captured dispatcher. The
 * first frame starts a sleep stopwatch and a warning stopwatch. Interval polls compare them
 * against one and three minutes to navigate to sleep or show a warning, and a disconnect resets
 * both. Internet status events toggle error messages and AllowProject, and teardown happens in
 * OnDeactivate(close) and Dispose.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CalreLor.Camera.Settings;
using CalreLor.Device.Device;
using CalreLor.LuxLogic.Files;
using ImageProcessing;
using Microsoft.Win32;
using NetworkAnalytics.DataTypes;
using ServerAccess;

namespace WelmeRix.ViewModels
{
    internal class LiveViewModelBase : LiveViewModelPropertyBase
    {
        /// <summary>
        /// Static, so every instance shares the last reported view width; it starts at 1 and
        /// SizeChanged never pushes 0, so UpdateScaleBar never divides by zero.
        /// </summary>
        private static readonly BehaviorSubject<double> _viewWidth = new BehaviorSubject<double>(1d);

        private readonly Logging.Interfaces.ILogger _logger;
        private readonly ServerAccess.Interfaces.IHostConfig _hostConfig;
        private readonly CalreLor.Device.Interfaces.IReactiveDevice _device;
        private readonly CalreLor.LuxLogic.Experiments.Interfaces.IExperimentManager _experimentManager;
        private readonly NetworkAnalytics.Interfaces.IInternetConnectionStatusProvider _connectionStatusProvider;
        private readonly Util.IApplicationInformation _applicationInformation;
        private readonly Errorbar.Errorbar _errorBar;
        private InternetConnectionStatus _lastStatus;
        private IDisposable _sleepSubscription;
        private IDisposable _warningSubscription;
        private IDisposable _liveStreamSubscription;
        private bool _isDisposed;
        /// <summary>
        /// The sleep limit is checked by a one-second poll and the warning limit by a ten-second
        /// poll in SetSubscriptions.
        /// </summary>
        private readonly TimeSpan _timeUntilSleep = TimeSpan.FromMinutes(1d);
        private readonly TimeSpan _timeUntilWarning = TimeSpan.FromMinutes(3d);
        private readonly Stopwatch _sleepStopwatch = new Stopwatch();
        private readonly Stopwatch _warningStopwatch = new Stopwatch();

        protected System.Reactive.Disposables.CompositeDisposable Subscriptions { get; } = new System.Reactive.Disposables.CompositeDisposable();

        public LiveViewModelBase(WelmeRix.ViewModels.Interfaces.ILuxNavigationService navigationService, ServerAccess.Interfaces.IHostConfig hostConfig, WelmeRix.ViewModels.Interfaces.IWaitFeedback waitFeedback, CalreLor.Device.Interfaces.IReactiveDevice device, CalreLor.LuxLogic.Experiments.Interfaces.IExperimentManager experimentManager, NetworkAnalytics.Interfaces.IInternetConnectionStatusProvider connectionStatusProvider, Util.IApplicationInformation applicationInformation, Logging.Interfaces.ILogger logger)
        {
            NavigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
            _hostConfig = hostConfig ?? throw new ArgumentNullException(nameof(hostConfig));
            WaitFeedback = waitFeedback ?? throw new ArgumentNullException(nameof(waitFeedback));
            _device = device ?? throw new ArgumentNullException(nameof(device));
            _experimentManager = experimentManager ?? throw new ArgumentNullException(nameof(experimentManager));
            _connectionStatusProvider = connectionStatusProvider ?? throw new ArgumentNullException(nameof(connectionStatusProvider));
            _applicationInformation = applicationInformation ?? throw new ArgumentNullException(nameof(applicationInformation));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            _logger.Debug("Creating LiveViewModelBase");

            // An offline environment makes OnInternetConnectionStatus ignore every status event.
            IsExperimentOffline = hostConfig.Environment == ServerEnvironment.Offline;

            // The callback raises change notifications so the bound text and visibility refresh
            // whenever the error bar changes.
            _errorBar = new Errorbar.Errorbar(() =>
            {
                NotifyOfPropertyChange(nameof(ErrorBarText));
                NotifyOfPropertyChange(nameof(ErrorBarIsVisible));
            });

            // Each stream yields true while the device is not Ready, has no frame, or is zooming.
            AddSource(_device.State.Select(s => s != DeviceState.Ready));
            AddSource(_device.ImageStream.Select(s => s == null));
            AddSource(_device.IsZooming);

            StartSubscription();

            _logger.Debug("Creating LiveViewModelBase finished");
        }

        public string ErrorBarText => _errorBar.Text;

        public bool ErrorBarIsVisible => _errorBar.IsVisible;

        protected WelmeRix.ViewModels.Interfaces.ILuxNavigationService NavigationService { get; }

        protected WelmeRix.ViewModels.Interfaces.IWaitFeedback WaitFeedback { get; }

        protected bool IsExperimentOffline { get; set; }

        /// <summary>
        /// True for every state except Disconnected and Error; DistinctUntilChanged passes only
        /// transitions, and each subscriber gets its own subscription to State.
        /// </summary>
        private System.IObservable<bool> DeviceConnected =>
            _device.State
                .Select(s => s != DeviceState.Disconnected && s != DeviceState.Error)
                .DistinctUntilChanged();

        /// <summary>
        /// Wake only restarts a stopwatch that is already running, so it does nothing before the
        /// first frame; it never touches the warning stopwatch.
        /// </summary>
        public void Wake()
        {
            if (!_sleepStopwatch.IsRunning)
            {
                return;
            }

            _sleepStopwatch.Restart();
        }

        /// <summary>
        /// Slider moves are ignored until a live image is showing.
        /// </summary>
        public void OnValueChanged()
        {
            if (!LiveImageShowerIsVisible)
            {
                return;
            }

            _device.SetFocus(GetValueFromFocusSlider());
            Wake();
        }

        public void UpdateFocusOffset(double offset)
        {
            if (!LiveImageShowerIsVisible)
            {
                return;
            }

            // The offset is added after normalisation, so it is in the 0..1 focus range; with
            // FocusValue 500 of a maximum of 1000 and offset 0.1, the device gets 0.6.
            _device.SetFocus(GetValueFromFocusSlider() + offset);
            Wake();
        }

        public void ResetFocusOffset(double offset)
        {
            UpdateFocusOffset(offset);
            // Blocks the calling thread for 200 ms after the focus is sent.
            Task.Delay(200).Wait();
        }

        public void Menu()
        {
            MenuPanelIsVisible = !MenuPanelIsVisible;
        }

        public void Browse()
        {
            // The folder check and the Explorer launch run on the thread pool, and if the folder
            // does not exist nothing opens. Minimize runs at once without waiting for them.
            Task.Run(() =>
            {
                string folder = FileSaver.ImageFolderPath;
                if (!Directory.Exists(folder))
                {
                    return;
                }

                Process.Start("explorer.exe", "\"" + folder + "\"");
            });
            Minimize();
        }

        public void Minimize()
        {
            Application.Current.MainWindow.WindowState = WindowState.Minimized;
            MenuPanelIsVisible = false;
        }

        public void SizeChanged(object sender, System.Windows.SizeChangedEventArgs args)
        {
            // The width is truncated to whole pixels; zero widths and widths equal to the current
            // value are not pushed to subscribers.
            int width = (int)args.NewSize.Width;
            if (_viewWidth.Value != width && width != 0)
            {
                _viewWidth.OnNext(width);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The base class is disposed first; the flag then makes sure this class releases its
            // own resources only once.
            base.Dispose(disposing);
            if (_isDisposed)
            {
                return;
            }

            if (disposing)
            {
                Subscriptions.Dispose();
                _liveStreamSubscription?.Dispose();
                WaitFeedback.StopLoadingAnimation();
                _errorBar.Dispose();
                _sleepSubscription?.Dispose();
                _warningSubscription?.Dispose();
            }

            _isDisposed = true;
        }

        protected override void OnViewLoaded(object view)
        {
            _logger.Debug("OnViewLoaded");
            base.OnViewLoaded(view);
            _logger.Debug("OnViewLoaded finished");
        }

        protected override void OnViewReady(object view)
        {
            _logger.Debug("OnViewReady");
            base.OnViewReady(view);
        }

        protected override void OnInitialize()
        {
            // The subscriptions are wired before base initialisation runs.
            SetSubscriptions();
            if (_connectionStatusProvider != null)
            {
                _connectionStatusProvider.OnInternetConnectionStatus += OnInternetConnectionStatus;
            }

            base.OnInitialize();
        }

        protected override void OnDeactivate(bool close)
        {
            // Only a closing deactivation tears down subscriptions; a plain deactivation keeps
            // them running.
            if (close)
            {
                _logger.Debug("OnDeActivate");
                _errorBar?.Dispose();
                Subscriptions?.Dispose();
                _sleepSubscription?.Dispose();
                _warningSubscription?.Dispose();
                // Stopping the animation is queued on the dispatcher rather than called inline.
                DispatcherScheduler.Current.Schedule(() => WaitFeedback.StopLoadingAnimation());
                _liveStreamSubscription?.Dispose();
                if (_connectionStatusProvider != null)
                {
                    _connectionStatusProvider.OnInternetConnectionStatus -= OnInternetConnectionStatus;
                }

                _logger.Debug("OnDeActivate finished");
            }

            base.OnDeactivate(close);
        }

        /// <summary>
        /// Only one frame subscription exists at a time, so repeat calls, such as the one on every
        /// zoom change, just log and return. Null frames are filtered out; each frame is converted,
        /// shown, starts the timers if they are idle and stops the loading animation.
        /// </summary>
        protected void StartLiveStream(System.Reactive.Concurrency.DispatcherScheduler scheduler)
        {
            if (_liveStreamSubscription != null)
            {
                _logger.Info("Live stream is already started.");
                return;
            }

            _liveStreamSubscription = _device.ImageStream
                .Where(image => image != null)
                .ObserveOn(scheduler)
                .Subscribe(image =>
                {
                    LiveImage = WelmeRix.Helpers.ImageConversion.ToImageSource(image);
                    LiveImageShowerIsVisible = true;
                    if (!_sleepStopwatch.IsRunning)
                    {
                        StartSleepTimer();
                    }

                    WaitFeedback.StopLoadingAnimation();
                });
        }

        protected void StopLiveStream()
        {
            // Clearing the field after disposal lets a later StartLiveStream subscribe again.
            IDisposable subscription = _liveStreamSubscription;
            if (subscription == null)
            {
                _logger.Warn("Live stream is not started.");
                return;
            }

            subscription.Dispose();
            _liveStreamSubscription = null;
        }

        /// <summary>
        /// Same as the public overload with a zero offset.
        /// </summary>
        protected void ResetFocusOffset()
        {
            UpdateFocusOffset(0d);
            Task.Delay(200).Wait();
        }

        /// <summary>
        /// Each stopwatch is started only if idle, so later frames do not restart the countdowns.
        /// </summary>
        private void StartSleepTimer()
        {
            _logger.Info("Live stream started: start sleep timer");
            if (!_sleepStopwatch.IsRunning)
            {
                _sleepStopwatch.Start();
            }

            if (!_warningStopwatch.IsRunning)
            {
                _warningStopwatch.Start();
            }
        }

        /// <summary>
        /// Blocks until the camera-setting stream yields one value. Scale is image pixels per view
        /// pixel, and the bar covers 0.1 mm: an image 2000 wide in a 1000-wide view gives scale 2,
        /// and at 500 PixelsPerMm that is 50 image pixels, so the bar is 25 view pixels.
        /// </summary>
        private void UpdateScaleBar(double viewWidth)
        {
            CameraSettings settings = _device.CurrentCameraSetting.Take(1).Wait();
            double scale = settings.ImageSize.Width / viewWidth;
            ScaleBarWidth = settings.PixelsPerMm * 0.1 / scale;
        }

        private void SetSubscriptions()
        {
            WelmeRix.Helpers.Keyboard.CloseOsk();
            // The scheduler of the dispatcher current at initialisation; every ObserveOn below
            // marshals onto it.
            DispatcherScheduler disp = DispatcherScheduler.Current;

            // Rounds to one decimal with invariant formatting, so 36.47 shows as "36.5°C"; a
            // disconnect or error merges in an empty string to clear the reading.
            Subscriptions.Add(_device.TemperatureCelsius
                .Select(c => Math.Round(c, 1).ToString("N1", CultureInfo.InvariantCulture) + "°C")
                .Merge(DeviceConnected.Where(c => !c).Select(_ => string.Empty))
                .ObserveOn(disp)
                .Subscribe(t => TemperatureInCelciusString = t));

            Subscriptions.Add(_experimentManager.QueueLength
                .ObserveOn(disp)
                .Subscribe(q => QueueString = "Q:" + q));

            // Observable.Return supplies the power state at subscription time, and later values
            // come from each power mode change; the charger message is shown while the power line
            // is not online.
            Subscriptions.Add(Observable
                .FromEventPattern<PowerModeChangedEventHandler, PowerModeChangedEventArgs>(
                    h => SystemEvents.PowerModeChanged += h,
                    h => SystemEvents.PowerModeChanged -= h)
                .Select(_ => System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Online)
                .Merge(Observable.Return(System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Online))
                .ObserveOn(disp)
                .Subscribe(c => _errorBar.SetVisibility(Errorbar.ErrorMessage.Charger, !c)));

            // The device message stays visible for as long as DeviceConnected is false.
            Subscriptions.Add(DeviceConnected
                .ObserveOn(disp)
                .Subscribe(c => _errorBar.SetVisibility(Errorbar.ErrorMessage.Device, !c)));

            Subscriptions.Add(DeviceConnected
                .Where(c => !c)
                .ObserveOn(disp)
                .ObserveOn(disp)
                .Subscribe(_ => LiveImage = null));

            // Fires on each change into a non-Ready, non-Disconnected state. Stopping the animation
            // is left to the frame and disconnect handlers below.
            Subscriptions.Add(_device.State
                .DistinctUntilChanged()
                .Where(s => s != DeviceState.Ready && s != DeviceState.Disconnected)
                .ObserveOn(disp)
                .Subscribe(_ => WaitFeedback.StartLoadingAnimation()));

            // Toggles the zoom buttons on each zoom change; the StartLiveStream call is absorbed
            // by its own guard when a stream is already running.
            Subscriptions.Add(_device.CurrentCameraSetting
                .Select(s => s.IsZoomed)
                .DistinctUntilChanged()
                .ObserveOn(disp)
                .Subscribe(z =>
                {
                    ZoomOutIsVisible = z;
                    ZoomInIsVisible = !z;
                    IsZoomedIn = z;
                    StartLiveStream(disp);
                }));

            // Recomputes the scale bar from the stored view width whenever a camera setting is
            // published.
            Subscriptions.Add(_device.CurrentCameraSetting
                .Select(s => s.PixelsPerMm)
                .ObserveOn(disp)
                .Subscribe(ppm => UpdateScaleBar(_viewWidth.Value)));

            // The fluo power message is shown while the LED power is not plugged in.
            Subscriptions.Add(_device.FluoLedTemperatureState
                .Select(s => s.PowerPluggedIn)
                .ObserveOn(disp)
                .Subscribe(p => _errorBar.SetVisibility(Errorbar.ErrorMessage.FluoPower, !p)));

            // Fires only on a change from no frame to a frame, so it starts the timers when frames
            // resume after a gap.
            Subscriptions.Add(_device.ImageStream
                .Select(im => im != null)
                .DistinctUntilChanged()
                .Where(f => f)
                .ObserveOn(disp)
                .Subscribe(_ =>
                {
                    StartSleepTimer();
                    WaitFeedback.StopLoadingAnimation();
                }));

            Subscriptions.Add(_device.State
                .DistinctUntilChanged()
                .Where(s => s == DeviceState.Disconnected)
                .ObserveOn(disp)
                .Subscribe(_ => WaitFeedback.StopLoadingAnimation()));

            // On disconnect the image is hidden, the sleep warning is removed and both stopwatches
            // are reset, so the countdowns begin again only with the next frame.
            Subscriptions.Add(DeviceConnected
                .DistinctUntilChanged()
                .Where(c => !c)
                .ObserveOn(disp)
                .Subscribe(_ =>
                {
                    LiveImageShowerIsVisible = false;
                    _errorBar.Hide(Errorbar.ErrorMessage.Sleep);
                    _logger.Info("Device disconnected: stop and reset sleep timer");
                    _sleepStopwatch.Stop();
                    _sleepStopwatch.Reset();
                    _warningStopwatch.Stop();
                    _warningStopwatch.Reset();
                }));

            // The device reports focus in the 0..1 range; multiplying by the maximum maps it back
            // onto the slider scale.
            Subscriptions.Add(_device.Focus
                .ObserveOn(disp)
                .Subscribe(f => FocusValue = f * FocusValueMaximum));

            // Created only when absent, so a repeated SetSubscriptions does not stack sleep
            // timers.
            if (_sleepSubscription == null)
            {
                // Fires on every one-second tick while the elapsed time exceeds one minute; an
                // idle stopwatch reads zero and never fires.
                _sleepSubscription = Observable.Interval(TimeSpan.FromSeconds(1d))
                    .Where(_ => _sleepStopwatch.Elapsed > _timeUntilSleep)
                    .ObserveOn(disp)
                    .Subscribe(_ => NavigationService.NavigateToViewModel<SleepViewModel>());
            }

            if (_warningSubscription == null)
            {
                // Polled every ten seconds; since Wake does not restart this stopwatch, the
                // warning appears three minutes after frames began unless a disconnect resets it.
                _warningSubscription = Observable.Interval(TimeSpan.FromSeconds(10d))
                    .Where(_ => _warningStopwatch.Elapsed > _timeUntilWarning)
                    .ObserveOn(disp)
                    .Subscribe(_ => _errorBar.Show(Errorbar.ErrorMessage.Sleep));
            }

            // Refreshes the clock text every second using a 12-hour format with an AM/PM marker.
            Subscriptions.Add(Observable.Interval(TimeSpan.FromSeconds(1d))
                .ObserveOn(disp)
                .Subscribe(_ => CurrentDateTimeString = DateTime.Now.ToString("yyyy-MM-dd h\\:mm tt", CultureInfo.InvariantCulture)));

            StartLiveStream(disp);

            Subscriptions.Add(_device.ImageStream
                .Select(im => im != null)
                .DistinctUntilChanged()
                .Subscribe(_ => _logger.Info("Got first live frame")));

            // Skip(1) drops the width the subject replays on subscription, so only real size
            // changes recompute the bar.
            Subscriptions.Add(_viewWidth
                .Skip(1)
                .Subscribe(width => UpdateScaleBar(width)));
        }

        /// <summary>
        /// Truncates, clamps to 0..FocusValueMaximum and normalises; with a maximum of 1000, a
        /// FocusValue of 1234.7 clamps to 1000 and returns 1.0, and -3 returns 0.
        /// </summary>
        private double GetValueFromFocusSlider()
        {
            int value = (int)FocusValue;
            if (value < 0)
            {
                value = 0;
            }

            if (value > FocusValueMaximum)
            {
                value = FocusValueMaximum;
            }

            return (double)value / FocusValueMaximum;
        }

        private void OnInternetConnectionStatus(object sender, InternetConnectionStatus e)
        {
            if (IsExperimentOffline)
            {
                return;
            }

            // Repeated identical statuses are dropped, so the error bar is touched only on a
            // change.
            if (_lastStatus == e)
            {
                return;
            }

            _lastStatus = e;
            // Without a running application there is no dispatcher, and the UI update is skipped.
            Dispatcher dispatcher = Application.Current?.Dispatcher;

            if (e == InternetConnectionStatus.Online)
            {
                dispatcher?.Invoke(() =>
                {
                    _errorBar.SetVisibility(Errorbar.ErrorMessage.Internet, false);
                    _errorBar.SetVisibility(Errorbar.ErrorMessage.Server, false);
                    AllowProject = true;
                });
            }
            else
            {
                dispatcher?.Invoke(() =>
                {
                    // Any other non-online status leaves both messages as they were but still
                    // disallows projects.
                    if (e == InternetConnectionStatus.ServerUnreachable)
                    {
                        _errorBar.SetVisibility(Errorbar.ErrorMessage.Internet, false);
                        _errorBar.SetVisibility(Errorbar.ErrorMessage.Server, true);
                    }
                    else if (e == InternetConnectionStatus.NoInternet || e == InternetConnectionStatus.NoNetwork)
                    {
                        _errorBar.SetVisibility(Errorbar.ErrorMessage.Server, false);
                        _errorBar.SetVisibility(Errorbar.ErrorMessage.Internet, true);
                    }

                    AllowProject = false;
                });
            }
        }
    }
}
