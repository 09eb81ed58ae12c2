using System;
using CalreLor.LuxLogic.Files.Interfaces;
using WelmeRix.Configuration;
using WelmeRix.ViewModels.Interfaces;
using Logging.Interfaces;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CalreLor.Camera.Settings;
using CalreLor.Device.Core.Enums;
using CalreLor.Device.Core.Models;
using CalreLor.Device.Device;
using CalreLor.Device.Interfaces;
using CalreLor.LuxLogic.Experiments.Interfaces;
using CalreLor.LuxLogic.Files;
using WelmeRix.Models;
using NetworkAnalytics.Interfaces;
using ServerAccess;
using ServerAccess.Interfaces;
using Util;

namespace WelmeRix.ViewModels
{
    /// <summary>
    /// Live camera screen logic. It ties the experiment state and the device connection state to
    /// navigation and to the fluorescence configuration panel, and it saves the panel visibility
    /// and the per-channel values under the connected device's serial.
    /// </summary>
    internal class LiveViewModel : LiveViewModelBase
    {
        private readonly ILogger _logger;
        private readonly IHostConfig _hostConfig;
        private readonly IFileSaver _fileSaver;
        /// <summary>
        /// Set once, by the first active experiment state. Once set, OnViewLoaded forwards to the
        /// recording view and OnDeactivate stops saving the panel visibility.
        /// </summary>
        private bool _isExperimentActive;
        private readonly IReactiveDevice _device;
        /// <summary>
        /// Captured in the constructor and re-read on every connect in SetupFluoUI. Its
        /// DeviceRef.Serial keys every settings load and save in this class, so values are stored
        /// per device.
        /// </summary>
        private DeviceMetadata _deviceMetadata;
        private readonly ExperimentConfigManager _experimentConfigManager;
        private readonly IApplicationInformation _applicationInformation;
        private readonly ISettingsManager _settingsManager;
        private FluoConfigViewModel _fluoConfigViewModel;
        private bool _fluoConfigPanelIsVisible;
        private bool _toggleFluoConfigPanelIsVisible;
        /// <summary>
        /// Lets only one manual snapshot run at a time. It is cleared before the background task
        /// starts and restored in that task's finally block, so repeated presses during a capture
        /// are ignored.
        /// </summary>
        private bool _canSaveManualSnapshot;
        /// <summary>
        /// The zoom and temperature subscriptions of the latest connect; a new connect replaces them.
        /// </summary>
        private readonly SerialDisposable _fluoSubscriptions = new SerialDisposable();

        public LiveViewModel(
            ILuxNavigationService navigationService,
            IHostConfig hostConfig,
            IWaitFeedback waitFeedback,
            IFileSaver fileSaver,
            IExperimentManager experimentManager,
            IReactiveDevice device,
            IInternetConnectionStatusProvider connectionStatusProvider,
            ExperimentConfigManager experimentConfigManager,
            IApplicationInformation applicationInformation,
            ISettingsManager settingsManager,
            ILogger logger)
            : base(navigationService, hostConfig, waitFeedback, device, experimentManager, connectionStatusProvider, applicationInformation, logger)
        {
            // experimentManager is not kept in a field. It is only subscribed to below, so it is
            // checked here before that use.
            if (experimentManager == null)
            {
                throw new ArgumentNullException(nameof(experimentManager));
            }

            _deviceMetadata = device.DeviceMetadata;
            _hostConfig = hostConfig ?? throw new ArgumentNullException(nameof(hostConfig));
            _fileSaver = fileSaver ?? throw new ArgumentNullException(nameof(fileSaver));
            DispatcherScheduler uiScheduler = DispatcherScheduler.Current;
            // Where comes before Take(1), so inactive states do not use up the single take. Only
            // the first active state navigates; the subscription then completes, and later state
            // changes are ignored by this instance.
            Subscriptions.Add(experimentManager.ExperimentState
                .Where(state => state.IsActive)
                .ObserveOn(uiScheduler)
                .Take(1)
                .Subscribe(
                (_) =>
                {
                    _isExperimentActive = true;

                    NavigationService.NavigateToViewModel<LiveRecordingViewModel>();
                }));
            _device = device;
            _experimentConfigManager = experimentConfigManager ?? throw new ArgumentNullException(nameof(experimentConfigManager));
            _applicationInformation = applicationInformation ?? throw new ArgumentNullException(nameof(applicationInformation));
            _settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _logger.Debug($"Creating {nameof(LiveViewModel)}");
            _canSaveManualSnapshot = true;
            // Registering the SerialDisposable itself means whichever zoom and temperature pair is
            // current is disposed along with the other subscriptions.
            Subscriptions.Add(_fluoSubscriptions);
            // Each Connected emission rebuilds the fluo UI for the device now attached. There is
            // no ObserveOn here, so SetupFluoUI runs on the thread that emits the state; only its
            // inner subscriptions are marshalled to the UI scheduler.
            Subscriptions.Add(_device.State
                .Where(s => s == DeviceState.Connected)
                .Subscribe(
                    _ => { SetupFluoUI(uiScheduler); }));
        }

