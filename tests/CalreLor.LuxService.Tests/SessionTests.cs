/*
 * Runs end-to-end tests against a LuxService process that is started with a device list string and
 * driven over a WebSocket client. SessionTests share one process through an xUnit class fixture,
 * so state carries across its tests: once one test forgets P2, the other tests must not rely on
 * it. ForgetWhileStreamingTests and StopTests each start their own process, because forgetting
 * every device or stopping the service would break the shared one. Each test picks replies by
 * message type and serial number and checks their payloads, their order or the error they carry.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(MaxParallelThreads = 16)]

namespace CalreLor.LuxService.Tests
{
    public class SessionTests : IClassFixture<SessionTests.Service>
    {
        public class Service : LuxServiceProcess
        {
            /// <summary>
            /// F1 carries the fluo suffix, and it is the device the greeting test expects to report
            /// hasFluo; P1 and P2 are plain devices.
            /// </summary>
            public Service() : base("F1:fluo,P1,P2") { }
        }

        private readonly Service _service;

        public SessionTests(Service service) => _service = service;

        /// <summary>
        /// Checks that the given types occur in the list in this order, with any other messages
        /// allowed between them. Each search starts at the previous match, not after it. For seen
        /// A,X,B,C and types A,B,C the positions are 0, 2 and 3, and a type listed twice is
        /// satisfied by a single occurrence.
        /// </summary>
        private static void AssertInOrder(IEnumerable<JObject> messages, params string[] types)
        {
            var seen = messages.Select(m => (string)m["type"]).ToList();
            var position = 0;
            foreach (var type in types)
            {
                position = seen.IndexOf(type, position);
                Assert.True(position >= 0, $"{type} missing or out of order in {string.Join(",", seen)}");
            }
        }

        [Fact]
        public async Task Connect_GreetsWithEachDevicesState_AndAnswersWhatItCannotProcessWithError()
        {
            using var client = await _service.Connect();
            // Collects messages up to P1's ZOOM_CHANGE and then for a short while more, so that
            // the greetings of all three devices end up in the list.
            var greeting = client.During(10, m => (string)m["type"] == "ZOOM_CHANGE" && (string)m["payload"]["serialNumber"] == "P1");
            greeting.AddRange(client.During(0.5));

            Assert.Equal("CONNECTED", (string)greeting[0]["type"]);
            Assert.Equal("CalreLor.LuxService", (string)greeting[0]["payload"]["name"]);
            // The first three messages must be exactly these three, before any device-specific
            // state.
            AssertInOrder(greeting.Take(3), "CONNECTED", "CHARGER_CHANGE", "NETWORK_CHANGE");
            // Messages are split by serial number, so only the order within one device's messages
            // is checked, never the order across devices.
            var fluo = greeting.Where(m => (string)m["payload"]["serialNumber"] == "F1").ToList();
            AssertInOrder(fluo, "DEVICE_CHANGE", "LIVE_STREAM_CHANGE", "EXPERIMENT_CHANGE", "SLEEP_CHANGE", "UPLOAD_CHANGE",
                "TEMPERATURE_CHANGE", "FOCUS_CHANGE", "ZOOM_CHANGE", "OVERHEAT_STATUS_CHANGE", "FLUO_POWERLINE_CHANGE",
                "COLOR_CHANNEL_CHANGE", "CAMERA_SETTINGS_CHANGE");
            Assert.True((bool)fluo[0]["payload"]["hasFluo"]);
            Assert.Equal(520, (int)fluo[0]["payload"]["pixelsPerMM"]);
            var plain = greeting.Where(m => (string)m["payload"]["serialNumber"] == "P1").Select(m => (string)m["type"]).ToList();
            Assert.Contains("ZOOM_CHANGE", plain);
            // The plain device gets ZOOM_CHANGE but no COLOR_CHANNEL_CHANGE, which here only the
            // fluo device's greeting includes.
            Assert.DoesNotContain("COLOR_CHANNEL_CHANGE", plain);

            // Every bad input must be answered with an ERROR while the connection stays usable,
            // since the later sends go over the same client.
            await client.SendText("not json");
            Assert.Equal("Received invalid Client Message", (string)client.Next("ERROR")["message"]);
            await client.Socket.SendAsync(new byte[] { 1, 2 }, System.Net.WebSockets.WebSocketMessageType.Binary, true, default);
            var binary = client.Next("ERROR");
            Assert.StartsWith("Received binary Client message", (string)binary["message"]);
            // The details give the binary frame's length, here 2 bytes, and not its content.
            Assert.Equal("byte[2]", (string)binary["details"]);
            // Well-formed JSON for an unknown serial number fails during processing, and the error
            // message names the message type.
            await client.Send("FOCUS", new { serialNumber = "UNKNOWN", value = 0.3 });
            Assert.Equal("Error processing Client Message FOCUS", (string)client.Next("ERROR")["message"]);
        }

        [Fact]
        public async Task Focus_MovesTheDevicesFocus()
        {
            using var client = await _service.Connect();
            await client.Send("FOCUS", new { serialNumber = "P1", value = 0.25 });
            client.Next("FOCUS_CHANGE", "P1", p => (double)p["value"] == 0.25);
            // Longer than the service's receive buffer
            await client.SendText("{\"type\": \"FOCUS\"," + new string(' ', 3000) + "\"payload\": {\"serialNumber\": \"P1\", \"value\": 0.5}}");
            // The padded text must still be parsed as one message, so a focus change to 0.5 proves
            // that the whole text was read before parsing.
            client.Next("FOCUS_CHANGE", "P1", p => (double)p["value"] == 0.5);
        }

        [Fact]
        public async Task PagesOfOtherSites_CanNeitherConnectNorReadImages()
        {
            var other = new System.Net.WebSockets.ClientWebSocket();
            other.Options.SetRequestHeader("Origin", "http://other.example");
            (await _service.Connect()).Dispose();
            // The handshake from the foreign Origin is refused, and the client reports this as a
            // WebSocketException.
            await Assert.ThrowsAsync<System.Net.WebSockets.WebSocketException>(() =>
                other.ConnectAsync(new System.Uri($"ws://127.0.0.1:{_service.Port}/luxservice"), default));
            using var server = new System.Net.WebSockets.ClientWebSocket();
            server.Options.SetRequestHeader("Origin", "https://lux.calrelor.invalid");
            await server.ConnectAsync(new System.Uri($"ws://127.0.0.1:{_service.Port}/luxservice"), default);

            foreach (var origin in new[] { "http://other.example", "https://lux.calrelor.invalid" })
            {
                var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, _service.Url("/lastlive?serialNumber=P1"));
                request.Headers.Add("Origin", origin);
                var response = await _service.Http.SendAsync(request);
                // The image endpoint echoes the allowed Origin in Access-Control-Allow-Origin and
                // sends no such header to the foreign one, so a page from another site can't read
                // the response.
                Assert.Equal(origin == "http://other.example" ? null : origin,
                    response.Headers.TryGetValues("Access-Control-Allow-Origin", out var allowed) ? allowed.Single() : null);
            }
        }

        [Fact]
        public async Task Zoom_InAndOut()
        {
            using var client = await _service.Connect();
            await client.Send("ZOOM", new { serialNumber = "F1", action = "IN" });
            client.Next("ZOOM_CHANGE", "F1", p => (bool)p["isZoomed"]);
            await client.Send("ZOOM", new { serialNumber = "F1", action = "OUT" });
            client.Next("ZOOM_CHANGE", "F1", p => !(bool)p["isZoomed"]);
        }

        [Fact]
        public async Task ForgetDevice_DisposesItsProcessing_AndLaterMessagesForItGiveError()
        {
            using (var client = await _service.Connect())
            {
                // FORGET_DEVICE gets no awaited reply; the ERROR for ACTIVATE shows that P2 is
                // already gone by the time the next message is processed.
                await client.Send("FORGET_DEVICE", new { serialNumber = "P2" });
                await client.Send("ACTIVATE", new { serialNumber = "P2" });
                Assert.Equal("Error processing Client Message ACTIVATE", (string)client.Next("ERROR")["message"]);
            }
            using var next = await _service.Connect();
            // A fresh connection's greeting has no P2 messages, so the forgetting outlives the
            // connection that asked for it and holds for the rest of this shared service.
            Assert.DoesNotContain(next.During(1.5), m => (string)m["payload"]["serialNumber"] == "P2");
        }
    }

    public class ForgetWhileStreamingTests
    {
        [Fact]
        public async Task ForgetDevice_WhileItsFramesAreEncoded_LeavesTheServiceRunning()
        {
            var serials = new[] { "A1", "A2", "A3", "A4", "A5", "A6" };
            using var service = new LuxServiceProcess(string.Join(",", serials));
            using (var client = await service.Connect())
            {
                // Every stream is confirmed enabled before any device is forgotten, so the forgets
                // arrive while frames are being produced.
                foreach (var serial in serials)
                {
                    await client.Send("LIVE_STREAM", new { serialNumber = serial, enable = true });
                    client.Next("LIVE_STREAM_CHANGE", serial, p => (bool)p["isEnabled"]);
                }
                foreach (var serial in serials)
                {
                    await client.Send("FORGET_DEVICE", new { serialNumber = serial });
                }
                // Gives the service time to dispose the forgotten devices' processing; if the
                // process died in that time, the next Connect would fail.
                await Task.Delay(2000);
            }
            using var next = await service.Connect();
            next.Next("CONNECTED");
        }
    }

    public class StopTests
    {
        [Fact]
        public async Task Stop_EndsTheServiceWithExitCodeZero()
        {
            using var service = new LuxServiceProcess("P1");
            using (var client = await service.Connect())
            {
                client.Next("DEVICE_CHANGE", "P1");
            }
            // Stop returns the process exit code, and the log must also show that message
            // processing shut down normally.
            Assert.Equal(0, service.Stop());
            Assert.Contains("MessageProcessingService stopped successfully.", service.Log);
        }
    }
}
