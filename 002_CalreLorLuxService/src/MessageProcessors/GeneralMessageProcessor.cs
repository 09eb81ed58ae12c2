/*
 * Reports host-level state to clients and handles session start and end. Power-line status is
 * polled on a timer and internet connectivity comes from a provider event; each is cached and sent
 * only when it changes. Initialize must run first, since it reads the starting power state and
 * starts the provider against the configured host URL. A started session registers the client,
 * sends a connected message and replays the cached charger and network state. Unsubscribe and
 * Dispose stop the provider and drop the subscriptions.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Forms;
using CalreLor.LuxService.Messages.Client;
using CalreLor.LuxService.Messages.Client.Base;
using CalreLor.LuxService.Messages.Server.Base;
using CalreLor.LuxService.Messages.Server.Helper;
using CalreLor.LuxService.Services;
using NetworkAnalytics.DataTypes;
using NetworkAnalytics.Interfaces;
using ServerAccess.Interfaces;
using Util;

namespace CalreLor.LuxService.MessageProcessors
{
    public class GeneralMessageProcessor : IMessageProcessor
    {
        /// <summary>
        /// Power status is polled on this interval, so a charger change can take up to three
        /// seconds to be reported.
        /// </summary>
        private static readonly TimeSpan ChargerConnectedPollInterval = TimeSpan.FromSeconds(3);
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();
        private readonly IInternetConnectionStatusProvider _connectionStatusProvider;
        private readonly IApplicationInformation _applicationInformation;
        private readonly IHostConfig _hostConfig;

        /// <summary>
        /// _isNetworkConnected starts false, so an initial Disconnected event sends nothing.
        /// </summary>
        private bool _isPowerConnected;
        private bool _isNetworkConnected;
        private bool _isDisposed;

        public GeneralMessageProcessor(
            IInternetConnectionStatusProvider connectionStatusProvider,
            IApplicationInformation applicationInformation,
            IHostConfig hostConfig)
        {
            _connectionStatusProvider = connectionStatusProvider ??
                                        throw new ArgumentNullException(nameof(connectionStatusProvider));
            _applicationInformation = applicationInformation ??
                                      throw new ArgumentNullException(nameof(applicationInformation));
            _hostConfig = hostConfig ?? throw new ArgumentNullException(nameof(hostConfig));
        }

        public void Initialize()
        {
            // Seeding from the current status means the first poll sends a message only if power
            // really changed.
            _isPowerConnected = SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Online;
            _connectionStatusProvider.Start(_hostConfig.Url);

            _subscriptions.Add(
                Observable.Interval(ChargerConnectedPollInterval)
                    .Select(_ => SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Online)
                    .Subscribe(isPowerConnected =>
                    {
                        if (isPowerConnected != _isPowerConnected)
                        {
                            ConcurrentQueueService.EnqueueServerMessage(
                                MessageBuilder.BuildChargerChangeMessage(isPowerConnected));
                            _isPowerConnected = isPowerConnected;
                        }
                    }));
            // FromEventPattern attaches the handler on subscribe and detaches it when the
            // subscription is disposed.
            _subscriptions.Add(
                Observable.FromEventPattern<InternetConnectionStatus>(
                                h => _connectionStatusProvider.OnInternetConnectionStatus += h,
                                h => _connectionStatusProvider.OnInternetConnectionStatus -= h)
                    .Subscribe(e =>
                    {
                        // Any status other than Connected counts as disconnected.
                        bool isConnected = e.EventArgs == InternetConnectionStatus.Connected;
                        if (isConnected != _isNetworkConnected)
                        {
                            ConcurrentQueueService.EnqueueServerMessage(
                                MessageBuilder.BuildNetworkChangeMessage(isConnected));
                            _isNetworkConnected = isConnected;
                        }
                    }));
        }

        /// <summary>
        /// Only SessionMessage is handled; other messages are ignored.
        /// </summary>
        public void ProcessMessage(ClientMessage message)
        {
            switch (message)
            {
                case SessionMessage sessionMessage:
                {
                    if (sessionMessage.Started)
                    {
                        // The client is registered first, then the connected message is queued,
                        // then the cached state.
                        ConcurrentQueueService.ClientConnected();
                        SendConnectedMessages(sessionMessage.Id);
                        GreetNewClient();
                    }
                    else
                    {
                        ConcurrentQueueService.ClientDisconnected();
                    }
                    break;
                }
            }
        }

        public void GreetNewClient()
        {
            ConcurrentQueueService.EnqueueServerMessages(
                MessageBuilder.BuildChargerChangeMessage(_isPowerConnected),
                MessageBuilder.BuildNetworkChangeMessage(_isNetworkConnected)
            );
        }

        public void Unsubscribe()
        {
            // Stops the provider before disposing and clearing the subscriptions.
            _connectionStatusProvider.Stop();
            foreach (var subscription in _subscriptions)
            {
                subscription.Dispose();
            }
            _subscriptions.Clear();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Guarded by _isDisposed, so repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    Unsubscribe();
                    _subscriptions.Dispose();
                }

                _isDisposed = true;
            }
        }

        private void SendConnectedMessages(Guid sessionId)
        {
            // The entry assembly name is sent together with the session id, host environment and
            // application information.
            var name = System.Reflection.Assembly.GetEntryAssembly().GetName();

            ConcurrentQueueService.EnqueueServerMessages(MessageBuilder.BuildConnectedMessage(name, sessionId,
                _hostConfig.Environment, _applicationInformation));
        }
    }
}