        public string StartExperimentButtonText { get { return "Start experiment"; } }

        public FluoConfigViewModel FluoConfigViewModel
        {
            get
            {
                return _fluoConfigViewModel;
            }
            set
            {
                if (_fluoConfigViewModel != value)
                {
                    _fluoConfigViewModel = value;
                    NotifyOfPropertyChange(nameof(FluoConfigViewModel));
                }
            }
        }

        public bool FluoConfigPanelIsVisible
        {
            get
            {
                return _fluoConfigPanelIsVisible;
            }

            set
            {
                if (_fluoConfigPanelIsVisible != value)
                {
                    _fluoConfigPanelIsVisible = value;
                    NotifyOfPropertyChange(nameof(FluoConfigPanelIsVisible));
                }
            }
        }

        public bool ToggleFluoConfigPanelIsVisible
        {
            get { return _toggleFluoConfigPanelIsVisible; }

            set
            {
                if (_toggleFluoConfigPanelIsVisible != value)
                {
                    _toggleFluoConfigPanelIsVisible = value;
                    NotifyOfPropertyChange(nameof(ToggleFluoConfigPanelIsVisible));
                }
            }
        }

        /// <summary>
        /// Returns at once; the capture and the save run on the thread pool. A null image is
        /// skipped without a save, and exceptions are logged rather than rethrown, so the caller
        /// never sees a failure.
        /// </summary>
        public void SaveManualSnapshot()
        {
            if (!_canSaveManualSnapshot)
            {
                return;
            }

            _logger.Info("Save manual snapshot");
            _canSaveManualSnapshot = false;
            Task.Run(async () =>
            {
                try
                {
                    var cameraImage = await _device.GetSnapshot(snapType: SnapType.ManualCapture);
                    if (cameraImage != null)
                    {
                        _fileSaver.SaveManualSnapshot(cameraImage);
                    }
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Could not save manual snapshot.");
                }
                finally
                {
                    _canSaveManualSnapshot = true;
                }
            });
        }

        /// <summary>
        /// The focus offset is reset before leaving. An Offline host environment leads to the
        /// offline new-project screen; any other environment opens the browser view.
        /// </summary>
        public void Project()
        {
            _logger.Info("Project button pressed");
            ResetFocusOffset();
            if (_hostConfig.Environment == ServerEnvironment.Offline)
            {
                NavigationService.NavigateToViewModel<NewProjectOfflineViewModel>();
            }
            else
            {
                NavigationService.NavigateToViewModel<BrowserViewModelBase>();
            }
        }

        public void ProjectOffline()
        {
            ResetFocusOffset();
            _logger.Info("Project Offline button pressed");
            NavigationService.NavigateToViewModel<NewProjectOfflineViewModel>();
        }

