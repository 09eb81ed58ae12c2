/*
 * Builds the service's runtime and drives its life cycle for the host. The constructor reads the
 * command-line arguments, settings, proxy configuration, target environment and log level, all
 * before any dependency injection. Start builds the container around those instances, resolves the
 * message processing service and the HTTP server, and starts them in that order, while Stop halts
 * them in reverse. Dispose releases the logger, both services and the container.
 */
using System;
using System.Collections.Generic;
using ServerAccess;
using ServerAccess.Interfaces;

namespace CalreLor.LuxService
{
    using System.Reactive.Linq;
    using CalreLor.LuxLogic.Configuration;
    using CalreLor.LuxLogic.Device;
    using CalreLor.LuxLogic.Experiments;
    using CalreLor.LuxLogic.Experiments.Interfaces;
    using CalreLor.LuxLogic.Files;
    using CalreLor.LuxLogic.Files.Interfaces;
    using CalreLor.LuxLogic.ServerAccess;
    using CalreLor.LuxLogic.ServerAccess.Interfaces;
    using CalreLor.LuxService.Configuration;
    using CalreLor.LuxService.Managers;
    using CalreLor.LuxService.MessageProcessors;
    using CalreLor.LuxService.Messages;
    using CalreLor.LuxService.Services;
    using Device;
    using Device.Device;
    using Device.Device.Manager;
    using Device.Interfaces;
    using Logging;
    using Logging.Interfaces;
    using Microsoft.Extensions.DependencyInjection;
    using NetworkAnalytics;
    using NetworkAnalytics.Interfaces;
    using Util;

    internal class LuxService : IDisposable
    {
        /// <summary>
        /// Replaced in the constructor by GetHostConfig; the initializer only gives the field a
        /// value before that.
        /// </summary>
        private readonly HostConfig _hostConfig = HostConfig.Default;
        /// <summary>
        /// An ArgumentException while reading the proxy settings is logged and replaced by
        /// ProxyConfiguration.Empty, so the constructor still completes.
        /// </summary>
        private readonly ProxyConfiguration _proxyConfiguration;
        private readonly IApplicationSettings _applicationSettings;
        private readonly IApplicationInformation _applicationInformation;
        private readonly ILogger _logger;
        private ServiceProvider _serviceProvider;
        private Boolean _isDisposed;
        private HttpServer _httpServer;
        private MessageProcessingService _messageProcessingService;

        public LuxService(IEnumerable<String> args)
        {
            // The arguments and enabled feature flags are fixed here; log level, environment and
            // WebSocket port are read from this object later.
            this._applicationInformation = new ApplicationInformation(args,
                new[]
                {
                    StandardFeatureFlags.FullFrameZoomedIn
                });

            // Starts at Debug so the constructor's own messages are logged; the configured level
            // is applied at the end of the constructor.
            this._logger = new Logger(null, LogLevel.Debug);

            this._logger.Info($"Application version: {this._applicationInformation.GetApplicationVersion()}");

            this._applicationSettings = new ApplicationSettings();

            try
            {
                this._proxyConfiguration = new ProxyConfiguration(this._applicationSettings);
            }
            catch (ArgumentException ex)
            {
                this._logger.Error(ex, "Incorrect Proxy Configuration.");
                this._proxyConfiguration = ProxyConfiguration.Empty;
            }

            // Must come after the logger and application information are set, as GetHostConfig
            // uses both.
            this._hostConfig = this.GetHostConfig();

            // The configured level replaces Debug, and whether the chosen host config is a
            // production one is passed along with it.
            this._logger.ChangeLevel(this._applicationInformation.GetLogLevel(), false,
                this._hostConfig.IsProduction);
        }

        public void Start()
        {
            this._logger.Info("Starting Service");
            try
            {
                // Building the container creates no services yet; the GetService calls below
                // construct the singletons. HttpServer's constructor can throw when its port is
                // taken, which the catch logs as fatal and rethrows so the host sees a failed
                // start.
                this._serviceProvider = this.Configure();

                // Init MessageProcessingService
                this._messageProcessingService = this._serviceProvider.GetService<MessageProcessingService>();
                this._httpServer = this._serviceProvider.GetService<HttpServer>();

                // The HTTP server starts last and is stopped first, so requests are only accepted
                // while the processing service runs.
                this._messageProcessingService.Start();
                this._httpServer.Start();
            }
            catch (Exception ex)
            {
                this._logger.Fatal(ex, "Cannot start the service.");
                throw;
            }
        }

