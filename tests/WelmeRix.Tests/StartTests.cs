using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using CalreLor.Device.Core.Models;
using CalreLor.Device.Device;
using CalreLor.Device.Device.Manager;
using CalreLor.LuxLogic.Device;
using CalreLor.LuxLogic.Experiments.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using WelmeRix;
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
        Environment.SetEnvironmentVariable("CALRELOR_DEVICES", "LUX-A:fluo,LUX-B");
        _provider = Bootstrapper.ConfigureServices(new ServiceCollection(), new string[0]).BuildServiceProvider();
    }

    public void Dispose() => _provider.Dispose();

    private IList<(DeviceShellViewModel Shell, IServiceProvider Services)> OpenWorkspaces()
    {
        var deviceManager = _provider.GetRequiredService<IDeviceManager>();
        var attached = new List<DeviceMetadata>();
        using (deviceManager.DeviceAttached.Subscribe(attached.Add))
            deviceManager.ForceNotifyDeviceAttached();
        return attached.Select(metadata =>
        {
            var scope = _provider.CreateScope();
            scope.ServiceProvider.GetService<IDeviceClaim>().SetClaim(metadata);
            var shell = scope.ServiceProvider.GetService<DeviceShellViewModel>();
            _names.AddConnectedDevice(metadata.DeviceRef);
            shell.Name = _names.CurrentConnectedDevices.First(d => d.SerialNumber == metadata.DeviceRef.Serial).DisplayName;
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
        Assert.False(first.SaveNameCommand.CanExecute(null));
        first.EditableName = "Left scope";
        first.SaveNameCommand.Execute(null);

        Assert.Equal("Left scope", first.Name);
        Assert.False(first.IsEditing);
        Assert.Equal(new[] { "Left scope", "LUX-B" }, _names.CurrentConnectedDevices.Select(d => d.DisplayName));
        workspaces[1].BeginEditCommand.Execute(null);
        workspaces[1].EditableName = "Right";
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
        Assert.NotSame(services.GetRequiredService<IExperimentManager>(), workspaces[1].Services.GetRequiredService<IExperimentManager>());
        shell.NavigateToViewModel<NewProjectOfflineViewModel>();
        var screen = (NewProjectOfflineViewModel)shell.ActiveItem;
        Assert.NotSame(screen, services.GetRequiredService<NewProjectOfflineViewModel>());
        shell.NavigateToViewModel<NewProjectOfflineViewModel>();
        Assert.Same(screen, shell.ActiveItem);
    }

    [Fact]
    public void AnOfflineProjectStartsTheExperimentAndShowsTheSleepScreen()
    {
        var (workspace, services) = OpenWorkspaces()[1];
        workspace.NavigateToViewModel<NewProjectOfflineViewModel>();
        var project = (NewProjectOfflineViewModel)workspace.ActiveItem;
        Assert.False(project.CanStart);
        project.ProjectName = "Cells.";
        project.SelectedInterval = project.IntervalList.First(i => i.Value == 10);

        project.Start();

        Assert.IsType<SleepViewModel>(workspace.ActiveItem);
        Assert.DoesNotContain(project, workspace.Items);
        var experiment = services.GetRequiredService<IExperimentManager>();
        var state = experiment.ExperimentState.Take(1).Wait();
        Assert.True(state.IsActive);
        Assert.Contains("Cells", state.Name);
        Assert.False(state.IsOnline);
        experiment.Stop();
        Assert.False(experiment.ExperimentState.Take(1).Wait().IsActive);
    }

    [Fact]
    public void ThePageDataOfAnOnlineProjectCarriesItsExperimentType()
    {
        var data = JsonConvert.DeserializeObject<StartExperimentCloudDataModel>(
            "{\"name\":\"Cells\",\"snapshotIntervalInSeconds\":60,\"autoStopInSeconds\":0,\"Lux3ExperimentType\":1}");

        Assert.Equal("Cells", data.Name);
        Assert.Equal(1, (int)data.Lux3ExperimentType);
    }
}