        /// <summary>
        /// The live stream is stopped before the zoom command. The resulting IsZoomed change
        /// reaches the subscription set up in SetupFluoUI, which refreshes the fluo limits.
        /// </summary>
        public void ZoomIn()
        {
            StopLiveStream();
            _device.ZoomIn();
        }

        public void ZoomOut()
        {
            StopLiveStream();
            _device.ZoomOut();
        }

        /// <summary>
        /// The setter raises a change notice only when the value actually differs, so flipping
        /// always produces exactly one notice.
        /// </summary>
        public void ToggleFluoConfigPanel()
        {
            FluoConfigPanelIsVisible = !FluoConfigPanelIsVisible;
        }

        /// <summary>
        /// If an experiment became active before this view loaded, loading it sends the user
        /// straight on to the recording view.
        /// </summary>
        protected override void OnViewLoaded(object view)
        {
            _logger.Debug("View loaded");
            base.OnViewLoaded(view);
            if (_isExperimentActive)
            {
                _logger.Debug("Go to recording view");
                NavigationService.NavigateToViewModel<LiveRecordingViewModel>();
            }
        }

        /// <summary>
        /// The panel visibility is saved only while no experiment is active. Channel values are
        /// saved whenever a fluo view model exists. Both writes are keyed by the serial of the most
        /// recently read metadata, and base deactivation runs last.
        /// </summary>
        protected override void OnDeactivate(bool close)
        {
            if (!_isExperimentActive)
            {
                _settingsManager.ChangeSettingsAndSave(
                    (cfg) => cfg.IsFluoConfigEnabled = FluoConfigPanelIsVisible,
                    _deviceMetadata.DeviceRef.Serial);
            }

            if (_fluoConfigViewModel != null)
            {
                // Each channel maps its LedChannel to an (Exposure, Gain, Gamma) tuple.
                // ToDictionary throws on a duplicate key, so AvailableChannels must list each
                // LedChannel once.
                _settingsManager.ChangeSettingsAndSave(
                    (cfg) => cfg.FluoConfigValues = JsonConvert.SerializeObject(new FluoConfigValuesJson(
                        _fluoConfigViewModel.AvailableChannels.ToDictionary(
                            c => c.LedChannel, c => (c.Exposure, c.Gain, c.Gamma)))),
                    _deviceMetadata.DeviceRef.Serial);
                // After the values are saved, the focus offset goes back to 0. The calling thread
                // is then blocked for 200 ms before base.OnDeactivate runs.
                UpdateFocusOffset(0);
                Task.Delay(200).Wait();
            }

            base.OnDeactivate(close);
        }

        private void SetupFluoUI(DispatcherScheduler uiScheduler)
        {
            // Fluo is shown when the firmware reports it or when the ForceFluo feature flag is
            // set. Otherwise all fluo state is cleared so that a later connection to a non-fluo
            // device hides the panel. The metadata is read on each connect, as the device may
            // have changed.
            _deviceMetadata = _device.DeviceMetadata;
            if (!_deviceMetadata.FirmwareInfo.HasFluo
                && !_applicationInformation.HasFlag(CalreLor.LuxLogic.Configuration.StandardFeatureFlags.ForceFluo))
            {
                _experimentConfigManager.IsFluoSupported = false;
                ToggleFluoConfigPanelIsVisible = false;
                FluoConfigPanelIsVisible = false;
                FluoConfigViewModel = null;
                // Assigning null to the SerialDisposable disposes the zoom and temperature pair of
                // the previous fluo connect.
                _fluoSubscriptions.Disposable = null;
                return;
            }

            _experimentConfigManager.IsFluoSupported = true;

            // The panel's callbacks route back into this class: capture-setting changes go to
            // HandleCaptureSettingsChanged, the first adjustment callback disables elements and
            // the second re-enables them, and the overheat reset turns the LED off.
            FluoConfigViewModel = new FluoConfigViewModel(
                CreateAvailableFluoChannels(),
                _experimentConfigManager,
                HandleCaptureSettingsChanged,
                () => HandleLongAdjustment(false),
                () => HandleLongAdjustment(true),
                ResetFluoOverheatState);
            ToggleFluoConfigPanelIsVisible = true;

            // Restores the visibility that OnDeactivate last saved for this serial.
            FluoConfigPanelIsVisible = _settingsManager.LoadSettings(_deviceMetadata.DeviceRef.Serial).IsFluoConfigEnabled;

            // DistinctUntilChanged passes on only real zoom toggles, and Skip(1) drops the value
            // current at subscribe time. For example, emissions false, false, true become false,
            // true and then true, giving one limits refresh.
            _fluoSubscriptions.Disposable = new CompositeDisposable(
                _device.CurrentCameraSetting
                    .Select(settings => settings.IsZoomed)
                    .DistinctUntilChanged()
                    .Skip(1) // skip initial
                    .ObserveOn(uiScheduler)
                    .Subscribe(_ =>
                    {
                        UpdateFluoConfigLimits();
                    }),
                // Together the two replace the pair of the previous connect.
                _device.FluoLedTemperatureState
                    .ObserveOn(uiScheduler)
                    .Subscribe(t => FluoConfigViewModel.FluoLedTemperatureState = t));
        }

