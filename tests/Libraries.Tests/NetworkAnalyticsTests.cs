/*
 * Checks how InternetConnectionStatusProvider classifies a list of URLs, and which status it
 * raises once started. It runs against a local HttpListener that answers every request with 404, a
 * host under the reserved invalid domain that can't resolve, and a loopback port where nothing
 * listens.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Logging;
using NetworkAnalytics;
using NetworkAnalytics.DataTypes;
using ServerAccess;
using Xunit;

namespace Libraries.Tests
{
    public class NetworkAnalyticsTests
    {
        /// <summary>
        /// Binding to port 0 lets the system pick a free port; the port is read and then released
        /// so the caller can bind it.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public async Task Provider_diagnoses_answering_unresolvable_and_closed_servers()
        {
            var answering = $"http://127.0.0.1:{FreePort()}/";
            using var server = new HttpListener();
            server.Prefixes.Add(answering);
            server.Start();
            _ = Task.Run(async () =>
            {
                while (server.IsListening)
                {
                    var context = await server.GetContextAsync();
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });
            var unresolvable = "http://no-such-host.invalid/";
            var closed = $"http://127.0.0.1:{FreePort()}/";
            using var provider = new InternetConnectionStatusProvider(new Logger(null, LogLevel.Fatal), ProxyConfiguration.Empty);

            // Any answer counts, even a 404: one answering server makes the list AllGood despite
            // the unresolvable host.
            Assert.Equal(InternetConnectionStatus.AllGood, await provider.GetGeneralInternetConnectionStatus(new[] { unresolvable, answering }));
            Assert.Equal(InternetConnectionStatus.DnsNameIssue, await provider.GetGeneralInternetConnectionStatus(new[] { unresolvable }));
            // A refused connection is reported as FirewallIssue even when the other URL also fails
            // to resolve.
            Assert.Equal(InternetConnectionStatus.FirewallIssue, await provider.GetGeneralInternetConnectionStatus(new[] { closed, unresolvable }));

            var raised = new TaskCompletionSource<InternetConnectionStatus>();
            // TrySetResult keeps only the first status raised and ignores any later one.
            provider.OnInternetConnectionStatus += (_, status) => raised.TrySetResult(status);
            provider.Start(answering);
            Assert.Equal(InternetConnectionStatus.Online, await raised.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            provider.Stop();
        }
    }
}
