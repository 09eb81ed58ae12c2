/*
 * Connects device attach events and the shared client message queue to per-device message
 * processors. Start subscribes to DeviceAttached and builds a dependency-injection scope and a
 * DeviceMessageProcessor for each new device. It then starts a worker thread that drains
 * ConcurrentQueueService.ClientMessageQueue and routes each message to the general processor or to
 * the device processor with the matching serial. Failures while handling a message are logged and
 * queued back to clients as error messages. Stop ends the worker, drops the subscription, disposes
 * every device scope and empties the queue. The attach callback, the worker and GetDeviceProcessor
 * share the two device collections under a lock on _deviceProcessors.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalreLor.LuxLogic.Experiments.Interfaces;
using CalreLor.LuxService.Managers;
using CalreLor.LuxService.MessageProcessors;
using CalreLor.LuxService.Messages;
using CalreLor.LuxService.Messages.Client;
using CalreLor.LuxService.Messages.Client.Base;
using CalreLor.LuxService.Messages.Server.Helper;
using Device.Device;
using Device.Device.Manager;
using Device.Interfaces;
using Logging.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace CalreLor.LuxService.Services
{
    public class MessageProcessingService : IDisposable
    {
        /// <summary>
        /// Serializes Start and Stop against each other, including the Stop that Dispose performs.
        /// </summary>
        private readonly object _objLock = new object();

        /// <summary>
        /// Device processors in attach order. Lookups go by DeviceRef or by DeviceRef.Serial.
        /// </summary>
        private readonly ObservableCollection<DeviceMessageProcessor> _deviceProcessors =
            new ObservableCollection<DeviceMessageProcessor>();

        /// <summary>
        /// One scope per attached device. Disposing the scope disposes the disposable services it
        /// created for that device.
        /// </summary>
        private readonly Dictionary<DeviceRef, IServiceScope> _deviceScopes = new Dictionary<DeviceRef, IServiceScope>();
        private readonly Logging.Interfaces.ILogger _logger;
        private readonly MessageSerializer _messageSerializer;
        private readonly GeneralMessageProcessor _generalMessageProcessor;
        private readonly IDeviceManager _deviceManager;
        private readonly IServiceProvider _serviceProvider;

        private Thread _clientMessageProcessorThread;
        private IDisposable _deviceStateChangeSubscription;
        /// <summary>
        /// The worker loop re-reads _isActive on each pass. Clearing it ends the loop after the
        /// message in hand.
        /// </summary>
        private bool _isActive, _isDisposed;

        public MessageProcessingService(
            Logging.Interfaces.ILogger logger,
            IServiceProvider serviceProvider,
            IDeviceManager deviceManager,
            MessageSerializer messageSerializer,
            GeneralMessageProcessor generalMessageProcessor
        )
        {
            // Each dependency is required; a null argument throws ArgumentException.
            _logger = logger ?? throw new ArgumentException("logger was not initialized.");
            _serviceProvider = serviceProvider ?? throw new ArgumentException("serviceProvider was not initialized.");
            _deviceManager = deviceManager ?? throw new ArgumentException("deviceManager was not initialized.");
            _messageSerializer = messageSerializer ??
                                 throw new ArgumentException("messageSerializer was not initialized.");
            _generalMessageProcessor = generalMessageProcessor ??
                                       throw new ArgumentException("generalMessageProcessor was not initialized.");

            _logger.Info("Instantiating MessageProcessingService");
        }

        /// <summary>
        /// Returns the first processor whose serial matches exactly, or null. That happens before
        /// the device attaches and after it is forgotten or the service stops.
        /// </summary>
        public DeviceMessageProcessor GetDeviceProcessor(string serialNumber)
        {
            _logger.Info($"Trying to DeviceMessageProcessor for serial number: {serialNumber}.");
            DeviceMessageProcessor messageProcessor;
            lock (_deviceProcessors)
            {
                messageProcessor = _deviceProcessors.FirstOrDefault(d => d.DeviceRef.Serial == serialNumber);
            }

            _logger.Info(messageProcessor != null ? "FoundDeviceMessageProcessor" : "Could not find");

            return messageProcessor;
        }

        /// <summary>
        /// Start server listening and message queue watch for processing.
        /// </summary>
        public void Start()
        {
            lock (_objLock)
            {
                // A scope is created only the first time a DeviceRef is seen. Repeat notifications
                // for a known device are ignored, and DeviceRef.None is filtered out. A second Start
                // replaces the subscription of the first.
                _deviceStateChangeSubscription?.Dispose();
                _deviceStateChangeSubscription = _deviceManager.DeviceAttached
                    .Where(deviceRef => deviceRef != DeviceRef.None)
                    .Subscribe(deviceRef =>
                    {
                        // Known devices are recognised by DeviceRef equality. A match skips scope
                        // creation, so repeat notifications do nothing.
                        var deviceProcessor = _deviceProcessors.FirstOrDefault(dvm => dvm.DeviceRef == deviceRef);
                        if (deviceProcessor == null)
                        {
                            _logger.Info($"{deviceRef}: Creating scope.");

                            // Services resolved from this scope belong to this device only.
                            var deviceScope = _serviceProvider.CreateScope();
                            var claimer = deviceScope.ServiceProvider.GetService<IDeviceClaim>();
                            // The claim is set on the scope before the device's other services are
                            // resolved from it; keep that order.
                            claimer.SetClaim(deviceRef);
                            var deviceController = deviceScope.ServiceProvider.GetService<IReactiveDevice>();
                            var experimentManager = deviceScope.ServiceProvider.GetService<IExperimentManager>();
                            var sleepManager = deviceScope.ServiceProvider.GetService<SleepManager>();

                            deviceProcessor = deviceScope.ServiceProvider.GetService<DeviceMessageProcessor>();
                            // DeviceRef must be set before the processor is added, because lookups
                            // elsewhere read DeviceRef.Serial.
                            deviceProcessor.DeviceRef = deviceRef;
                            deviceProcessor.Initialize();

                            // The worker thread reads both collections under this lock.
                            lock (_deviceProcessors)
                            {
                                // Dictionary.Add throws on a duplicate DeviceRef. The lookup above
                                // keeps a known device from reaching this line.
                                _deviceScopes.Add(deviceRef, deviceScope);
                                _deviceProcessors.Add(deviceProcessor);
                            }
                        }
                    });

                // Called only after the subscription exists, so any attach notifications it raises
                // are handled above.
                _deviceManager.ForceNotifyDeviceAttached();
                _generalMessageProcessor.Initialize();

                _logger.Info("Starting MessageProcessingService");
                // A second Start keeps the running worker thread. The subscription has still been
                // replaced and the general processor initialised again.
                if (!_isActive)
                {
                    var clientMessageProcessorThread = new Thread(ClientMessageProcessor) {Name = nameof(ClientMessageProcessor)};

                    // The flag is set before the thread starts; otherwise the worker's while
                    // (_isActive) check could end it at once.
                    _isActive = true;
                    clientMessageProcessorThread.Start();
                    _clientMessageProcessorThread = clientMessageProcessorThread;

                    _logger.Info("MessageProcessingService started successfully.");
                }
                else
                {
                    _logger.Warn("Attempting to start an already running service.");
                }
            }
        }

        /// <summary>
        /// Stop service and message queue watch.
        /// </summary>
        public void Stop()
        {
            lock (_objLock)
            {
                _logger.Info("Stopping MessageProcessingService");
                if (_isActive)
                {
                    // Clearing the flag lets the worker finish its current message and leave its
                    // loop. Join then waits for that, at most one 10 ms idle delay when the queue
                    // is empty.
                    _isActive = false;
                    _clientMessageProcessorThread?.Join();
                    // No device gets a new scope after the stop; Start subscribes again.
                    _deviceStateChangeSubscription?.Dispose();
                    // Runs after Join, so the worker no longer touches the processors being
                    // unsubscribed or the scopes being disposed.
                    UnsubscribeObservables();
                    // Messages still queued are dropped, not handled on a later Start.
                    ConcurrentQueueService.EmptyMessageQueue();

                    _logger.Info("MessageProcessingService stopped successfully.");
                }
                else
                {
                    _logger.Warn("Attempting to stop a service that is not running.");
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs its body only once. A call with disposing false only marks the object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            _logger.Info("Disposing context.");

            if (!_isDisposed)
            {
                if (disposing)
                {
                    // A running service is stopped first, so its worker thread has ended.
                    if (_isActive)
                    {
                        // Stop joins the worker before the cleanup below, so no message is in
                        // progress while scopes are released.
                        Stop();
                    }

                    _deviceStateChangeSubscription?.Dispose();
                    UnsubscribeObservables();
                    _deviceScopes.Clear();
                    _logger.Info("Disposing context completed.");
                }

                _isDisposed = true;
            }
        }

        /// <summary>
        /// Worker loop: takes one client message at a time, or waits 10 ms when the queue is empty.
        /// Each message is handled while holding the _deviceProcessors lock, so attach callbacks
        /// and GetDeviceProcessor wait until it finishes. The catch is inside the loop, so one
        /// failing message doesn't stop the worker.
        /// </summary>
        private void ClientMessageProcessor()
        {
            _logger.Info("ClientMessageProcessor is listening for messages.");
            while (_isActive)
            {
                if (ConcurrentQueueService.ClientMessageQueue.TryDequeue(out var clientMessage))
                {
                    try
                    {
                        // Device attaches change the collections on another thread.
                        lock (_deviceProcessors)
                        {
                            switch (clientMessage)
                            {
                                case SessionMessage sessionMessage:
                                    _generalMessageProcessor?.ProcessMessage(clientMessage);
                                    // When a session starts, every current device processor greets
                                    // the new client, in attach order.
                                    if (sessionMessage.Started)
                                    {
                                        foreach (var deviceProcessor in _deviceProcessors)
                                        {
                                            deviceProcessor.GreetNewClient();
                                        }
                                    }

                                    break;
                                case DeviceClientMessage deviceClientMessage:
                                    switch (deviceClientMessage)
                                    {
                                        // Removes the device's scope and processor, disposes the
                                        // processor before its scope, then tells the device
                                        // manager to forget the device. An unknown serial throws
                                        // before ForgetDevice is reached, and the catch below
                                        // reports that.
                                        case ForgetDeviceMessage forgetDeviceMessage:
                                            var toRemove =
                                                _deviceScopes.FirstOrDefault(s =>
                                                    s.Key.Serial == forgetDeviceMessage.SerialNumber);
                                            var toRemoveProcessor =
                                                _deviceProcessors.FirstOrDefault(s =>
                                                    s.DeviceRef.Serial == forgetDeviceMessage.SerialNumber);

                                            _deviceScopes.Remove(toRemove.Key);
                                            _deviceProcessors.Remove(toRemoveProcessor);
                                            toRemoveProcessor.Dispose();
                                            toRemove.Value.Dispose();

                                            _deviceManager.ForgetDevice(toRemove.Key);

                                            break;
                                        default:
                                            // First throws InvalidOperationException when no
                                            // processor has the serial; the catch turns that into
                                            // an error message.
                                            _deviceProcessors
                                                .First(p => p.DeviceRef.Serial == deviceClientMessage.SerialNumber)
                                                .ProcessMessage(clientMessage);
                                            break;
                                    }

                                    break;
                                default:
                                    // Messages that are neither session nor device messages go to
                                    // the general processor.
                                    _generalMessageProcessor?.ProcessMessage(clientMessage);
                                    break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // GetClientMessageName returns null for an unregistered type, so the name
                        // in the log and in the reply may be blank.
                        _logger.Error(ex, $"Error processing Client Message {_messageSerializer.GetClientMessageName(clientMessage)}");
                        ConcurrentQueueService.EnqueueServerMessage(
                            MessageBuilder.BuildErrorMessage(
                                $"Error processing Client Message {_messageSerializer.GetClientMessageName(clientMessage)}",
                                ex.Message));
                    }
                }
                else
                {
                    // The 10 ms poll keeps an empty queue from spinning the thread. It also bounds
                    // how long Stop waits when idle.
                    Task.Delay(10).Wait();
                }
            }
        }


        /// <summary>
        /// Unsubscribes and forgets every device processor, then disposes and forgets every device
        /// scope. After this, lookups find no device until attach notifications build new scopes.
        /// </summary>
        private void UnsubscribeObservables()
        {
            _logger.Info("Unsubscribing observables.");
            foreach (var deviceMessageProcessor in _deviceProcessors)
            {
                deviceMessageProcessor.Unsubscribe();
            }

            _deviceProcessors.Clear();


            foreach (var deviceScope in _deviceScopes)
            {
                deviceScope.Value.Dispose();
            }

            _deviceScopes.Clear();
        }
    }
}