        /// <summary>
        /// Each Take(1).Wait() blocks until CurrentCameraSetting yields a value. The current Mode
        /// and ImageSize are kept while the other values come from the channel model, and the
        /// channel's focus offset is applied after the settings.
        /// </summary>
        private void HandleCaptureSettingsChanged(FluoChannelModel channelModel)
        {
            _device.SetNewSettings(channelModel.ToCameraSettings(_device.DeviceMetadata)
                .With(mode: _device.CurrentCameraSetting.Take(1).Wait().Mode,
                    imageSize: _device.CurrentCameraSetting.Take(1).Wait().ImageSize));
            UpdateFocusOffset(channelModel.FocusOffset);
        }

        /// <summary>
        /// Turning the LED off is the whole overheat reset.
        /// </summary>
        private void ResetFluoOverheatState()
        {
            _device.SetLedOff();
        }

        /// <summary>
        /// false only clears CanEnableElements and leaves IsElementsEnabled as it was. true
        /// restores CanEnableElements and also forces IsElementsEnabled on.
        /// </summary>
        private void HandleLongAdjustment(bool adjustmentFinished)
        {
            CanEnableElements = adjustmentFinished;
            if (adjustmentFinished)
            {
                IsElementsEnabled = true;
            }
        }

        /// <summary>
        /// Rebuilds the channel list from the current device ranges and camera settings. Does
        /// nothing while no fluo view model exists, for example on a non-fluo device.
        /// </summary>
        private void UpdateFluoConfigLimits()
        {
            _fluoConfigViewModel?.UpdateLimits(CreateAvailableFluoChannels());
        }

        /// <summary>
        /// Cap on the brightfield exposure maximum. The brightfield upper limit is the smaller of
        /// the device maximum and this value: a device maximum of 33 gives 10, and one of 8 gives
        /// 8.
        /// </summary>
        private const double BrightfieldExposureUpperBound = 10;

