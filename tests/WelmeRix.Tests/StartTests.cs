/*
 * Builds the client's services as the bootstrapper does, with the devices listed in an environment
 * variable, and opens one scope per device that the device manager reports as attached. Each scope
 * gets its device claim before its shell is resolved. All shells are named and renamed through one
 * name handler held by the test class. The tests cover renaming, keeping each device's services
 * apart, navigation, the offline project's defaults and name rules, and reading online project
 * data from JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalreLor.Device.Core.Models;
using CalreLor.Device.Device;
using CalreLor.Device.Device.Manager;
using CalreLor.LuxLogic.Device;
using CalreLor.LuxLogic.Experiments.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using WelmeRix;
using WelmeRix.Configuration;
using WelmeRix.Models;
using WelmeRix.ViewModels;
using WelmeRix.ViewModels.Interfaces;
using Xunit;

/// <summary>
/// The client's start as the bootstrapper builds it: its services, and a workspace per attached
/// device opened the way ShellViewModel opens it (ShellViewModel itself needs WPF's dispatcher).
/// </summary>
public class StartTests : IDisposable
{
    private readonly ServiceProvider _provider;
    private readonly MultiDeviceNameHandler _names = new MultiDeviceNameHandler();

    public StartTests()
    {
        // xUnit creates a new instance for every test, so this value is set before each provider
        // is built; the tests expect devices LUX-A and LUX-B from it.
        Environment.SetEnvironmentVariable("CALRELOR_DEVICES", "LUX-A:fluo,LUX-B");
        _provider = ClientServices.Configure(new ServiceCollection(), new string[0]).BuildServiceProvider();
    }

    public void Dispose()
    {
        _provider.Dispose();
        // Cleared so that later tests do not inherit the device list.
        Environment.SetEnvironmentVariable("CALRELOR_DEVICES", null);
    }

    private IList<(DeviceShellViewModel Shell, IServiceProvider Services)> OpenWorkspaces(IServiceProvider provider = null)
    {
        provider = provider ?? _provider;
        var deviceManager = provider.GetRequiredService<IDeviceManager>();
        var attached = new List<DeviceMetadata>();
        // The attached list is read right after this call, so the code relies on the forced
        // notifications arriving while the subscription is open.
        using (deviceManager.DeviceAttached.Subscribe(attached.Add))
            deviceManager.ForceNotifyDeviceAttached();
        // The Select is lazy; the ToList at its end runs it once, so each device gets exactly one
        // scope and one shell.
        return attached.Select(metadata =>
        {
            var scope = provider.CreateScope();
            // The claim is set before the shell is resolved from the same scope, so the shell and
            // its scoped services belong to this device.
            scope.ServiceProvider.GetService<IDeviceClaim>().SetClaim(metadata);
            var shell = scope.ServiceProvider.GetService<DeviceShellViewModel>();
            _names.AddConnectedDevice(metadata.DeviceRef);
            // The shell starts with the handler's display name for this serial, which is the
            // serial itself until it is renamed.
            shell.Name = _names.CurrentConnectedDevices.First(d => d.SerialNumber == metadata.DeviceRef.Serial).DisplayName;
            // Saved renames flow back to the shared handler, which the first test checks after
            // saving.
            shell.OnNameChange += _names.ChangeDeviceName;
            return (shell, scope.ServiceProvider);
        }).ToList();
    }

    [Fact]
    public void EachDeviceGetsItsOwnNamedWorkspaceThatCanBeRenamed()
    {
        var workspaces = OpenWorkspaces().Select(w => w.Shell).ToList();

        Assert.Equal(new[] { "LUX-A", "LUX-B" }, workspaces.Select(w => w.Name));
        Assert.Equal(new[] { "LUX-A", "LUX-B" }, workspaces.Select(w => w.DeviceRef.Serial));
        var first = workspaces[0];
        first.BeginEditCommand.Execute(null);
        first.EditableName = string.Empty;
        // An empty name cannot be saved.
        Assert.False(first.SaveNameCommand.CanExecute(null));
        first.EditableName = "Left scope";
        first.SaveNameCommand.Execute(null);

        Assert.Equal("Left scope", first.Name);
        Assert.False(first.IsEditing);
        Assert.Equal(new[] { "Left scope", "LUX-B" }, _names.CurrentConnectedDevices.Select(d => d.DisplayName));
        workspaces[1].BeginEditCommand.Execute(null);
        workspaces[1].EditableName = "Right";
        // Cancelling drops the edited text and keeps the old name.
        workspaces[1].CancelEditCommand.Execute(null);
        Assert.Equal("LUX-B", workspaces[1].Name);
    }

    [Fact]
    public void AWorkspaceIsItsScreensNavigationAndWaitFeedbackAndKeepsItsDeviceApart()
    {
        var workspaces = OpenWorkspaces();
        var (shell, services) = workspaces[0];

        Assert.Same(shell, services.GetRequiredService<ILuxNavigationService>());
        Assert.Same(shell, services.GetRequiredService<IWaitFeedback>());
        // Config and experiment managers are shared within one workspace but differ between the
        // two devices.
        Assert.Same(services.GetRequiredService<ExperimentConfigManager>(), services.GetRequiredService<ExperimentConfigManager>());
        Assert.NotSame(services.GetRequiredService<ExperimentConfigManager>(), workspaces[1].Services.GetRequiredService<ExperimentConfigManager>());
        Assert.NotSame(services.GetRequiredService<IExperimentManager>(), workspaces[1].Services.GetRequiredService<IExperimentManager>());
        var project = services.GetRequiredService<NewProjectOfflineViewModel>();
        shell.NavigateToViewModel(project);
        var sleep = services.GetRequiredService<SleepViewModel>();
        shell.NavigateToViewModel(sleep);

        Assert.Same(sleep, shell.ActiveItem);
        Assert.Same(shell, sleep.Parent);
        // After moving to the sleep screen, the project screen is no longer among the shell's
        // items.
        Assert.DoesNotContain(project, shell.Items);
    }

    [Fact]
    public void AnOfflineProjectNeedsANameAndOffersTheIntervalAndAutoStopOfTheCommandLine()
    {
        // This is a separate provider built from command-line style arguments, and this test
        // disposes it itself.
        var services = ClientServices.Configure(new ServiceCollection(), new[] { "interval=45", "autostop=240" }).BuildServiceProvider();
        var (_, scope) = OpenWorkspaces(services)[0];
        var project = scope.GetRequiredService<NewProjectOfflineViewModel>();

        Assert.Equal("45 seconds", project.SelectedInterval.Description);
        Assert.Same(project.IntervalList[0], project.SelectedInterval);
        Assert.Equal(240, project.SelectedAutoStop.Value);
        Assert.False(project.CanStart);
        project.ProjectName = "Cells.";
        // The trailing dot is dropped from the name, while "./" on its own does not allow
        // starting.
        Assert.Equal("Cells", project.ProjectName);
        Assert.True(project.CanStart);
        project.ProjectName = "./";
        Assert.False(project.CanStart);
        services.Dispose();
    }

    [Fact]
    public void ThePageDataOfAnOnlineProjectCarriesItsExperimentType()
    {
        // Only the experiment type key is in Pascal case here, and the test expects it to map onto
        // Lux3ExperimentType.
        var data = JsonConvert.DeserializeObject<StartExperimentCloudDataModel>(
            "{\"name\":\"Cells\",\"snapshotIntervalInSeconds\":60,\"autoStopInSeconds\":0,\"Lux3ExperimentType\":1}");

        Assert.Equal("Cells", data.Name);
        Assert.Equal(1, (int)data.Lux3ExperimentType);
    }
}
