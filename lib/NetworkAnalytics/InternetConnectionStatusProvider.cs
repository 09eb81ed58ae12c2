using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Logging.Interfaces;
using NetworkAnalytics.DataTypes;
using NetworkAnalytics.Interfaces;
using ServerAccess;

namespace NetworkAnalytics.DataTypes
{
    /// <summary>
    /// Each status has the names of the live check and of the general diagnosis. Unknown is never raised.
    /// </summary>
    public enum InternetConnectionStatus
    {
        Unknown = 0,
        Online = 1,
        AllGood = Online,
        Connected = Online,
        NoNetwork = 2,
        NoNetworkDetected = NoNetwork,
        NoInternet = 3,
        DnsNameIssue = NoInternet,
        ServerUnreachable = 4,
        FirewallIssue = ServerUnreachable
    }
}

namespace NetworkAnalytics.Interfaces
{
    public interface IInternetConnectionStatusProvider
    {
        event EventHandler<InternetConnectionStatus> OnInternetConnectionStatus;
        void Start(string url);
        void Stop();
        Task<InternetConnectionStatus> GetGeneralInternetConnectionStatus(IEnumerable<string> urls);
    }
}

namespace NetworkAnalytics
{
    /// <summary>
    /// Checks a server through the configured proxy: Online when it answers at all; otherwise NoNetwork
    /// without a network, NoInternet when its name does not resolve, else ServerUnreachable.
    /// </summary>
    public class InternetConnectionStatusProvider : IInternetConnectionStatusProvider, IDisposable
    {
        private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(10);
        private readonly ILogger _logger;
        private readonly HttpClient _client;
        private readonly object _lock = new object();
        private Timer _timer;

        public InternetConnectionStatusProvider(ILogger logger, ProxyConfiguration proxyConfiguration)
        {
            _logger = logger;
            var proxy = proxyConfiguration?.Proxy;
            _client = new HttpClient(new HttpClientHandler { Proxy = proxy, UseProxy = proxy != null })
            {
                Timeout = TimeSpan.FromSeconds(5)
            };
        }

        public event EventHandler<InternetConnectionStatus> OnInternetConnectionStatus;

        /// <summary>Checks at once and then every 10 seconds, raising the status each time.</summary>
        public void Start(string url)
        {
            lock (_lock)
            {
                _timer?.Dispose();
                var running = 0;
                _timer = new Timer(async _ =>
                {
                    if (Interlocked.Exchange(ref running, 1) == 1)
                    {
                        return;
                    }

                    try
                    {
                        OnInternetConnectionStatus?.Invoke(this, await CheckAsync(url).ConfigureAwait(false));
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn(ex, "Internet connection check failed");
                    }
                    finally
                    {
                        running = 0;
                    }
                }, null, TimeSpan.Zero, CheckInterval);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        /// <summary>The best status among the URLs.</summary>
        public async Task<InternetConnectionStatus> GetGeneralInternetConnectionStatus(IEnumerable<string> urls)
        {
            var statuses = await Task.WhenAll((urls ?? Enumerable.Empty<string>()).Select(CheckAsync)).ConfigureAwait(false);
            foreach (var status in new[] { InternetConnectionStatus.Online, InternetConnectionStatus.ServerUnreachable, InternetConnectionStatus.NoInternet })
            {
                if (statuses.Contains(status))
                {
                    return status;
                }
            }

            return InternetConnectionStatus.NoNetwork;
        }

        private async Task<InternetConnectionStatus> CheckAsync(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return InternetConnectionStatus.NoInternet;
            }

            try
            {
                using (await _client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    return InternetConnectionStatus.Online;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                _logger.Debug($"No answer from {uri}: {ex.Message}");
            }

            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return InternetConnectionStatus.NoNetwork;
            }

            try
            {
                await Dns.GetHostAddressesAsync(uri.DnsSafeHost).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return InternetConnectionStatus.NoInternet;
            }

            return InternetConnectionStatus.ServerUnreachable;
        }

        public void Dispose()
        {
            Stop();
            _client.Dispose();
        }
    }
}
