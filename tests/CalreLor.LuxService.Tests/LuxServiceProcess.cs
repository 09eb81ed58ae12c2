using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalreLor.LuxService.Tests
{
    /// <summary>
    /// The service started as its Program starts it, in its own process, on a free loopback port,
    /// with the stand-ins' settings pointing into a temporary folder.
    /// </summary>
    public class LuxServiceProcess : IDisposable
    {
        private readonly Process _process;

        public LuxServiceProcess(string devices, IDictionary<string, string> settings = null, params string[] args)
        {
            Folder = Directory.CreateTempSubdirectory("luxservice").FullName;
            Port = FreePort();
            SetPower(true);
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = Folder };
            start.ArgumentList.Add(typeof(Program).Assembly.Location);
            start.ArgumentList.Add($"-arg:port={Port}");
            foreach (var arg in args)
            {
                start.ArgumentList.Add($"-arg:{arg}");
            }
            start.Environment["CALRELOR_DEVICES"] = devices;
            start.Environment["CALRELOR_POWER_SUPPLY"] = Path.Combine(Folder, "power");
            start.Environment["HOME"] = Folder;
            Settings = settings ?? new Dictionary<string, string>();
            foreach (var setting in Settings)
            {
                start.Environment[setting.Key] = setting.Value;
            }
            _process = Process.Start(start);
            _process.OutputDataReceived += (_, e) => Output.Append(e.Data + "\n");
            _process.BeginOutputReadLine();
        }

        public IDictionary<string, string> Settings { get; }
        public string Folder { get; }
        public int Port { get; }
        public StringBuilder Output { get; } = new StringBuilder();
        public HttpClient Http { get; } = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        public string Url(string path) => $"http://127.0.0.1:{Port}/luxservice{path}";

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void SetPower(bool online)
        {
            var mains = Directory.CreateDirectory(Path.Combine(Folder, "power", "AC")).FullName;
            File.WriteAllText(Path.Combine(mains, "type"), "Mains\n");
            File.WriteAllText(Path.Combine(mains, "online"), online ? "1\n" : "0\n");
        }

        public async Task<WsClient> Connect()
        {
            for (var attempt = 0; ; attempt++)
            {
                var socket = new ClientWebSocket();
                try
                {
                    await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{Port}/luxservice"), CancellationToken.None);
                    return new WsClient(socket);
                }
                catch (WebSocketException) when (attempt < 100 && !_process.HasExited)
                {
                    await Task.Delay(200);
                }
            }
        }

        /// <summary>SIGTERM, as a service manager stops it; returns the exit code.</summary>
        public int Stop()
        {
            Process.Start("kill", $"-TERM {_process.Id}").WaitForExit();
            Assert.True(_process.WaitForExit(20000), "the service did not stop");
            return _process.ExitCode;
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit();
            }
            Http.Dispose();
            foreach (var folder in Settings.Values.Append(Folder).Where(Directory.Exists))
            {
                Directory.Delete(folder, true);
            }
        }
    }

    public sealed class WsClient : IDisposable
    {
        private readonly BlockingCollection<JObject> _received = new BlockingCollection<JObject>();

        public WsClient(ClientWebSocket socket)
        {
            Socket = socket;
            Task.Run(Receive);
        }

        public ClientWebSocket Socket { get; }

        public Task Send(string type, object payload) => SendText(new JObject { ["type"] = type, ["payload"] = JObject.FromObject(payload) }.ToString());

        public Task SendText(string text) =>
            Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

        /// <summary>The next message of that type (and device), skipping others; fails after the timeout.</summary>
        public JObject Next(string type, string serial = null, Func<JObject, bool> where = null, double seconds = 10)
        {
            var message = During(seconds, m => (string)m["type"] == type && (serial == null || (string)m["payload"]["serialNumber"] == serial)
                && (where == null || where((JObject)m["payload"])));
            return (JObject)message.LastOrDefault()?["payload"] ?? throw new TimeoutException($"no {type} within {seconds} s");
        }

        /// <summary>The messages of the given time, up to the first that matches the condition, if one is given.</summary>
        public List<JObject> During(double seconds, Func<JObject, bool> until = null)
        {
            var all = new List<JObject>();
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (_received.TryTake(out var message, deadline - DateTime.UtcNow > TimeSpan.Zero ? deadline - DateTime.UtcNow : TimeSpan.Zero))
            {
                all.Add(message);
                if (until?.Invoke(message) == true)
                {
                    return all;
                }
            }
            return until == null ? all : new List<JObject>();
        }

        public void Dispose()
        {
            try
            {
                Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).Wait(2000);
            }
            catch (Exception)
            {
            }
            Socket.Dispose();
        }

        private async Task Receive()
        {
            var buffer = new byte[1 << 16];
            var text = new StringBuilder();
            try
            {
                while (Socket.State == WebSocketState.Open)
                {
                    var result = await Socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }
                    text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    if (result.EndOfMessage)
                    {
                        _received.Add(JObject.Parse(text.ToString()));
                        text.Clear();
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