        /// <summary>
        /// Saved values come from this serial's settings. If deserialization yields null, every
        /// saved value passed below is null. A channel absent from the saved map also yields null
        /// for its values.
        /// </summary>
        private IEnumerable<FluoChannelModel> CreateAvailableFluoChannels()
        {
            var fluoConfigValuesJson
                = JsonConvert.DeserializeObject<FluoConfigValuesJson>(_settingsManager
                    .LoadSettings(_deviceMetadata.DeviceRef.Serial)
                    .FluoConfigValues ?? string.Empty);
            // Three channels, in fixed order: brightfield (White LED), green and red. Brightfield
            // gets no gain argument and its capped maximum. Every Take(1).Wait() is a separate
            // blocking read of CurrentCameraSetting.
            return new[]
            {
                FluoChannelModelFactory.CreateBrightfield(
                    _device.ExposureRange.Minimum,
                    _device.ExposureRange.Maximum < BrightfieldExposureUpperBound
                        ? _device.ExposureRange.Maximum
                        : BrightfieldExposureUpperBound,
                    _device.CurrentCameraSetting.Take(1).Wait().Mode,
                    _device.CurrentCameraSetting.Take(1).Wait().ImageSize,
                    CameraSettings.MinimumBrightness,
                    CameraSettings.MaximumBrightness,
                    _device.CurrentCameraSetting.Take(1).Wait().Brightness,
                    fluoConfigValuesJson?.GetExposure(LedChannel.White),
                    fluoConfigValuesJson?.GetGamma(LedChannel.White),
                    _device.CurrentCameraSetting.Take(1).Wait().FocusOffset),
                FluoChannelModelFactory.CreateGreen(
                    _device.ExposureRange.Minimum,
                    _device.ExposureRange.Maximum,
                    _device.CurrentCameraSetting.Take(1).Wait().Mode,
                    _device.CurrentCameraSetting.Take(1).Wait().ImageSize,
                    CameraSettings.MinimumBrightness,
                    CameraSettings.MaximumBrightness,
                    _device.CurrentCameraSetting.Take(1).Wait().Brightness,
                    fluoConfigValuesJson?.GetExposure(LedChannel.Green),
                    fluoConfigValuesJson?.GetGain(LedChannel.Green),
                    fluoConfigValuesJson?.GetGamma(LedChannel.Green),
                    _device.CurrentCameraSetting.Take(1).Wait().FocusOffset),
                FluoChannelModelFactory.CreateRed(
                    _device.ExposureRange.Minimum,
                    _device.ExposureRange.Maximum,
                    _device.CurrentCameraSetting.Take(1).Wait().Mode,
                    _device.CurrentCameraSetting.Take(1).Wait().ImageSize,
                    CameraSettings.MinimumBrightness,
                    CameraSettings.MaximumBrightness,
                    _device.CurrentCameraSetting.Take(1).Wait().Brightness,
                    fluoConfigValuesJson?.GetExposure(LedChannel.Red),
                    fluoConfigValuesJson?.GetGain(LedChannel.Red),
                    fluoConfigValuesJson?.GetGamma(LedChannel.Red),
                    _device.CurrentCameraSetting.Take(1).Wait().FocusOffset),
            };
        }

        /// <summary>
        /// The stored JSON shape for per-channel exposure, gain and gamma. The constructor copies
        /// the given dictionary, so later changes to the source do not alter it. Newtonsoft writes
        /// the value tuples with Item1 to Item3 field names, so the order of exposure, gain and
        /// gamma must stay fixed.
        /// </summary>
        private class FluoConfigValuesJson
        {
            public FluoConfigValuesJson(IDictionary<LedChannel, (double exposure, int gain, double gamma)> fluoConfigValues)
            {
                FluoConfigValues = new Dictionary<LedChannel, (double exposure, int gain, double gamma)>(fluoConfigValues);
            }

            public IReadOnlyDictionary<LedChannel, (double exposure, int gain, double gamma)> FluoConfigValues { get; }

            /// <summary>
            /// Each getter returns null when the channel has no saved entry, so callers can tell
            /// "never saved" from a saved zero.
            /// </summary>
            public double? GetExposure(LedChannel ledChannel)
                => FluoConfigValues.TryGetValue(ledChannel, out var value) ? (double?)value.exposure : null;

            public int? GetGain(LedChannel ledChannel)
                => FluoConfigValues.TryGetValue(ledChannel, out var value) ? (int?)value.gain : null;

            public double? GetGamma(LedChannel ledChannel)
                => FluoConfigValues.TryGetValue(ledChannel, out var value) ? (double?)value.gamma : null;
        }
    }
}
