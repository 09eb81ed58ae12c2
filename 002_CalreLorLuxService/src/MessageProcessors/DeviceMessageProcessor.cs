/*
 * Connects one device and its experiment manager to connected clients. State changes from the
 * device, sleep manager, camera managers and experiment manager are cached in fields and turned
 * into server messages on a shared queue. Client messages are dispatched to device, camera and
 * experiment calls. Initialize must run before ProcessMessage and GreetNewClient, since it creates
 * the camera managers they use and starts the subscriptions that fill the cache. Several
 * subscriptions queue a message only when the value differs from the cached one, and
 * GreetNewClient replays the cached values to a new client. Unsubscribe and Dispose detach the
 * handlers and stop streaming.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using CalreLor.LuxLogic.Configuration;
using CalreLor.LuxLogic.Experiments;
using CalreLor.LuxLogic.Experiments.Interfaces;
using CalreLor.LuxLogic.ServerAccess.Interfaces;
using CalreLor.LuxService.Managers;
using CalreLor.LuxService.Messages.Client;
using CalreLor.LuxService.Messages.Client.Base;
using CalreLor.LuxService.Messages.Server.Base;
using CalreLor.LuxService.Messages.Server.Helper;
using CalreLor.LuxService.Services;
using Device;
using Device.Cameras.Settings;
using Device.Device;
using Device.Interfaces;
using Util;

namespace CalreLor.LuxService.MessageProcessors
{
    /// <summary>
    /// Messages built here carry whatever DeviceRef holds at the moment each message is built.
    /// </summary>
    public class DeviceMessageProcessor : IMessageProcessor
    {
        /// <summary>
        /// Collects every subscription made in Initialize so that Unsubscribe can dispose them
        /// together.
        /// </summary>
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();
        private readonly IServerWrapperLux _server;
        private readonly IApplicationInformation _applicationInformation;
        private readonly IReactiveDevice _device;
        private readonly IExperimentManager _experimentManager;
        private readonly SleepManager _sleepManager;
        /// <summary>
        /// Not readonly because Initialize replaces the instance created in the constructor.
        /// </summary>
        private CameraSettingsManager _cameraSettingsManager;

        /// <summary>
        /// Holds the last DeviceInfo that had IsValid set; invalid updates leave it unchanged.
        /// </summary>
        private DeviceInfo _deviceInfo;
        /// <summary>
        /// These cached values are compared with each new reading so that a message is queued only
        /// on a change, and GreetNewClient replays them. Because they start at false or 0, a first
        /// reading equal to that default sends nothing.
        /// </summary>
        private bool _isDeviceConnected;
        private double _temperature;
        private double _focus;
        /// <summary>
        /// Holds what the client last asked for, apart from the real stream state, so that leaving
        /// sleep mode restarts the stream only if it was requested.
        /// </summary>
        private bool _isLiveStreamRequested;
        private bool _isSleepModeActive;
        private bool _isDisposed;
        private bool _isLiveStreamEnabled;
        private bool _isZoomed;
        private int _queueLength;
        private FluoLedTemperatureState _fluoLedTemperatureState;
        private ExperimentState _experimentState = ExperimentState.InActive;
        /// <summary>
        /// Sent with every experiment change message; it is set only when an online experiment
        /// starts while none is active.
        /// </summary>
        private Guid _lastProjectId = Guid.Empty;
        /// <summary>
        /// Holds the focus from the last FocusMessage; it is reapplied when an experiment starts
        /// and passed along with camera setting changes.
        /// </summary>
        private double _requestedFocus = 0.0;

        public DeviceMessageProcessor(
            IReactiveDevice device,
            SleepManager sleepManager,
            IExperimentManager experimentManager,
            IServerWrapperLux server,
            IApplicationInformation applicationInformation)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
            _sleepManager = sleepManager ?? throw new ArgumentNullException(nameof(sleepManager));
            _server = server ?? throw new ArgumentNullException(nameof(server));
            _experimentManager = experimentManager ?? throw new ArgumentNullException(nameof(experimentManager));
            _applicationInformation = applicationInformation ?? throw new ArgumentNullException(nameof(applicationInformation));

            // Initialize replaces both managers with new instances, and its subscriptions and all
            // later calls use those.
            _cameraSettingsManager = new CameraSettingsManager(_device);
            CameraStreamManager = new CameraStreamManager(_device);
        }

        /// <summary>
        /// Identifies this device in each outgoing message.
        /// </summary>
        public Device.Device.DeviceRef DeviceRef { get; set; }

        public CameraStreamManager CameraStreamManager { get; private set; }

        public void Initialize()
        {
            // Stops streaming when the queue service reports that no clients remain; Unsubscribe
            // detaches it again.
            ConcurrentQueueService.OnNoClientsAvailable += StopLiveStream;

            CameraStreamManager = new CameraStreamManager(_device);
            _cameraSettingsManager = new CameraSettingsManager(_device);
            _cameraSettingsManager.Initialize();

            _subscriptions.Add(
                _device.DeviceInfo
                    .Where(info => info.IsValid)
                    .Subscribe(info => { _deviceInfo = info; }));
            // Every experiment state update is cached and forwarded without a change check, tagged
            // with _lastProjectId.
            _subscriptions.Add(
                _experimentManager.ExperimentState
                    .Subscribe(expState =>
                    {
                        _experimentState = expState;
                        ConcurrentQueueService.EnqueueServerMessage(
                            MessageBuilder.BuildExperimentChangeMessage(DeviceRef, expState, _lastProjectId));
                    }));
            // Only Connected and Kicked are considered, and Kicked maps to disconnected. A message
            // goes out only when the flag flips, so a first Kicked while the flag is still false
            // sends nothing. PixelsPerMM reflects the zoom state at that moment.
            _subscriptions.Add(
                _device.State
                    .Where(s => s == DeviceState.Connected || s == DeviceState.Kicked)
                    .Subscribe(devState =>
                    {
                        bool isConnected = devState != DeviceState.Kicked;
                        if (isConnected != _isDeviceConnected)
                        {
                            ConcurrentQueueService.EnqueueServerMessage(
                                MessageBuilder.BuildDeviceChangeMessage(DeviceRef, isConnected, _deviceInfo,
                                    _applicationInformation, PixelsPerMM()));
                            _isDeviceConnected = isConnected;
                        }
                    }));
            // Uses an exact double comparison, so any difference from the cached temperature is
            // sent. A first reading of exactly 0 is not sent.
            _subscriptions.Add(
                _device.TemperatureCelsius
                    .Subscribe(temp =>
                    {
                        if (temp != _temperature)
                        {
                            ConcurrentQueueService.EnqueueServerMessage(
                                MessageBuilder.BuildTemperatureChangeMessage(DeviceRef, temp));
                            _temperature = temp;
                        }
                    }));
            // Same change check as temperature; a first focus reading of exactly 0 is not sent.
            _subscriptions.Add(
                _device.Focus
                    .Subscribe(focus =>
                    {
                        if (focus != _focus)
                        {
                            ConcurrentQueueService.EnqueueServerMessage(
                                MessageBuilder.BuildFocusChangeMessage(DeviceRef, focus));
                            _focus = focus;
                        }
                    }));
            // Sleep stops the stream but keeps _isLiveStreamRequested, so waking restarts the
            // stream only if a client still wants it. The sleep message goes out on every update.
            _subscriptions.Add(
                _sleepManager.SleepStateChange
                    .Subscribe(sleeping =>
                    {
                        _isSleepModeActive = sleeping;
                        if (sleeping)
                        {
                            CameraStreamManager.StopStream();
                        }
                        else if (_isLiveStreamRequested)
                        {
                            CameraStreamManager.StartStream();
                        }
                        ConcurrentQueueService.EnqueueServerMessage(
                            MessageBuilder.BuildSleepChangeMessage(DeviceRef, sleeping));
                    }));
            // Colour channel and camera setting changes reach clients only for fluo devices or
            // when ForceFluo is set. The settings message also carries the device exposure range.
            _subscriptions.Add(
                _cameraSettingsManager.OnColorChannelChanged
                    .Subscribe(settings =>
                    {
                        if (_deviceInfo.HasFluo || _applicationInformation.HasFlag(StandardFeatureFlags.ForceFluo))
                            ConcurrentQueueService.EnqueueServerMessage(
                                MessageBuilder.BuildColorChannelChangeMessage(DeviceRef, settings.ColorChannel));
                    }));
            _subscriptions.Add(
                _cameraSettingsManager.OnCameraSettingsChanged
                    .Subscribe(settings =>
                    {
                        if (_deviceInfo.HasFluo || _applicationInformation.HasFlag(StandardFeatureFlags.ForceFluo))
                            ConcurrentQueueService.EnqueueServerMessage(
                                MessageBuilder.BuildCameraSettingsChangeMessage(DeviceRef, settings,
                                    _device.ExposureRange.Minimum, _device.ExposureRange.Maximum));
                    }));
            // Tracks the stream's real state, which can differ from the request, for example while
            // asleep.
            _subscriptions.Add(
                CameraStreamManager.StreamActive
                    .Subscribe(enabled =>
                    {
                        if (enabled != _isLiveStreamEnabled)
                        {
                            ConcurrentQueueService.EnqueueServerMessage(
                                MessageBuilder.BuildLiveStreamChangeMessage(DeviceRef, enabled));
                            _isLiveStreamEnabled = enabled;
                        }
                    }));
            // Each saved snapshot queues one message; the snapshot data itself is not forwarded.
            _subscriptions.Add(
                _experimentManager.SnapshotSaved
                    .Subscribe(ssData =>
                    {
                        ConcurrentQueueService.EnqueueServerMessage(MessageBuilder.BuildSnapshotTakenMessage(DeviceRef));
                    }));
            // The upload queue length is sent only when it changes, so a first value of 0 sends
            // nothing.
            _subscriptions.Add(
                _experimentManager.QueueLength
                    .Subscribe(queueLength =>
                    {
                        if (queueLength != _queueLength)
                        {
                            ConcurrentQueueService.EnqueueServerMessage(
                                MessageBuilder.BuildUploadChangeMessage(DeviceRef, queueLength));
                            _queueLength = queueLength;
                        }
                    }));
            // The overheat and power-plug flags are compared separately, so one update can queue
            // zero, one or two messages. The cache is updated even when nothing is sent.
            _subscriptions.Add(
                _device.FluoLedTemperatureState
                    .Subscribe(state =>
                    {
                        if (_deviceInfo.HasFluo || _applicationInformation.HasFlag(StandardFeatureFlags.ForceFluo))
                        {
                            if (state.HasOverheated != _fluoLedTemperatureState.HasOverheated)
                                ConcurrentQueueService.EnqueueServerMessage(
                                    MessageBuilder.BuildOverheatStatusChangeMessage(DeviceRef, state.HasOverheated));
                            if (state.PowerPluggedIn != _fluoLedTemperatureState.PowerPluggedIn)
                                ConcurrentQueueService.EnqueueServerMessage(
                                    MessageBuilder.BuildFluoPowerlineChangeMessage(DeviceRef, state.PowerPluggedIn));
                        }
                        _fluoLedTemperatureState = state;
                    }));
            // DistinctUntilChanged drops repeats, so the first zoom value is always sent.
            // _isZoomed then feeds PixelsPerMM.
            _subscriptions.Add(
            _device.CurrentCameraSetting
                .Select(s => s.IsZoomed)
                .DistinctUntilChanged()
                .Subscribe(isZoomed =>
                {
                    ConcurrentQueueService.EnqueueServerMessage(
                        MessageBuilder.BuildZoomChangeMessage(DeviceRef, isZoomed));
                    _isZoomed = isZoomed;
                }));
            // Sends the current state at once; nothing is sent if Connected has not been seen yet.
            GreetNewClient();
        }

        /// <summary>
        /// Dispatches on the runtime type of the message; ActivateMessage and unmatched types do
        /// nothing. Every call ends by waking the sleep manager, so any client message counts as
        /// activity.
        /// </summary>
        public void ProcessMessage(ClientMessage message)
        {
            switch (message)
            {
                case ActivateMessage _:
                    break;
                case ResetOverheatStatusMessage _:
                    // Resetting the overheat status switches the LED off.
                    _device.SetLedOff();
                    break;
                case CameraSettingsMessage csMessage:
                    // Settings are accepted only when no experiment is active, and only on a fluo
                    // device or with ForceFluo set.
                    if (!_experimentState.IsActive && (_deviceInfo.HasFluo || _applicationInformation.HasFlag(StandardFeatureFlags.ForceFluo)))
                    {
                        try
                        {
                            // If there are no active settings, the null-conditional yields null
                            // and nothing is changed.
                            var newCameraSettings = _cameraSettingsManager.ActiveSettings?.With(exposure: csMessage.Exposure, gain: csMessage.Gain, gamma: csMessage.Gamma, brightness: csMessage.Brightness, focusOffset: csMessage.FocusOffset);

                            if (newCameraSettings != null)
                            {
                                _cameraSettingsManager.ChangeSettings(newCameraSettings, _requestedFocus);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures are written to standard error and swallowed, so message
                            // processing continues.
                            Console.Error.WriteLine("There has been an error while changing camera settings" + ex);
                        }
                    }
                    break;
                case ColorChannelMessage ccMessage:
                    if (!_experimentState.IsActive && (_deviceInfo.HasFluo || _applicationInformation.HasFlag(StandardFeatureFlags.ForceFluo)))
                    {
                        try
                        {
                            // Parsing ignores case; a name that matches no ColorChannel is dropped
                            // silently.
                            if (Enum.TryParse(ccMessage.ColorChannel, true, out Device.Cameras.Settings.ColorChannel channel))
                            {
                                _cameraSettingsManager.ChangeColorChannel(channel);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.Error.WriteLine("There has been an error while changing the color channel!" + ex);
                        }
                    }
                    break;
                case ExperimentMessage expMessage:
                    if (expMessage.Action == ExperimentMessage.ActionTypeStart)
                    {
                        // Reapplies the last focus the client requested before the run starts.
                        _device.SetFocus(_requestedFocus);

                        IEnumerable<CameraSettings> chosenChannels;
                        // Fluo devices take the available settings whose channel is flagged in the
                        // message. Other devices pass an empty list. The Where is deferred, so it
                        // is evaluated when the list is enumerated.
                        if (_deviceInfo.HasFluo)
                        {
                            chosenChannels = _cameraSettingsManager.AvailableCameraSettings
                                .Where(cs =>
                                    ((cs.ColorChannel == ColorChannel.Brightfield && expMessage.Channels.Brightfield) ||
                                     (cs.ColorChannel == ColorChannel.Red && expMessage.Channels.Red) ||
                                     (cs.ColorChannel == ColorChannel.Green && expMessage.Channels.Green)
                                    ));
                        }
                        else
                        {
                            chosenChannels = new List<CameraSettings>();
                        }

                        // The run is online only when the id parses and is not Guid.Empty. For
                        // example, "abc" starts an offline run under expMessage.Name.
                        bool hasActiveProject = Guid.TryParse(expMessage.ExperimentId, out Guid activeId) && activeId != Guid.Empty;
                        // A token that cannot be parsed becomes Guid.Empty in the online settings.
                        bool hasSasToken = Guid.TryParse(expMessage.SasToken, out Guid sasToken);

                        if (hasActiveProject)
                        {
                            // Project details come from the server, and the settings use the
                            // server's ExperimentId rather than the parsed one.
                            var projectDetails = _server.GetProjectDetails(expMessage.ExperimentId);
                            // _lastProjectId changes only when no experiment is running, so a
                            // start during a run keeps the earlier id.
                            if (!_experimentState.IsActive) _lastProjectId = activeId;
                            _experimentManager.StartOnline(new ExperimentSettings(
                                projectDetails.ExperimentId,
                                projectDetails.Name,
                                TimeSpan.FromSeconds(expMessage.SnapshotInterval),
                                TimeSpan.FromMinutes(expMessage.AutoStopTime),
                                hasSasToken ? sasToken : Guid.Empty,
                                chosenChannels,
                                expMessage.ExperimentType
                                ));
                        }
                        else
                        {
                            _experimentManager.StartOffline(new ExperimentSettings(
                                Guid.Empty,
                                expMessage.Name,
                                TimeSpan.FromSeconds(expMessage.SnapshotInterval),
                                TimeSpan.FromMinutes(expMessage.AutoStopTime),
                                Guid.Empty,
                                chosenChannels,
                                expMessage.ExperimentType
                                ));
                        }
                    }
                    else if (expMessage.Action == ExperimentMessage.ActionTypeStop)
                    {
                        // An online run is stopped on the server first, using the device serial
                        // number, and then stopped locally.
                        if (_experimentState.IsOnline)
                        {
                            _server.StopProject(_experimentState.ExperimentId, _deviceInfo.SerialNumber);
                        }
                        _experimentManager.Stop();
                    }
                    break;
                case FocusMessage focusMessage:
                    _device.SetFocus(focusMessage.Value);
                    // Stored so that experiment starts and camera setting changes reuse this
                    // focus.
                    _requestedFocus = focusMessage.Value;
                    break;
                case LiveStreamMessage liveStreamMessage:
                    if (liveStreamMessage.Enable)
                    {
                        CameraStreamManager.StartStream();
                    }
                    else
                    {
                        CameraStreamManager.StopStream();
                    }
                    // Stored after acting, so a later wake from sleep follows the client's last
                    // choice.
                    _isLiveStreamRequested = liveStreamMessage.Enable;
                    break;
                case ZoomMessage zoomMessage:
                    // Actions other than in and out are ignored.
                    if (zoomMessage.Action == ZoomMessage.ActionTypeIn)
                    {
                        _device.ZoomIn();
                    }
                    else if (zoomMessage.Action == ZoomMessage.ActionTypeOut)
                    {
                        _device.ZoomOut();
                    }
                    break;
            }
            _sleepManager.Wake();
        }

        /// <summary>
        /// Detaches from the no-clients event and stops streaming, then disposes and clears the
        /// subscriptions.
        /// </summary>
        public void Unsubscribe()
        {
            ConcurrentQueueService.OnNoClientsAvailable -= StopLiveStream;
            StopLiveStream();

            foreach (var subscription in _subscriptions)
            {
                subscription.Dispose();
            }
            _subscriptions.Clear();
        }

        /// <summary>
        /// Replays the cached state only once the device is connected. Fluo overheat and power
        /// status are added for fluo or forced devices. The colour channel and camera settings are
        /// added only if active settings exist.
        /// </summary>
        public void GreetNewClient()
        {
            if (_isDeviceConnected)
            {
                ConcurrentQueueService.EnqueueServerMessages(
                    MessageBuilder.BuildDeviceChangeMessage(DeviceRef, _isDeviceConnected, _deviceInfo, _applicationInformation, PixelsPerMM()),
                    MessageBuilder.BuildLiveStreamChangeMessage(DeviceRef, _isLiveStreamEnabled),
                    MessageBuilder.BuildExperimentChangeMessage(DeviceRef, new ExperimentState
                    {
                        IsActive = _experimentState.IsActive,
                        ExperimentId = _experimentState.ExperimentId,
                        IsOnline = _experimentState.IsOnline,
                        StartedAt = _experimentState.StartedAt,
                        ExperimentType = _experimentState.ExperimentType
                    }, _lastProjectId),
                    MessageBuilder.BuildSleepChangeMessage(DeviceRef, _isSleepModeActive),
                    MessageBuilder.BuildUploadChangeMessage(DeviceRef, _queueLength)
                    );
                ConcurrentQueueService.EnqueueServerMessages(
                        MessageBuilder.BuildTemperatureChangeMessage(DeviceRef, _temperature),
                        MessageBuilder.BuildFocusChangeMessage(DeviceRef, _focus),
                        MessageBuilder.BuildZoomChangeMessage(DeviceRef, _isZoomed)
                        );

                if (_deviceInfo.HasFluo || _applicationInformation.HasFlag(StandardFeatureFlags.ForceFluo))
                {
                    ConcurrentQueueService.EnqueueServerMessages(
                        MessageBuilder.BuildOverheatStatusChangeMessage(DeviceRef, _fluoLedTemperatureState.HasOverheated),
                        MessageBuilder.BuildFluoPowerlineChangeMessage(DeviceRef, _fluoLedTemperatureState.PowerPluggedIn));
                    var activeSettings = _cameraSettingsManager.ActiveSettings;
                    if (activeSettings != null)
                    {
                        ConcurrentQueueService.EnqueueServerMessages(
                            MessageBuilder.BuildColorChannelChangeMessage(
                                DeviceRef,
                                activeSettings.ColorChannel),
                            MessageBuilder.BuildCameraSettingsChangeMessage(
                                DeviceRef,
                                activeSettings,
                                _device.ExposureRange.Minimum,
                                _device.ExposureRange.Maximum));
                    }
                }
            }
        }

        /// <summary>
        /// Runs cleanup once and suppresses finalization.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Guarded by _isDisposed, so repeated calls do nothing; managed cleanup runs only when
        /// disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    Unsubscribe();
                    _cameraSettingsManager.Dispose();
                    CameraStreamManager.Dispose();
                    _subscriptions.Dispose();
                }

                _isDisposed = true;
            }
        }

        private void StopLiveStream()
        {
            // Clears the request as well, so a later wake from sleep will not restart the stream.
            _isLiveStreamRequested = false;
            CameraStreamManager.StopStream();
        }

        #region Helper methods

        /// <summary>
        /// Computed from the zoom state, with the int cast truncating. Zoomed: 1000 / (0.96 × 1) ≈
        /// 1041.7 → 1041. Not zoomed: 1000 / (0.96 × 2) ≈ 520.8 → 520.
        /// </summary>
        private int PixelsPerMM()
        {
            double actualSensorResolution = 0.96;

            double zoomConstant = _isZoomed ? 1 : 2;
            return (int)(1000 / (actualSensorResolution * zoomConstant));
        }

        #endregion
    }
}
