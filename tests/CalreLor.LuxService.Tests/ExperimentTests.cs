/*
 * Exercises experiments, which take timed snapshots of a device, on one service process shared by
 * the whole ExperimentTests class through xUnit's class fixture, plus a separate process for
 * auto-stop. Because the process is shared, each test uses devices of its own from the six
 * declared. The data and cloud folders are fresh temporary paths, deleted by
 * LuxServiceProcess.Dispose because they are setting values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace CalreLor.LuxService.Tests
{
    public class ExperimentTests : IClassFixture<ExperimentTests.Service>
    {
        public class Service : LuxServiceProcess
        {
            public Service() : base("F1:fluo,P1,F2:fluo,F3:fluo,P2,F4:fluo", new Dictionary<string, string>
            {
                ["CALRELOR_DATA_FOLDER"] = Path.Combine(Path.GetTempPath(), "luxservice-data-" + Guid.NewGuid()),
                ["CALRELOR_CLOUD_FOLDER"] = Path.Combine(Path.GetTempPath(), "luxservice-cloud-" + Guid.NewGuid())
            }) { }
        }

        private readonly Service _service;

        public ExperimentTests(Service service) => _service = service;

        /// <summary>
        /// Lists the names without extension of the files in every Images folder whose name ends in
        /// "_" plus the experiment name; a file Images/..._Fluo/x_Green.jpg gives "x_Green".
        /// </summary>
        private string[] Snapshots(string experimentName) =>
            Directory.GetDirectories(Path.Combine(_service.Settings["CALRELOR_DATA_FOLDER"], "Images"), "*_" + experimentName)
                .SelectMany(Directory.GetFiles).Select(Path.GetFileNameWithoutExtension).ToArray();

        [Fact]
        public async Task Offline_SavesOneSnapshotPerChosenChannelAtEachInterval_UntilStopped()
        {
            using var client = await _service.Connect();
            // Without an experimentId the experiment runs offline; F1 takes all three channels,
            // while P1, declared without ":fluo", gets none.
            await client.Send("EXPERIMENT", new { serialNumber = "F1", action = "START", snapshotInterval = 1, name = "Fluo", channels = new { brightfield = true, green = true, red = true } });
            await client.Send("EXPERIMENT", new { serialNumber = "P1", action = "START", snapshotInterval = 1, name = "Plain" });
            var started = client.Next("EXPERIMENT_CHANGE", "F1", p => (bool)p["isActive"]);
            Assert.False((bool)started["isOnline"]);
            Assert.NotEqual(string.Empty, (string)started["startedAt"]);
            // With a 1 s interval snapshots keep coming, so P1's own SNAPSHOT_TAKEN is still found
            // after the F1 waits have skipped earlier ones.
            for (var i = 0; i < 3; i++)
            {
                client.Next("SNAPSHOT_TAKEN", "F1");
            }
            client.Next("SNAPSHOT_TAKEN", "P1");

            await client.Send("EXPERIMENT", new { serialNumber = "F1", action = "STOP" });
            client.Next("EXPERIMENT_CHANGE", "F1", p => !(bool)p["isActive"]);
            var fluo = Snapshots("Fluo");
            foreach (var channel in new[] { "_Brightfield", "_Green", "_Red" })
            {
                Assert.Contains(fluo, f => f.EndsWith(channel));
            }
            // A device without channels saves only files ending in "_Current".
            Assert.All(Snapshots("Plain"), f => Assert.EndsWith("_Current", f));
        }

        [Fact]
        public async Task Online_UploadsEachSnapshotToTheCloud_AndStopRecordsTheStopThere()
        {
            var cloud = _service.Settings["CALRELOR_CLOUD_FOLDER"];
            var projectId = Guid.NewGuid();
            Directory.CreateDirectory(Path.Combine(cloud, "projects"));
            // Writes the project record the service reads from the cloud folder's projects folder,
            // named by the project's id.
            File.WriteAllText(Path.Combine(cloud, "projects", projectId + ".json"), "{\"Name\": \"Growth\", \"SnapshotIntervalInSeconds\": 60}");
            using var client = await _service.Connect();

            // An experimentId with no project file must be refused with an ERROR message rather
            // than start an experiment.
            await client.Send("EXPERIMENT", new { serialNumber = "P2", action = "START", experimentId = Guid.NewGuid().ToString(), snapshotInterval = 1 });
            Assert.Equal("Error processing Client Message EXPERIMENT", (string)client.Next("ERROR")["message"]);
            // Using the project's id as experimentId starts an online experiment whose
            // experimentId and projectId both equal that id.
            await client.Send("EXPERIMENT", new { serialNumber = "F2", action = "START", experimentId = projectId.ToString(), snapshotInterval = 1, channels = new { green = true } });
            var started = client.Next("EXPERIMENT_CHANGE", "F2", p => (bool)p["isActive"]);
            Assert.True((bool)started["isOnline"]);
            Assert.Equal(projectId.ToString(), (string)started["experimentId"]);
            Assert.Equal(projectId.ToString(), (string)started["projectId"]);
            // Each snapshot passes through an upload queue: one waiting item, then an empty queue
            // once it is uploaded.
            client.Next("UPLOAD_CHANGE", "F2", p => (int)p["queueLength"] == 1);
            client.Next("UPLOAD_CHANGE", "F2", p => (int)p["queueLength"] == 0);
            await client.Send("EXPERIMENT", new { serialNumber = "F2", action = "STOP" });
            client.Next("EXPERIMENT_CHANGE", "F2", p => !(bool)p["isActive"]);

            // Uploads land in experiments/<id> under the cloud folder, and stopping writes
            // stopped.txt there naming the device.
            var experiment = Path.Combine(cloud, "experiments", projectId.ToString());
            Assert.Contains(Directory.GetFiles(experiment), f => f.EndsWith("_Green.jpg"));
            Assert.Contains("F2", File.ReadAllText(Path.Combine(experiment, "stopped.txt")));
            Assert.DoesNotContain(client.During(0.5), m => (string)m["payload"]["serialNumber"] == "P2" && (string)m["type"] == "EXPERIMENT_CHANGE");
        }

        [Fact]
        public async Task WhileAnExperimentRuns_CameraSettingsAndColorChannelDoNothing()
        {
            using var client = await _service.Connect();
            await client.Send("EXPERIMENT", new { serialNumber = "F3", action = "START", snapshotInterval = 60, name = "Busy" });
            client.Next("EXPERIMENT_CHANGE", "F3", p => (bool)p["isActive"]);
            await client.Send("COLOR_CHANNEL", new { serialNumber = "F3", colorChannel = "GREEN" });
            await client.Send("CAMERA_SETTINGS", new { serialNumber = "F3", exposure = 2.5, gain = 4, gamma = 1.5, brightness = 10, focusOffset = 0.0 });
            // For 1.5 s F3 must send neither a COLOR_CHANNEL_CHANGE nor a CAMERA_SETTINGS_CHANGE,
            // the two types starting with "C".
            Assert.DoesNotContain(client.During(1.5), m => (string)m["payload"]["serialNumber"] == "F3" && ((string)m["type"]).StartsWith("C"));
            await client.Send("EXPERIMENT", new { serialNumber = "F3", action = "STOP" });
        }

        [Fact]
        public async Task Snapshots_KeepAZoomSetWhileTheExperimentRuns()
        {
            using var client = await _service.Connect();
            await client.Send("EXPERIMENT", new { serialNumber = "F4", action = "START", snapshotInterval = 1, name = "Zoom", channels = new { green = true, red = true } });
            client.Next("EXPERIMENT_CHANGE", "F4", p => (bool)p["isActive"]);
            await client.Send("ZOOM", new { serialNumber = "F4", action = "IN" });
            client.Next("ZOOM_CHANGE", "F4", p => (bool)p["isZoomed"]);
            // During 2.5 s, about two rounds of green and red snapshots at a 1 s interval, no
            // further ZOOM_CHANGE for F4 may arrive, so taking snapshots must leave the zoom as
            // set.
            Assert.DoesNotContain(client.During(2.5), m => (string)m["type"] == "ZOOM_CHANGE" && (string)m["payload"]["serialNumber"] == "F4");
            await client.Send("EXPERIMENT", new { serialNumber = "F4", action = "STOP" });
        }
    }

    public class AutoStopTests
    {
        [Fact]
        public async Task AnAutoStopTime_EndsTheExperimentByItself()
        {
            using var service = new LuxServiceProcess("P1");
            using var client = await service.Connect();
            // autoStopTime is 1 and the snapshot interval 30; the experiment must end without a
            // STOP message, within the 70 s wait below.
            await client.Send("EXPERIMENT", new { serialNumber = "P1", action = "START", snapshotInterval = 30, autoStopTime = 1, name = "Short" });
            client.Next("EXPERIMENT_CHANGE", "P1", p => (bool)p["isActive"]);
            client.Next("EXPERIMENT_CHANGE", "P1", p => !(bool)p["isActive"], 70);
        }
    }
}