        public void Stop()
        {
            this._logger.Info("Stopping Service");
            try
            {
                // Null-conditional calls allow Stop after a failed start; exceptions are logged
                // and not rethrown, so the host can finish stopping.
                this._httpServer?.Stop();
                this._messageProcessingService?.Stop();
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "Cannot properly stop the service");
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(Boolean disposing)
        {
            if (!this._isDisposed)
            {
                if (disposing)
                {
                    // dispose managed state (managed objects).
                    ((IDisposable)this._logger).Dispose();
                    // Both services come from the container; they are disposed here directly,
                    // before the container itself.
                    this._messageProcessingService?.Dispose();
                    this._httpServer?.Dispose();
                    this._serviceProvider?.Dispose();
                }

                this._isDisposed = true;
            }
        }

        /// <summary>
        /// An empty or whitespace environment argument keeps the default; a name matching a
        /// ServerEnvironment member, ignoring case, selects that configuration; anything else logs
        /// an error and keeps the default.
        /// </summary>
        private HostConfig GetHostConfig()
        {
            var hostConfig = HostConfig.Default;
            var environmentString = this._applicationInformation.GetApplicationEnvironment();
            if (String.IsNullOrWhiteSpace(environmentString))
            {
                this._logger.Info($"Using default environment '{hostConfig.Environment}'");
            }
            else
            {
                if (Enum.TryParse(environmentString, true, out ServerEnvironment serverEnvironment))
                {
                    this._logger.Info($"Setting the environment to '{serverEnvironment}'");
                    hostConfig = HostConfig.Get(serverEnvironment);
                }
                else
                {
                    this._logger.Error($"Unsupported environment '{environmentString}' requested. " +
                                       $"Defaulting to '{hostConfig.Environment}'");
                }
            }

            return hostConfig;
        }

        /// <summary>
        /// Builds a new container on each Start and disposes any previous one first. The instances
        /// made in the constructor are registered as singletons, shared by the whole container.
        /// Scoped services such as the device, its settings, claim and server wrapper get one
        /// instance per scope created from it. IServiceProvider is registered as scoped, so a
        /// service in a scope receives that scope's provider.
        /// </summary>
        private ServiceProvider Configure()
        {
            this._serviceProvider?.Dispose();

            return new ServiceCollection()
                                  .AddSingleton(this._applicationSettings)
                                  .AddSingleton(this._applicationInformation)
                                  .AddSingleton(this._logger)
                                  .AddSingleton<IHostConfig>(this._hostConfig)
                                  .AddSingleton(this._proxyConfiguration)

                                  .AddSingleton<GeneralMessageProcessor>()
                                  .AddSingleton<MessageProcessingService>()
                                  .AddScoped<DeviceMessageProcessor>()

                                  .AddSingleton<HttpServer>()
                                  .AddSingleton<MessageSerializer>()

                                  .AddSingleton<IInternetConnectionStatusProvider, InternetConnectionStatusProvider>()
                                  .AddSingleton<ISettingsManager, SettingsManager>()
                                  .AddSingleton<IFileSaver, FileSaver>()
                                  .AddScoped<IServiceProvider>(sp => sp)
                                  .AddScoped<IExperimentManager, ExperimentManager>()
                                  .AddScoped<ISnapshotManager, SnapshotManager>()
                                  .AddScoped<IReactiveDevice, ReactiveDevice>()
                                  .AddScoped<IDeviceSettings, DeviceSettings>()
                                  .AddScoped<IDeviceConfiguration, DeviceConfiguration>()
                                  .AddScoped<IDeviceClaim, DeviceClaim>()
                                  .AddSingleton<IDeviceManager, DeviceManager>()
                                  .AddScoped<IServerWrapperLux, ServerWrapperLux>()

                                  .AddScoped<SleepManager>()

                                  .BuildServiceProvider();
        }
    }
}
