using System;
using System.Collections.Generic;
using System.Net;
using ServerAccess.Interfaces;

namespace ServerAccess
{
    public enum ServerEnvironment
    {
        Production,
        LocalhostTest,
        Offline
    }

    /// <summary>
    /// The server of each environment. LocalhostTest's URL comes from the setting CALRELOR_LOCALHOST_URL
    /// (default http://localhost:8080/); Offline has none.
    /// </summary>
    public class HostConfig : IHostConfig
    {
        private const string ProductionUrl = "https://lux.calrelor.invalid/";

        private HostConfig(ServerEnvironment environment, string url)
        {
            Environment = environment;
            Url = url;
        }

        public static HostConfig Default => Get(ServerEnvironment.Production);

        public ServerEnvironment Environment { get; }
        public string Url { get; }
        public bool IsProduction => Environment == ServerEnvironment.Production;
        public IEnumerable<string> ConnectionCheckUrls => new[] { Url };

        public static HostConfig Get(ServerEnvironment environment)
        {
            switch (environment)
            {
                case ServerEnvironment.LocalhostTest:
                    return new HostConfig(environment,
                        System.Environment.GetEnvironmentVariable("CALRELOR_LOCALHOST_URL") ?? "http://localhost:8080/");
                case ServerEnvironment.Offline:
                    return new HostConfig(environment, string.Empty);
                default:
                    return new HostConfig(ServerEnvironment.Production, ProductionUrl);
            }
        }
    }

    /// <summary>
    /// The proxy that the HTTP calls go through: none when no address is set, otherwise an absolute
    /// http(s) address, with credentials when a user name is set.
    /// </summary>
    public class ProxyConfiguration
    {
        private ProxyConfiguration()
        {
        }

        public ProxyConfiguration(IProxySettings settings)
        {
            if (string.IsNullOrWhiteSpace(settings?.ProxyAddress))
            {
                return;
            }

            if (!Uri.TryCreate(settings.ProxyAddress.Trim(), UriKind.Absolute, out var address)
                || (address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps))
            {
                throw new ArgumentException($"Invalid proxy address '{settings.ProxyAddress}'", nameof(settings));
            }

            Proxy = new WebProxy(address)
            {
                Credentials = string.IsNullOrEmpty(settings.ProxyUsername)
                    ? null
                    : new NetworkCredential(settings.ProxyUsername, settings.ProxyPassword)
            };
        }

        public static ProxyConfiguration Empty { get; } = new ProxyConfiguration();

        /// <summary>The proxy, null for a direct connection.</summary>
        public IWebProxy Proxy { get; }
    }
}
