/*
 * Each test starts its own service process with a device list such as "F1:fluo,P1", where a serial
 * with ":fluo" is the one the tests treat as fluorescent, and drives it through one WebSocket
 * client plus plain HTTP for images. Next and During read the client's messages in arrival order
 * and consume them: whatever is skipped while waiting is gone for later calls, so the order of
 * Send and Next calls is part of each assertion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace CalreLor.LuxService.Tests
{
    public class LiveStreamTests
    {
        [Fact]
        public async Task LiveStream_StreamsJpegFramesWhileEnabled_AndStopsWhenTheLastClientLeaves()
        {
            using var service = new LuxServiceProcess("L1");
            using (var client = await service.Connect())
            {
                // Before any frame the answer still ends.
                Assert.Equal(HttpStatusCode.OK, (await service.Http.GetAsync(service.Url("/lastlive?serialNumber=L1"))).StatusCode);
                await client.Send("LIVE_STREAM", new { serialNumber = "L1", enable = true });
                // The condition skips any LIVE_STREAM_CHANGE for L1 that still reports the stream
                // off, such as the one a client receives on connect.
                client.Next("LIVE_STREAM_CHANGE", "L1", p => (bool)p["isEnabled"]);

                // ResponseHeadersRead returns once the headers arrive; without it HttpClient would
                // try to buffer the never-ending multipart body and fail at the 10 s timeout.
                using (var live = await service.Http.GetAsync(service.Url("/live?serialNumber=L1"), HttpCompletionOption.ResponseHeadersRead))
                {
                    Assert.Equal("multipart/x-mixed-replace; boundary=framebound", live.Content.Headers.ContentType.ToString());
                    var stream = await live.Content.ReadAsStreamAsync();
                    var head = new byte[64];
                    var read = 0;
                    // ReadAsync may return fewer bytes than asked, so reading repeats until all 64
                    // bytes of the first part's header are in.
                    while (read < head.Length)
                    {
                        read += await stream.ReadAsync(head, read, head.Length - read);
                    }
                    Assert.StartsWith("--framebound\r\nContent-Type: image/jpeg\r\n", Encoding.ASCII.GetString(head));
                }

                var last = await service.Http.GetAsync(service.Url("/lastlive?serialNumber=L1"));
                Assert.Equal("image/jpeg", last.Content.Headers.ContentType.ToString());
                var jpeg = await last.Content.ReadAsByteArrayAsync();
                // Every JPEG starts with the start-of-image marker FF D8, so the first two bytes
                // show the body is an image.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));
                Assert.Equal(HttpStatusCode.BadRequest, (await service.Http.GetAsync(service.Url("/lastlive?serialNumber=X"))).StatusCode);
                Assert.Equal(HttpStatusCode.BadRequest, (await service.Http.GetAsync(service.Url("/live?serialNumber=X"))).StatusCode);

                await client.Send("LIVE_STREAM", new { serialNumber = "L1", enable = false });
                client.Next("LIVE_STREAM_CHANGE", "L1", p => !(bool)p["isEnabled"]);
                await client.Send("LIVE_STREAM", new { serialNumber = "L1", enable = true });
                client.Next("LIVE_STREAM_CHANGE", "L1", p => (bool)p["isEnabled"]);
            }
            // The new client comes after the service has seen the last one leave.
            for (var waited = 0; !service.Log.Contains("Closing WebSocket connection"); waited++)
            {
                // Polls the captured output every 50 ms and fails after 600 tries, about 30 s,
                // printing the log.
                Assert.True(waited < 600, "the session did not close:\n" + service.Log);
                await Task.Delay(50);
            }
            using var next = await service.Connect();
            // The new client's first LIVE_STREAM_CHANGE for L1 must report the stream off, though
            // the last request enabled it: the stream ended with the last client.
            Assert.False((bool)next.Next("LIVE_STREAM_CHANGE", "L1")["isEnabled"]);
        }
    }

    public class FluorescenceTests
    {
        [Fact]
        public async Task ColorChannelAndCameraSettings_ReachAFluorescenceDevice_AndAreIgnoredByOneWithout()
        {
            using var service = new LuxServiceProcess("F1:fluo,P1");
            using var client = await service.Connect();
            // Consumes the CAMERA_SETTINGS_CHANGE F1 sends after connecting, so the next one read
            // is the one caused by the channel switch.
            client.Next("CAMERA_SETTINGS_CHANGE", "F1");

            await client.Send("COLOR_CHANNEL", new { serialNumber = "F1", colorChannel = "GREEN" });
            client.Next("COLOR_CHANNEL_CHANGE", "F1", p => (string)p["colorChannel"] == "GREEN");
            Assert.Equal(16, (int)client.Next("CAMERA_SETTINGS_CHANGE", "F1")["gainMaximum"]);

            // Next returns the first matching change after both sends, so the assertions require
            // that the exposure 5000 request produces no CAMERA_SETTINGS_CHANGE ahead of the one
            // carrying exposure 2.5 and gain 4.
            await client.Send("CAMERA_SETTINGS", new { serialNumber = "F1", exposure = 5000.0, gain = 2, gamma = 1.5, brightness = 10, focusOffset = 0.0 });
            await client.Send("CAMERA_SETTINGS", new { serialNumber = "F1", exposure = 2.5, gain = 4, gamma = 1.5, brightness = 10, focusOffset = 0.0 });
            var settings = client.Next("CAMERA_SETTINGS_CHANGE", "F1");
            Assert.Equal(2.5, (double)settings["exposure"]);
            Assert.Equal(4, (int)settings["gain"]);

            // After RED and BRIGHTFIELD, returning to GREEN must bring back exposure 2.5; settings
            // messages sent in between are skipped by the COLOR_CHANNEL_CHANGE waits.
            await client.Send("COLOR_CHANNEL", new { serialNumber = "F1", colorChannel = "RED" });
            client.Next("COLOR_CHANNEL_CHANGE", "F1", p => (string)p["colorChannel"] == "RED");
            await client.Send("COLOR_CHANNEL", new { serialNumber = "F1", colorChannel = "BRIGHTFIELD" });
            client.Next("COLOR_CHANNEL_CHANGE", "F1", p => (string)p["colorChannel"] == "BRIGHTFIELD");
            await client.Send("COLOR_CHANNEL", new { serialNumber = "F1", colorChannel = "GREEN" });
            client.Next("COLOR_CHANNEL_CHANGE", "F1", p => (string)p["colorChannel"] == "GREEN");
            Assert.Equal(2.5, (double)client.Next("CAMERA_SETTINGS_CHANGE", "F1")["exposure"]);

            await client.Send("COLOR_CHANNEL", new { serialNumber = "P1", colorChannel = "GREEN" });
            await client.Send("CAMERA_SETTINGS", new { serialNumber = "P1", exposure = 2.5, gain = 4, gamma = 1.5, brightness = 10, focusOffset = 0.0 });
            // The "C" prefix covers both COLOR_CHANNEL_CHANGE and CAMERA_SETTINGS_CHANGE: for 1.5
            // s P1 must answer neither request.
            Assert.DoesNotContain(client.During(1.5), m => (string)m["payload"]["serialNumber"] == "P1" && ((string)m["type"]).StartsWith("C"));
        }
    }

    public class OverheatTests
    {
        [Fact]
        public async Task ResetOverheatStatus_ClearsTheOverheatOfTheFluorescenceLed()
        {
            // With this setting at 1, the overheat the test waits for must arrive within Next's
            // default 10 s.
            using var service = new LuxServiceProcess("O1:fluo", new Dictionary<string, string> { ["CALRELOR_LED_OVERHEAT_SECONDS"] = "1" });
            using var client = await service.Connect();
            Assert.True((bool)client.Next("FLUO_POWERLINE_CHANGE", "O1")["isPluggedIn"]);
            await client.Send("COLOR_CHANNEL", new { serialNumber = "O1", colorChannel = "GREEN" });
            // Switching O1 to GREEN leads to hasOverheated true; RESET_OVERHEAT_STATUS must then
            // bring a change back to false.
            client.Next("OVERHEAT_STATUS_CHANGE", "O1", p => (bool)p["hasOverheated"]);
            await client.Send("RESET_OVERHEAT_STATUS", new { serialNumber = "O1" });
            client.Next("OVERHEAT_STATUS_CHANGE", "O1", p => !(bool)p["hasOverheated"]);
        }
    }

    public class SleepTests
    {
        [Fact]
        public async Task Sleep_AMinuteAfterTheLastMessage_StopsTheStream_AndTheNextMessageWakesIt()
        {
            using var service = new LuxServiceProcess("S1");
            using var client = await service.Connect();
            await client.Send("LIVE_STREAM", new { serialNumber = "S1", enable = true });
            client.Next("LIVE_STREAM_CHANGE", "S1", p => (bool)p["isEnabled"]);

            // Collects up to 70 s of messages, ending at the first SLEEP_CHANGE with isSleeping
            // true; if none comes the list is empty, which the next assertion reports.
            var untilSleep = client.During(70, m => (string)m["type"] == "SLEEP_CHANGE" && (bool)m["payload"]["isSleeping"]);
            Assert.True(untilSleep.Count > 0, "no SLEEP_CHANGE true");
            // The stream's switch-off must come among those messages, that is before the sleep
            // message itself.
            Assert.Contains(untilSleep, m => (string)m["type"] == "LIVE_STREAM_CHANGE" && !(bool)m["payload"]["isEnabled"]);
            await client.Send("ACTIVATE", new { serialNumber = "S1" });
            client.Next("SLEEP_CHANGE", "S1", p => !(bool)p["isSleeping"]);
            client.Next("LIVE_STREAM_CHANGE", "S1", p => (bool)p["isEnabled"]);
        }
    }

    public class ChargerAndNetworkTests
    {
        [Fact]
        public async Task ChargerAndNetwork_FollowThePowerSupplyAndTheServersReachability()
        {
            var port = LuxServiceProcess.FreePort();
            var server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            _ = Task.Run(async () =>
            {
                while (server.IsListening)
                {
                    var context = await server.GetContextAsync();
                    context.Response.StatusCode = 200;
                    context.Response.Close();
                }
            });
            using var service = new LuxServiceProcess("P1",
                new Dictionary<string, string> { ["CALRELOR_LOCALHOST_URL"] = $"http://127.0.0.1:{port}/" }, "environment=LocalhostTest");
            using var client = await service.Connect();
            Assert.True((bool)client.Next("CHARGER_CHANGE")["isConnected"]);
            client.Next("NETWORK_CHANGE", where: p => (bool)p["isConnected"], seconds: 30);

            // Rewrites the mains supply's online file to 0, which the service must report as a
            // disconnected charger within 5 s.
            service.SetPower(false);
            client.Next("CHARGER_CHANGE", where: p => !(bool)p["isConnected"], seconds: 5);
            server.Stop();
            client.Next("NETWORK_CHANGE", where: p => !(bool)p["isConnected"], seconds: 60);
        }
    }
}
