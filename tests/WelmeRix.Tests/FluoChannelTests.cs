/*
 * Tests the fluorescence channel models made by FluoChannelModelFactory, the FluoConfigViewModel
 * panel that picks channels for an experiment, and the ExperimentConfigManager that holds the
 * chosen capture settings. The panel writes into the config manager it is given, so the tests read
 * the manager to see what the panel did.
 */
using System.Collections.Generic;
using System.Linq;
using CalreLor.Camera.Settings;
using CalreLor.Device.Core.Enums;
using WelmeRix.Configuration;
using WelmeRix.Models;
using WelmeRix.ViewModels;
using Xunit;

public class FluoChannelTests
{
    private static readonly ImageSize Size = new ImageSize(320, 240);

    /// <summary>
    /// Returns new models on each call, so a test that changes a channel never affects another
    /// test.
    /// </summary>
    private static FluoChannelModel[] Channels() => new[]
    {
        FluoChannelModelFactory.CreateBrightfield(0.1, 10, CameraMode.FullFrame, Size, 0, 100, 50),
        FluoChannelModelFactory.CreateGreen(0.1, 900, CameraMode.FullFrame, Size, 0, 100, 50, gain: 60),
        FluoChannelModelFactory.CreateRed(0.1, 900, CameraMode.FullFrame, Size, 0, 100, 50, exposure: 200, gamma: 0.1),
    };

    private static string Names(IEnumerable<FluoChannelModel> channels) => string.Join(",", channels.Select(c => c.Name));

    [Fact]
    public void FactoryMakesEachChannelWithItsLimitsAndDefaults()
    {
        // Each index comes from a separate Channels call, which is harmless because only defaults
        // are read.
        var (brightfield, green, red) = (Channels()[0], Channels()[1], Channels()[2]);

        Assert.Equal(LedChannel.Brightfield, brightfield.LedChannel);
        Assert.False(brightfield.IsGainEnabled);
        Assert.False(brightfield.IsGammaEnabled);
        // Brightfield has gain turned off, so its gain limits and its gain are all zero.
        Assert.Equal((0, 0, 0), (brightfield.GainMinimum, brightfield.GainMaximum, brightfield.Gain));
        Assert.Equal(5, brightfield.Exposure);
        Assert.Equal((0.1, 10.0), (brightfield.ExposureMinimum, brightfield.ExposureMaximum));

        Assert.Equal(LedChannel.Green, green.LedChannel);
        Assert.True(green.IsGainEnabled);
        Assert.Equal((CameraSettings.MinimumGain, CameraSettings.MaximumGain, 60), (green.GainMinimum, green.GainMaximum, green.Gain));
        // Given no exposure, green gets a default of 500 within its maximum of 900, and
        // brightfield gets 5 within 0.1 to 10.
        Assert.Equal(500, green.Exposure);

        Assert.Equal(LedChannel.Red, red.LedChannel);
        // Red was given no gain and gets 45, while green keeps the 60 it was given.
        Assert.Equal(45, red.Gain);
        Assert.Equal(200, red.Exposure);
        Assert.True(red.IsGammaEnabled);
        // A gamma under the minimum is raised to it.
        Assert.Equal(CameraSettings.MinimumGamma, red.Gamma);
        Assert.Equal((CameraSettings.MinimumFocusOffset, CameraSettings.MaximumFocusOffset), (red.FocusOffsetMinimum, red.FocusOffsetMaximum));
        Assert.All(Channels(), c => Assert.False(c.UseInExperiment));
    }

    [Fact]
    public void FluoPanelRecordsGreenByDefaultAndNeverLeavesTheExperimentWithoutAChannel()
    {
        var configManager = new ExperimentConfigManager();
        var panel = new FluoConfigViewModel(Channels(), configManager);

        // The panel starts on green and adds it to the capture settings, so the experiment has a
        // channel from the start.
        Assert.Equal(LedChannel.Green, panel.SelectedChannel.LedChannel);
        Assert.Equal("Green", Names(configManager.CaptureSettings));

        // The only recorded channel can't be switched off.
        panel.UseSelectedChannelInExperiment = false;
        Assert.Single(configManager.CaptureSettings);

        panel.SelectedChannel = panel.AvailableChannels.Single(c => c.LedChannel == LedChannel.Red);
        panel.UseSelectedChannelInExperiment = true;
        Assert.Equal("Green,Red", Names(configManager.CaptureSettings));

        panel.UseSelectedChannelInExperiment = false;
        Assert.Equal("Green", Names(configManager.CaptureSettings));
    }

    [Fact]
    public void ForcingTheLedOnResendsTheSelectedChannelWithItsBrightnessKept()
    {
        var sent = new List<int>();
        var configManager = new ExperimentConfigManager();
        var panel = new FluoConfigViewModel(Channels(), configManager, c => sent.Add(c.Brightness));
        // The constructor may already send a channel, so the list is cleared to record only what
        // ForceLedOn sends.
        sent.Clear();

        panel.ForceLedOn.Execute(null);

        // Forcing the LED on sends the brightness one lower and then the kept value: 49 and then
        // 50 for a brightness of 50.
        Assert.Equal(new[] { 49, 50 }, sent);
        Assert.Equal(50, panel.Brightness);
        Assert.Equal(50, configManager.CaptureSettings.Single().Brightness);
    }

    [Fact]
    public void ConfigManagerRemovesOnlyTheMatchingSettingsAndClears()
    {
        var configManager = new ExperimentConfigManager();
        // live is the manager's own collection, so later adds, removes and clears show up through
        // it.
        var live = configManager.CaptureSettings;
        foreach (var channel in Channels()) configManager.AddCaptureSettings(channel);

        // Green and red have gain enabled and are removed, so brightfield alone remains.
        configManager.RemoveCaptureSettings(c => c.IsGainEnabled);

        Assert.Equal("Brightfield", Names(live));
        configManager.ClearCaptureSettings();
        Assert.Empty(live);
    }
}
