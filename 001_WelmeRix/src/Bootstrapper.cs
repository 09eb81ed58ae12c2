using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Caliburn.Micro;
using CefSharp;
using CalreLor.Device;
using CalreLor.Device.Device;
using CalreLor.Device.Device.Manager;
using CalreLor.Device.Interfaces;
using CalreLor.LuxLogic.Experiments;
using CalreLor.LuxLogic.Experiments.Interfaces;
using CalreLor.LuxLogic.Files;
using CalreLor.LuxLogic.Files.Interfaces;
using CalreLor.LuxLogic.ServerAccess;
using CalreLor.LuxLogic.ServerAccess.Interfaces;
using Logging;
using Logging.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using NetworkAnalytics;
using NetworkAnalytics.Interfaces;
using ServerAccess;
using ServerAccess.Interfaces;
using Util;
using WelmeRix.Configuration;
using WelmeRix.Helpers;
using WelmeRix.ViewModels;
using WelmeRix.ViewModels.Interfaces;

namespace WelmeRix
{
    /// <summary>
    /// Starts the client: the browser, the watchdog folder cleaner and the services, then shows the
    /// shell; on exit it stops and disposes them in the reverse order.
    /// </summary>
    internal class Bootstrapper : BootstrapperBase
    {
        private ServiceProvider _serviceProvider;
        private WatchdogFileRemover _watchdogFileRemover;

        public Bootstrapper()
        {
            Initialize();
        }

        protected override object GetInstance(Type service, string key) => _serviceProvider.GetService(service);

        protected override void OnStartup(object sender, StartupEventArgs e)
        {
            Cef.Initialize(new CefSettings());
            _serviceProvider = ClientServices.Configure(new ServiceCollection(), e.Args).BuildServiceProvider();
            _serviceProvider.GetRequiredService<IInternetConnectionStatusProvider>().Start(_serviceProvider.GetRequiredService<IHostConfig>().Url);
            _watchdogFileRemover = new WatchdogFileRemover(_serviceProvider.GetRequiredService<ILogger>());
            // The watchdog folder lies beside the images, in the program's data folder.
            _watchdogFileRemover.Start(Path.Combine(Path.GetDirectoryName(FileSaver.ImageFolderPath), "Watchdog"));
            DisplayRootViewFor<ShellViewModel>();
        }

        protected override void OnExit(object sender, EventArgs e)
        {
            _watchdogFileRemover?.Stop();
            _watchdogFileRemover?.Dispose();
            _serviceProvider?.GetRequiredService<IInternetConnectionStatusProvider>().Stop();
            _serviceProvider?.Dispose();
            Cef.Shutdown();
        }
    }

    /// <summary>
    /// The client's services, apart from the bootstrapper so that they load without WPF.
    /// </summary>
    internal static class ClientServices
    {
        /// <summary>
        /// Root singletons, one scope per device (its claim, device, snapshots, experiment, server
        /// and shell, which is also its navigation and wait feedback) and transient screens.
        /// </summary>
        internal static IServiceCollection Configure(IServiceCollection services, IEnumerable<string> args)
        {
            var applicationInformation = new ApplicationInformation(args, Enumerable.Empty<FeatureFlag>());
            var logger = new Logger(null, LogLevel.Debug);
            return services
                .AddSingleton<IApplicationInformation>(applicationInformation)
                .AddSingleton<ILogger>(logger)
                .AddSingleton<IHostConfig>(GetHostConfig(applicationInformation, logger))
                .AddSingleton<IProxySettings, ApplicationSettings>()
                .AddSingleton(sp => GetProxyConfiguration(sp.GetRequiredService<IProxySettings>(), logger))
                .AddSingleton<IInternetConnectionStatusProvider, InternetConnectionStatusProvider>()
                .AddSingleton<ISettingsManager, SettingsManager>()
                .AddSingleton<IFileSaver, FileSaver>()
                .AddSingleton<IDeviceManager, DeviceManager>()
                .AddSingleton<IWindowManager, WindowManager>()
                .AddSingleton<ShellViewModel>()

                .AddScoped<IDeviceClaim, DeviceClaim>()
                .AddScoped<IReactiveDevice, ReactiveDevice>()
                .AddScoped<ISnapshotManager, SnapshotManager>()
                .AddScoped<IExperimentManager, ExperimentManager>()
                .AddScoped<IServerWrapperLux, ServerWrapperLux>()
                .AddScoped<DeviceShellViewModel>()
                .AddScoped<ILuxNavigationService>(sp => sp.GetRequiredService<DeviceShellViewModel>())
                .AddScoped<IWaitFeedback>(sp => sp.GetRequiredService<DeviceShellViewModel>())
                .AddScoped<ExperimentConfigManager>()

                .AddTransient<LiveViewModel>()
                .AddTransient<LiveRecordingViewModel>()
                .AddTransient<SleepViewModel>()
                .AddTransient<NewProjectOfflineViewModel>()
                .AddTransient<BrowserViewModelBase, NewProjectViewModel>()
                .AddTransient<Browser404ViewModel>();
        }

        private static ProxyConfiguration GetProxyConfiguration(IProxySettings settings, ILogger logger)
        {
            try
            {
                return new ProxyConfiguration(settings);
            }
            catch (ArgumentException ex)
            {
                logger.Error(ex, "Incorrect Proxy Configuration.");
                return ProxyConfiguration.Empty;
            }
        }

        /// <summary>
        /// The environment named on the command line, else the default one.
        /// </summary>
        private static IHostConfig GetHostConfig(IApplicationInformation applicationInformation, ILogger logger)
        {
            var environment = applicationInformation.GetApplicationEnvironment();
            if (!string.IsNullOrWhiteSpace(environment) && Enum.TryParse(environment, true, out ServerEnvironment serverEnvironment))
                return HostConfig.Get(serverEnvironment);
            if (!string.IsNullOrWhiteSpace(environment))
                logger.Error($"Unsupported environment '{environment}' requested. Using the default one.");
            return HostConfig.Default;
        }
    }
}
