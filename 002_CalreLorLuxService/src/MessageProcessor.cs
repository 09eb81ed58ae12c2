/*
 * Connects a device and its helper services with connected clients in both directions. Client
 * messages are queued by EnqueueClientMessage and handled one at a time on a thread that Start
 * creates. State changes from the device, camera, sleep, power, network, experiment and snapshot
 * sources become server messages, pushed through a subject exposed as ServerMessageAvailable.
 * Fields cache the last reported value of each status, so a change message is sent only when a
 * value differs, and a new session can be sent a full picture of the current state. Start must run
 * before anything is processed, and Stop joins the thread, drops subscriptions and discards queued
 * client messages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using CalreLor.LuxLogic.Configuration;
using CalreLor.LuxLogic.Experiments;
using CalreLor.LuxLogic.Experiments.Interfaces;
using CalreLor.LuxLogic.Files.Interfaces;
using CalreLor.LuxLogic.ServerAccess.Interfaces;
using CalreLor.LuxService.Messages;
using CalreLor.LuxService.Messages.Client;
using CalreLor.LuxService.Messages.Client.Base;
using CalreLor.LuxService.Messages.Server.Base;
using CalreLor.LuxService.Messages.Server.Helper;
using Device;
using Device.Cameras.Settings;
using Device.Interfaces;
using JetBrains.Annotations;
using NetworkAnalytics.DataTypes;
using NetworkAnalytics.Interfaces;
using ServerAccess.Interfaces;
using Util;

namespace CalreLor.LuxService
{
    public class MessageProcessor : IDisposable
    {
        /// <summary>
        /// Polling period for the power line status, which is read on each tick of an interval in
        /// SubscribeObservables, so a charger change is reported up to about three seconds after it
        /// happens.
        /// </summary>
        private static readonly TimeSpan ChargerConnectedPollInterval = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Written by any caller of EnqueueClientMessage and drained only by the processor thread;
        /// Stop empties it, so messages still queued at that point are discarded rather than
        /// handled after a later Start.
        /// </summary>
        private readonly ConcurrentQueue<ClientMessage> _clientMessageQueue = new ConcurrentQueue<ClientMessage>();

        private readonly IReactiveDevice _device;
        private readonly IHostConfig _hostConfig;
        private readonly SleepManager _sleepManager;
        private readonly IServerWrapperLux _server;
        private readonly IExperimentManager _experimentManager;
        private readonly IInternetConnectionStatusProvider _connectionStatusProvider;
        private readonly CameraStreamManager _cameraStreamManager;
        private readonly CameraSettingsManager _cameraSettingsManager;
        private readonly IApplicationInformation _applicationInformation;
        private readonly ISnapshotManager _snapshotManager;
        private readonly MessageSerializer _messageSerializer;

        /// <summary>
        /// Guards only Start and Stop; the status fields below are written from subscription
        /// callbacks and from the processor thread without taking this lock.
        /// </summary>
        private readonly object _objLock = new object();
        /// <summary>
        /// Holds every subscription made in SubscribeObservables; Clear in UnsubscribeObservables
        /// disposes them but leaves the container usable for the next Start, while Dispose ends it
        /// for good.
        /// </summary>
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();
        /// <summary>
        /// As a BehaviorSubject it hands each new subscriber the most recent message first, or
        /// ServerMessage.Empty if nothing has been pushed yet.
        /// </summary>
        private readonly BehaviorSubject<ServerMessage> _serverMessageSubject = new BehaviorSubject<ServerMessage>(ServerMessage.Empty);
        private        Thread _clientMessageProcessorThread;
        private        DeviceInfo _deviceInfo;
        private        bool _isActive;
        /// <summary>
        /// Number of open sessions, changed with Interlocked when SessionMessage start and end
        /// messages are handled.
        /// </summary>
        private        int _clientCount;
        /// <summary>
        /// Stays InActive until the experiment manager's observable delivers a state; the command
        /// guards and the connected snapshot read it.
        /// </summary>
        private        ExperimentState _experimentState = ExperimentState.InActive;

        /// <summary>
        /// These cache the last reported values: each subscription compares an incoming value with
        /// its field, enqueues a change message only on a difference and then stores it, and
        /// SendConnectedServerMessage reads them to describe the current state to a new session.
        /// </summary>
        private bool   _isDeviceConnected;
        private bool   _isPowerConnected;
        private bool   _isNetworkConnected;
        private double _temperature;
        private double _focus;
        /// <summary>
        /// What a client last asked for, kept apart from _isLiveStreamEnabled, which mirrors what
        /// the stream manager reports; waking from sleep restarts the stream only when this is set.
        /// </summary>
        private bool   _isLiveStreamRequested;
        private bool   _isSleepModeActive;
        private bool   _isDisposed;
        private bool   _isLiveStreamEnabled;
        private bool   _isZoomed;
        private int    _queueLength;

        /// <summary>
        /// Only stores the dependencies, throwing ArgumentNullException for any null one; no
        /// thread, subscription or connection check begins until Start.
        /// </summary>
        public MessageProcessor([NotNull] IReactiveDevice device,
                                [NotNull] IHostConfig hostConfig,
                                [NotNull] SleepManager sleepManager,
                                [NotNull] IServerWrapperLux server,
                                [NotNull] IExperimentManager experimentManager,
                                [NotNull] IInternetConnectionStatusProvider connectionStatusProvider,
                                [NotNull] CameraStreamManager cameraStreamManager,
                                [NotNull] CameraSettingsManager cameraSettingsManager,
                                [NotNull] IApplicationInformation applicationInformation,
                                [NotNull] ISnapshotManager snapshotManager,
                                [NotNull] MessageSerializer messageSerializer)
        {
            _device                  = device ?? throw new ArgumentNullException(nameof(device));
            _hostConfig              = hostConfig ?? throw new ArgumentNullException(nameof(hostConfig));
            _sleepManager            = sleepManager ?? throw new ArgumentNullException(nameof(sleepManager));
            _server                  = server ?? throw new ArgumentNullException(nameof(server));
            _experimentManager       = experimentManager ?? throw new ArgumentNullException(nameof(experimentManager));
            _connectionStatusProvider = connectionStatusProvider ?? throw new ArgumentNullException(nameof(connectionStatusProvider));
            _cameraStreamManager      = cameraStreamManager ?? throw new ArgumentNullException(nameof(cameraStreamManager));
            _cameraSettingsManager    = cameraSettingsManager ?? throw new ArgumentNullException(nameof(cameraSettingsManager));
            _applicationInformation   = applicationInformation ?? throw new ArgumentNullException(nameof(applicationInformation));
            _snapshotManager          = snapshotManager ?? throw new ArgumentNullException(nameof(snapshotManager));
            _messageSerializer        = messageSerializer ?? throw new ArgumentNullException(nameof(messageSerializer));
        }

        public IObservable<ServerMessage> ServerMessageAvailable => _serverMessageSubject.AsObservable();

        /// <summary>
        /// Returns at once; the message is handled later on the processor thread, and only while
        /// the processor is active.
        /// </summary>
        public void EnqueueClientMessage(ClientMessage clientMessage)
        {
            _clientMessageQueue.Enqueue(clientMessage);
        }

        /// <summary>
        /// Pushes synchronously to subscribers on the calling thread, which may be the processor
        /// thread, a timer thread from an interval or a source observable's callback thread.
        /// </summary>
        public void EnqueueServerMessage(ServerMessage serverMessage)
        {
            _serverMessageSubject.OnNext(serverMessage);
        }

        /// <summary>
        /// Messages reach subscribers in array order, so in SendConnectedServerMessage the
        /// connected message arrives before the status messages after it.
        /// </summary>
        public void EnqueueServerMessages(params ServerMessage[] serverMessages)
        {
            serverMessages.ToList().ForEach(sm => _serverMessageSubject.OnNext(sm));
        }

        public void Start()
        {
            lock (_objLock)
            {
                // A second Start while already active does nothing.
                if (!_isActive)
                {
                    Thread processorThread = new Thread(ClientMessageProcessor)
                                             {
                                                 Name = nameof(ClientMessageProcessor)
                                             };

                    // Set before the thread starts, because the processor loop exits as soon as it
                    // sees the flag false.
                    _isActive = true;
                    processorThread.Start();
                    _clientMessageProcessorThread = processorThread;

                    // Network change events from the provider reach this class through the event
                    // subscription made in SubscribeObservables.
                    _connectionStatusProvider.Start(_hostConfig.Url);

                    // Runs before the subscriptions so that the power poll compares against the
                    // real current status instead of the default false, and an unchanged charger
                    // state is not reported as a change.
                    InitializeDefaults();
                    SubscribeObservables();
                }
            }
        }

        public void Stop()
        {
            lock (_objLock)
            {
                if (_isActive)
                {
                    // Clearing the flag first lets the loop end; Join then waits for the message
                    // being handled, or the 10 ms idle delay, to finish before subscriptions are
                    // removed. The cached status fields are not reset, so after a later Start the
                    // change checks compare against the old values.
                    _isActive = false;
                    _clientMessageProcessorThread?.Join();

                    UnsubscribeObservables();
                    _connectionStatusProvider.Stop();

                    _cameraStreamManager.StopStream();

                    // Drains and discards whatever is still queued.
                    while (_clientMessageQueue.TryDequeue(out var _))
                    {
                    }
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeat calls do nothing once _isDisposed is set.
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // A running processor is stopped first, so its thread ends before the subject is disposed.
                    Stop();
                    _subscriptions.Dispose();
                    _serverMessageSubject.Dispose();
                }

                _isDisposed = true;
            }
        }

        private void InitializeDefaults()
        {
            // Online counts as connected; Offline and Unknown both count as not connected.
            _isPowerConnected = System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Online;
        }

        /// <summary>
        /// Each callback runs on whatever thread its source observable uses, so the cached fields
        /// are written from several threads.
        /// </summary>
        private void SubscribeObservables()
        {
            // Invalid device info is dropped, so _deviceInfo keeps the last valid value seen.
            _subscriptions.Add(_device.DeviceInfo.Where(info => info.IsValid)
                                      .Subscribe(info => _deviceInfo = info));
            // Every experiment state is forwarded without a change check and is cached for the
            // command guards and the connected snapshot.
            _subscriptions.Add(_experimentManager.ExperimentState
                                                 .Subscribe(expState =>
                                                            {
                                                                _experimentState = expState;
                                                                EnqueueServerMessage(MessageBuilder.BuildExperimentChangeMessage(expState));
                                                            }));
            // Only Connected and Disconnected pass the filter. Since _isDeviceConnected starts
            // false, a first Connected is reported, but a first Disconnected is not.
            _subscriptions.Add(_device.State
                                      .Where(s => s == Device.Device.DeviceState.Connected || s == Device.Device.DeviceState.Disconnected)
                                      .Subscribe(devState =>
                                                 {
                                                     var isConnected = devState != Device.Device.DeviceState.Disconnected;
                                                     if (isConnected != _isDeviceConnected)
                                                     {
                                                         EnqueueServerMessage(MessageBuilder.BuildDeviceChangeMessage(isConnected, _deviceInfo, _applicationInformation));
                                                         _isDeviceConnected = isConnected;
                                                     }
                                                 }));
            _subscriptions.Add(_device.TemperatureCelsius
                                      .Subscribe(temp =>
                                                 {
                                                     // This is an exact double comparison against a cache
                                                     // that starts at 0.0, so a first reading of exactly
                                                     // 0 is not reported; any other first reading, such
                                                     // as 21.5, is.
                                                     if (temp != _temperature)
                                                     {
                                                         EnqueueServerMessage(MessageBuilder.BuildTemperatureChangeMessage(temp));
                                                         _temperature = temp;
                                                     }
                                                 }));
            _subscriptions.Add(_device.Focus
                                      .Subscribe(focus =>
                                                 {
                                                     if (focus != _focus)
                                                     {
                                                         EnqueueServerMessage(MessageBuilder.BuildFocusChangeMessage(focus));
                                                         _focus = focus;
                                                     }
                                                 }));
            // Every sleep state is forwarded without a change check. The SleepManager subject
            // replays its current value on subscribe, so right after Start a sleep-change message
            // for the current state, initially false, is enqueued.
            _subscriptions.Add(_sleepManager.SleepStateChange
                                            .Subscribe(sleeping =>
                                                       {
                                                           _isSleepModeActive = sleeping;
                                                           if (sleeping)
                                                           {
                                                               // Sleeping stops the stream without clearing
                                                               // _isLiveStreamRequested, so the client's request
                                                               // survives the sleep.
                                                               _cameraStreamManager.StopStream();
                                                           }
                                                           else if (_isLiveStreamRequested)
                                                           {
                                                               _cameraStreamManager.StartStream();
                                                           }

                                                           EnqueueServerMessage(MessageBuilder.BuildSleepChangeMessage(sleeping));
                                                       }));
            // The first power read happens one period after Start, and later reads come from the
            // interval's timer thread.
            _subscriptions.Add(Observable.Interval(ChargerConnectedPollInterval)
                                         .Select(_ => System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Online)
                                         .Subscribe(isPowerConnected =>
                                                    {
                                                        if (isPowerConnected != _isPowerConnected)
                                                        {
                                                            EnqueueServerMessage(MessageBuilder.BuildChargerChangeMessage(isPowerConnected));
                                                            _isPowerConnected = isPowerConnected;
                                                        }
                                                    }));
            // FromEventPattern attaches the handler when subscribed and detaches it when the
            // subscription is disposed by Clear or Dispose.
            _subscriptions.Add(Observable.FromEventPattern<InternetConnectionStatus>(h => _connectionStatusProvider.OnInternetConnectionStatus += h,
                                                                                     h => _connectionStatusProvider.OnInternetConnectionStatus -= h)
                                         .Subscribe(e =>
                                                    {
                                                        // Only Connected counts as online; every other
                                                        // status value counts as offline.
                                                        var isConnected = e.EventArgs == InternetConnectionStatus.Connected;
                                                        if (isConnected != _isNetworkConnected)
                                                        {
                                                            EnqueueServerMessage(MessageBuilder.BuildNetworkChangeMessage(isConnected));
                                                            _isNetworkConnected = isConnected;
                                                        }
                                                    }));
            _subscriptions.Add(_cameraSettingsManager.OnColorChannelChanged
                                                     .Subscribe(settings =>
                                                                {
                                                                    // Color channel changes are reported only for
                                                                    // fluorescence-capable devices or when ForceFluo is
                                                                    // set.
                                                                    if (_deviceInfo.HasFluo || _applicationInformation.HasFlag(StandardFeatureFlags.ForceFluo))
                                                                    {
                                                                        EnqueueServerMessage(MessageBuilder.BuildColorChannelChangeMessage(settings.ColorChannel));
                                                                    }
                                                                }));
            _subscriptions.Add(_cameraSettingsManager.OnCameraSettingsChanged
                                                     .Subscribe(settings =>
                                                                {
                                                                    if (_deviceInfo.HasFluo || _applicationInformation.HasFlag(StandardFeatureFlags.ForceFluo))
                                                                    {
                                                                        // The device's current exposure range minimum and
                                                                        // maximum go with the settings, so clients receive
                                                                        // the allowed limits along with the values.
                                                                        EnqueueServerMessage(MessageBuilder.BuildCameraSettingsChangeMessage(settings, _device.ExposureRange.Minimum, _device.ExposureRange.Maximum));
                                                                    }
                                                                }));
            _subscriptions.Add(_cameraStreamManager.StreamActive
                                                   .Subscribe(enabled =>
                                                              {
                                                                  if (enabled != _isLiveStreamEnabled)
                                                                  {
                                                                      EnqueueServerMessage(MessageBuilder.BuildLiveStreamChangeMessage(enabled));
                                                                      _isLiveStreamEnabled = enabled;
                                                                  }
                                                              }));
            // Each saved snapshot produces one message, with no deduplication.
            _subscriptions.Add(_snapshotManager.SnapshotSaved
                                               .Subscribe(ssData => EnqueueServerMessage(MessageBuilder.BuildSnapshotTakenMessage())));
            _subscriptions.Add(_snapshotManager.QueueLength
                                               .Subscribe(queueLength =>
                                                          {
                                                              if (queueLength != _queueLength)
                                                              {
                                                                  EnqueueServerMessage(MessageBuilder.BuildUploadChangeMessage(queueLength));
                                                                  _queueLength = queueLength;
                                                              }
                                                          }));
            // DistinctUntilChanged does the change check here instead of the field, so the first
            // value after each subscription is always reported, even if it equals _isZoomed; the
            // field only feeds the connected snapshot.
            _subscriptions.Add(_device.CurrentCameraSetting
                                      .Select(s => s.IsZoomed)
                                      .DistinctUntilChanged()
                                      .Subscribe(isZoomed =>
                                                 {
                                                     EnqueueServerMessage(MessageBuilder.BuildZoomChangeMessage(isZoomed));
                                                     _isZoomed = isZoomed;
                                                 }));
        }

        private void UnsubscribeObservables()
        {
            // Disposes every subscription but keeps the container, so SubscribeObservables can add
            // to it again on the next Start.
            _subscriptions.Clear();
        }

        /// <summary>
        /// Describes the full current state to the session that just started, pushing it through
        /// the shared subject like any other server message.
        /// </summary>
        private void SendConnectedServerMessage(Guid sessionId)
        {
            var assemblyVersion = System.Reflection.Assembly.GetEntryAssembly().GetName();

            EnqueueServerMessages(MessageBuilder.BuildConnectedMessage(assemblyVersion, sessionId, _hostConfig.Environment, _applicationInformation),
                                  MessageBuilder.BuildChargerChangeMessage(_isPowerConnected),
                                  MessageBuilder.BuildNetworkChangeMessage(_isNetworkConnected),
                                  MessageBuilder.BuildLiveStreamChangeMessage(_isLiveStreamEnabled),
                                  MessageBuilder.BuildDeviceChangeMessage(_isDeviceConnected, _deviceInfo, _applicationInformation),
                                  MessageBuilder.BuildExperimentChangeMessage(new ExperimentState
                                                                              {
                                                                                  IsActive     = _experimentState.IsActive,
                                                                                  ExperimentId = _experimentState.ExperimentId,
                                                                                  IsOnline     = _experimentState.IsOnline,
                                                                                  StartedAt    = _experimentState.StartedAt
                                                                              }),
                                  MessageBuilder.BuildSleepChangeMessage(_isSleepModeActive),
                                  MessageBuilder.BuildUploadChangeMessage(_queueLength));

            // Temperature, focus and zoom are sent only while the device is connected.
            if (_isDeviceConnected)
            {
                EnqueueServerMessages(MessageBuilder.BuildTemperatureChangeMessage(_temperature),
                                      MessageBuilder.BuildFocusChangeMessage(_focus),
                                      MessageBuilder.BuildZoomChangeMessage(_isZoomed));

                // The color and camera settings also need a fluorescence device or ForceFluo, plus
                // non-null ActiveSettings.
                if (_deviceInfo.HasFluo || _applicationInformation.HasFlag(StandardFeatureFlags.ForceFluo))
                {
                    var color = _cameraSettingsManager.ActiveSettings;
                    if (color != null)
                    {
                        EnqueueServerMessages(MessageBuilder.BuildColorChannelChangeMessage(color.ColorChannel),
                                              MessageBuilder.BuildCameraSettingsChangeMessage(color, _device.ExposureRange.Minimum, _device.ExposureRange.Maximum));
                    }
                }
            }
        }

        /// <summary>
        /// Polls the queue until Stop clears _isActive. Each recognized message, including ones
        /// that do nothing, ends with a Wake call that pushes back the sleep deadline, and any
        /// exception becomes an error server message while the loop carries on.
        /// </summary>
        private void ClientMessageProcessor()
        {
            while (_isActive)
            {
                if (_clientMessageQueue.TryDequeue(out var clientMessage))
                {
                    try
                    {
                        switch (clientMessage)
                        {
                            case SessionMessage sm:
                                // Example: two sessions start and the count goes to 2; one ends
                                // and it goes to 1, so the stream keeps running; the other ends
                                // and it goes to 0, so the request is cleared and the stream
                                // stops. An extra end at 0 goes to -1 and is reset to 0.
                                if (sm.Started)
                                {
                                    Interlocked.Increment(ref _clientCount);
                                    SendConnectedServerMessage(sm.Id);
                                }
                                else
                                {
                                    if (Interlocked.Decrement(ref _clientCount) <= 0)
                                    {
                                        _clientCount            = 0;
                                        _isLiveStreamRequested = false;
                                        _cameraStreamManager.StopStream();
                                    }
                                }

                                break;

                            // Does nothing itself, but the break still reaches the Wake call
                            // below, so it keeps the device awake.
                            case ActivateMessage activateMessage:

                                break;

                            case CameraSettingsMessage csm:
                                // Ignored while an experiment runs, or on a device without
                                // fluorescence unless ForceFluo is set.
                                if (!_experimentState.IsActive && (_deviceInfo.HasFluo || _applicationInformation.HasFlag(StandardFeatureFlags.ForceFluo)))
                                {
                                    // Applies the client's exposure and gain to the active
                                    // settings through With; when there are no active settings the
                                    // message has no effect.
                                    var settings = _cameraSettingsManager.ActiveSettings?.With(exposure: csm.Exposure, gain: csm.Gain);
                                    if (settings != null)
                                    {
                                        _cameraSettingsManager.ChangeSettings(settings);
                                    }
                                }

                                break;

                            case ColorChannelMessage ccm:
                                if (!_experimentState.IsActive && (_deviceInfo.HasFluo || _applicationInformation.HasFlag(StandardFeatureFlags.ForceFluo)))
                                {
                                    // The parse ignores case, so "red" and "RED" both select
                                    // ColorChannel.Red; names that do not parse are silently
                                    // ignored.
                                    if (Enum.TryParse(ccm.ColorChannel, true, out ColorChannel colorChannel))
                                    {
                                        _cameraSettingsManager.ChangeColorChannel(colorChannel);
                                    }
                                }

                                break;

                            case ExperimentMessage expMessage:
                                switch (expMessage.Action)
                                {
                                    case "START":

                                        IEnumerable<CameraSettings> enabledSettings;
                                        // Channel selection uses only HasFluo, not ForceFluo;
                                        // otherwise the experiment starts with an empty list of
                                        // settings. For example, Brightfield and Red requested on
                                        // a fluorescence device enables the None and Red channel
                                        // settings.
                                        if (_deviceInfo.HasFluo)
                                        {
                                            enabledSettings = _cameraSettingsManager.AvailableCameraSettings
                                                                                    .Where(cs => (cs.ColorChannel == ColorChannel.None && expMessage.Channels.Brightfield) ||
                                                                                                 (cs.ColorChannel == ColorChannel.Red && expMessage.Channels.Red) ||
                                                                                                 (cs.ColorChannel == ColorChannel.Green && expMessage.Channels.Green));
                                        }
                                        else
                                        {
                                            enabledSettings = new List<CameraSettings>();
                                        }

                                        // A non-empty GUID starts an online experiment whose id,
                                        // name and snapshot interval come from the server's
                                        // project details, with only the auto-stop time taken from
                                        // the message.
                                        if (Guid.TryParse(expMessage.ExperimentId, out var expId) && expId != Guid.Empty)
                                        {
                                            var project = _server.GetProjectDetails(expMessage.ExperimentId);
                                            _experimentManager.StartOnline(new ExperimentSettings(project.ExperimentId,
                                                                                                  project.Name,
                                                                                                  TimeSpan.FromSeconds(project.SnapshotIntervalInSeconds),
                                                                                                  TimeSpan.FromMinutes(expMessage.AutoStopTime),
                                                                                                  Guid.Empty,
                                                                                                  enabledSettings));
                                        }
                                        else
                                        {
                                            // Any other id starts an offline experiment. For
                                            // example, SnapshotInterval 30 with AutoStopTime 60
                                            // gives a 30 second interval and a one-hour auto stop.
                                            _experimentManager.StartOffline(new ExperimentSettings(Guid.Empty,
                                                                                                   expMessage.Name,
                                                                                                   TimeSpan.FromSeconds(expMessage.SnapshotInterval),
                                                                                                   TimeSpan.FromMinutes(expMessage.AutoStopTime),
                                                                                                   Guid.Empty,
                                                                                                   enabledSettings));
                                        }

                                        break;
                                    // Action strings are matched exactly and case-sensitively, and
                                    // other actions fall through without effect but still wake the
                                    // device.
                                    case "STOP":
                                        // The server is told only for online experiments. If that
                                        // call throws, the catch reports the error and
                                        // _experimentManager.Stop is not reached.
                                        if (_experimentState.IsOnline)
                                        {
                                            _server.StopProject(_experimentState.ExperimentId, _deviceInfo.SerialNumber);
                                        }

                                        _experimentManager.Stop();

                                        break;
                                }

                                break;

                            case FocusMessage focusMessage:
                                _device.SetFocus(focusMessage.Value);
                                break;

                            case LiveStreamMessage lsMessage:
                                if (lsMessage.Enable)
                                {
                                    _cameraStreamManager.StartStream();
                                }
                                else
                                {
                                    _cameraStreamManager.StopStream();
                                }

                                // The request is recorded even when starting the stream does
                                // nothing immediately, so the sleep handler knows whether to
                                // restart it on wake.
                                _isLiveStreamRequested = lsMessage.Enable;
                                break;

                            case ZoomMessage zMessage:
                                // Only exact "IN" and "OUT" act; any other value is ignored but
                                // still counts as activity.
                                if (zMessage.Action == "IN")
                                {
                                    _device.ZoomIn();
                                }
                                else if (zMessage.Action == "OUT")
                                {
                                    _device.ZoomOut();
                                }

                                break;

                            default:
                                // Unrecognized message types skip the Wake call, so they do not
                                // delay sleep.
                                continue;
                        }

                        _sleepManager.Wake();
                    }
                    catch (Exception e)
                    {
                        // The message type name comes from the serializer; Wake is not called for
                        // a failed message.
                        EnqueueServerMessage(MessageBuilder.BuildErrorMessage($"Error processing Client Message {_messageSerializer.GetClientMessageName(clientMessage)}", e.Message));
                    }
                }
                else
                {
                    // When the queue is empty the thread waits 10 ms, so a new message can wait up
                    // to about that long before it is handled.
                    Task.Delay(10).Wait();
                }
            }
        }
    }
}
