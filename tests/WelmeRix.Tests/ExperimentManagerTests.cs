/*
 * Drives ExperimentManager on the device that DeviceManager reports from CALRELOR_DEVICES, here
 * the single fluo device EXP-1, and checks which snapshots it saves and how its state changes. The
 * constructor attaches the device, claims it and builds the manager over it. Dispose tears these
 * down in reverse order and clears the environment. Both environment variables are process-wide,
 * which is why parallel runs are disabled.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using CalreLor.Camera.Settings;
using CalreLor.Device;
using CalreLor.Device.Core.Models;
using CalreLor.Device.Device;
using CalreLor.Device.Device.Manager;
using CalreLor.LuxLogic.Experiments;
using CalreLor.LuxLogic.Files;
using Logging;
using WelmeRix.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// 001's experiment manager on a simulated fluorescence device, its snapshots saved under a temporary folder.
public class ExperimentManagerTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "welmerix-" + Guid.NewGuid().ToString("N"));
    private readonly DeviceManager _deviceManager;
    private readonly ReactiveDevice _device;
    private readonly ExperimentManager _manager;

    public ExperimentManagerTests()
    {
        Environment.SetEnvironmentVariable("CALRELOR_DATA_FOLDER", _folder);
        Environment.SetEnvironmentVariable("CALRELOR_DEVICES", "EXP-1:fluo");
        _deviceManager = new DeviceManager();
        DeviceMetadata attached = null;
        // attached must be set by the time this block ends, because it is claimed right after.
        using (_deviceManager.DeviceAttached.Subscribe(metadata => attached = metadata))
        {
            _deviceManager.ForceNotifyDeviceAttached();
        }

        var claim = new DeviceClaim();
        claim.SetClaim(attached);
        _device = new ReactiveDevice(claim, _deviceManager);
        var logger = new Logger(null, LogLevel.Fatal);
        _manager = new ExperimentManager(_device, new SnapshotManager(new FileSaver(), null, logger), logger);
    }

    public void Dispose()
    {
        _manager.Dispose();
        _device.Dispose();
        _deviceManager.Dispose();
        Environment.SetEnvironmentVariable("CALRELOR_DATA_FOLDER", null);
        Environment.SetEnvironmentVariable("CALRELOR_DEVICES", null);
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Builds settings named Growth with a 150 ms interval and the given auto-stop, turning each
    /// channel into camera settings for this device. TimeSpan.Zero is passed wherever an experiment
    /// should run until it is stopped.
    /// </summary>
    private ExperimentSettings Settings(TimeSpan autoStop, params FluoChannelModel[] channels) => new ExperimentSettings(
        Guid.Empty, "Growth", TimeSpan.FromMilliseconds(150), autoStop, Guid.Empty,
        channels.Select(c => c.ToCameraSettings(_device.DeviceMetadata)), Lux3ExperimentType.None);

    /// <summary>
    /// Returns only file names, searched through all subfolders, and an empty array before anything
    /// has been saved.
    /// </summary>
    private string[] SavedFiles() => Directory.Exists(_folder)
        ? Directory.GetFiles(_folder, "*.jpg", SearchOption.AllDirectories).Select(Path.GetFileName).ToArray()
        : new string[0];

    [Fact]
    public void AnOfflineExperimentSavesASnapshotPerChannelAtEachIntervalAndStopsByItself()
    {
        var size = new ImageSize(320, 240);
        var green = FluoChannelModelFactory.CreateGreen(0.1, 5, CameraMode.FullFrame, size, 0, 100, 50);
        var red = FluoChannelModelFactory.CreateRed(0.1, 5, CameraMode.FullFrame, size, 0, 100, 50);

        // The LED channel in use before the experiment, which must be back in place once the
        // experiment ends.
        var live = _device.CurrentCameraSetting.Take(1).Wait().LedChannel;
        // A round of both channels, with no auto-stop to cut it short.
        var redSaved = _manager.SnapshotSaved.FirstAsync(p => p.EndsWith("_Red.jpg")).ToTask();
        Assert.True(_manager.StartOffline(Settings(TimeSpan.Zero, green, red)));
        var running = _manager.ExperimentState.Take(1).Wait();
        Assert.True(running.IsActive);
        Assert.False(running.IsOnline);
        Assert.Equal("EXP-1", running.SerialNumber);
        // A second experiment can't start while one is running.
        Assert.False(_manager.StartOnline(Settings(TimeSpan.Zero)));
        Assert.True(redSaved.Wait(TimeSpan.FromSeconds(30)));
        Assert.Contains(SavedFiles(), f => f.EndsWith("_Green.jpg"));
        _manager.Stop();

        // With a one-second auto-stop the experiment ends by itself and reports its name in the
        // final, inactive state.
        Assert.True(_manager.StartOffline(Settings(TimeSpan.FromSeconds(1), green, red)));
        var stopped = _manager.ExperimentState.Where(s => !s.IsActive).FirstAsync().ToTask();
        Assert.True(stopped.Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal("Growth", stopped.Result.Name);
        Assert.Equal(live, _device.CurrentCameraSetting.Take(1).Wait().LedChannel);
    }

    [Fact]
    public void AnExperimentWithoutChannelsUsesTheCurrentSettingAndStopEndsIt()
    {
        // Zooming in first shows that the current setting, zoom included, is kept through the
        // experiment.
        _device.ZoomIn();
        var saved = _manager.SnapshotSaved.FirstAsync().ToTask();
        Assert.True(_manager.StartOffline(Settings(TimeSpan.Zero)));
        Assert.True(saved.Wait(TimeSpan.FromSeconds(30)));
        _manager.Stop();

        Assert.False(_manager.ExperimentState.Take(1).Wait().IsActive);
        // Without channels, every snapshot is named with the _Current suffix.
        Assert.All(SavedFiles(), f => Assert.EndsWith("_Current.jpg", f));
        Assert.True(_device.CurrentCameraSetting.Take(1).Wait().IsZoomed);
        // After Stop, a new experiment can be started again.
        Assert.True(_manager.StartOffline(Settings(TimeSpan.Zero)));
    }
}
