/*
 * Tests the command-line argument reader, the free TCP port search and the proxy configuration.
 * Arguments are key=value strings, and feature flags come from the defaults passed in plus any
 * flag= entries.
 */
using System;
using System.Net;
using System.Net.Sockets;
using CalreLor.LuxLogic.Configuration;
using Logging;
using ServerAccess;
using ServerAccess.Interfaces;
using Util;
using Xunit;

namespace Libraries.Tests
{
    public class UtilAndServerAccessTests
    {
        [Fact]
        public void Arguments_are_read_with_defaults_and_flags()
        {
            // Mixes an upper-case PORT key with lower-case keys and ends with junk, an entry
            // without =, which must not disturb the others.
            var info = new ApplicationInformation(
                new[] { "PORT=3334", "environment=LocalhostTest", "loglevel=warn", "interval=45", "autostop=90", "flag=forcefluo", "junk" },
                new[] { StandardFeatureFlags.FullFrameZoomedIn });

            Assert.Equal((ushort)3334, info.GetWebSocketPort());
            Assert.Equal("LocalhostTest", info.GetApplicationEnvironment());
            Assert.Equal(LogLevel.Warn, info.GetLogLevel());
            Assert.Equal(45, info.GetInterval());
            Assert.Equal(90, info.GetAutoStop());
            Assert.True(info.HasFlag(StandardFeatureFlags.ForceFluo));
            // Default flags come first, then the flags from the arguments under their name as
            // written, and HasFlag still finds forcefluo as ForceFluo.
            Assert.Equal(new[] { "FullFrameZoomedIn", "forcefluo" }, Array.ConvertAll(System.Linq.Enumerable.ToArray(info.FeatureFlags), f => f.Name));

            // With no arguments every getter falls back: port 0, no environment, Info logging, and
            // zero interval and auto-stop.
            var none = new ApplicationInformation(new string[0], new FeatureFlag[0]);
            Assert.Equal((ushort)0, none.GetWebSocketPort());
            Assert.Null(none.GetApplicationEnvironment());
            Assert.Equal(LogLevel.Info, none.GetLogLevel());
            Assert.Equal(0, none.GetInterval());
            Assert.Equal(0, none.GetAutoStop());
            Assert.False(none.HasFlag(StandardFeatureFlags.ForceFluo));
        }

        [Fact]
        public void Free_port_search_skips_a_taken_port()
        {
            // The listener holds a port chosen by the system for the whole test, so a search that
            // starts there must move on to a higher port.
            var taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            try
            {
                var port = (ushort)((IPEndPoint)taken.LocalEndpoint).Port;
                var found = Network.FindFreeTcpPort(port);
                Assert.True(found > port);
                // A port found free is returned unchanged when searched from again.
                Assert.Equal(found, Network.FindFreeTcpPort(found));
            }
            finally
            {
                taken.Stop();
            }
        }

        private class Proxy : IApplicationSettings
        {
            public string ProxyAddress { get; set; }
            public string ProxyUsername { get; set; }
            public string ProxyPassword { get; set; }
        }

        [Fact]
        public void Proxy_configuration_checks_the_address()
        {
            // An empty address means no proxy at all rather than an error.
            Assert.Null(new ProxyConfiguration(new Proxy { ProxyAddress = "" }).Proxy);
            var proxy = new ProxyConfiguration(new Proxy { ProxyAddress = "http://proxy.local:3128", ProxyUsername = "u", ProxyPassword = "p" }).Proxy;
            Assert.Equal(new Uri("http://proxy.local:3128/"), proxy.GetProxy(new Uri("http://example.test/")));
            Assert.Equal("u", proxy.Credentials.GetCredential(new Uri("http://proxy.local:3128"), "Basic").UserName);
            // Only the http form is shown being accepted; a bare proxy:port and an ftp URL throw.
            Assert.Throws<ArgumentException>(() => new ProxyConfiguration(new Proxy { ProxyAddress = "proxy:port" }));
            Assert.Throws<ArgumentException>(() => new ProxyConfiguration(new Proxy { ProxyAddress = "ftp://proxy.local" }));
        }
    }
}
