// Stand-in for Topshelf, the Windows service host: runs the service in the console. It applies the
// "-name:value" (or "-name value") command-line definitions, constructs the service, starts it, waits
// for Ctrl+C or SIGTERM, stops it and returns the exit code. Install and recovery settings do nothing.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Topshelf.HostConfigurators;
using Topshelf.Runtime;
using Topshelf.ServiceConfigurators;

namespace Topshelf
{
    public enum TopshelfExitCode
    {
        Ok = 0,
        AbnormalExit = 1067
    }

    public interface ServiceRecoveryConfigurator
    {
        ServiceRecoveryConfigurator RestartService(int delayInMinutes);
        void OnCrashOnly();
        ServiceRecoveryConfigurator SetResetPeriod(int days);
    }

    public static class HostFactory
    {
        public static TopshelfExitCode Run(Action<HostConfigurator> configureCallback)
        {
            var host = new ConsoleHost();
            configureCallback(host);
            return host.Run(Environment.GetCommandLineArgs());
        }
    }

    internal class ConsoleHost : HostConfigurator, HostSettings, ServiceRecoveryConfigurator
    {
        private readonly Dictionary<string, Action<string>> _definitions = new Dictionary<string, Action<string>>(StringComparer.OrdinalIgnoreCase);
        private Func<TopshelfExitCode> _runService;

        public string ServiceName { get; private set; }

        public void AddCommandLineDefinition(string name, Action<string> callback) => _definitions[name] = callback;
        public void SetServiceName(string name) => ServiceName = name;
        public void SetDescription(string description) { }
        public void SetDisplayName(string name) { }
        public HostConfigurator RunAsLocalSystem() => this;
        public HostConfigurator StartAutomatically() => this;

        public HostConfigurator EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configureCallback)
        {
            configureCallback(this);
            return this;
        }

        public ServiceRecoveryConfigurator RestartService(int delayInMinutes) => this;
        public void OnCrashOnly() { }
        public ServiceRecoveryConfigurator SetResetPeriod(int days) => this;

        public HostConfigurator Service<T>(Action<ServiceConfigurator<T>> configureCallback) where T : class
        {
            var service = new ServiceConfiguratorImpl<T>();
            configureCallback(service);
            _runService = () => service.Run(this);
            return this;
        }

        public TopshelfExitCode Run(string[] commandLine)
        {
            // commandLine[0] is the program itself.
            for (var i = 1; i < commandLine.Length; i++)
            {
                var arg = commandLine[i];
                // A bare word such as install or uninstall is skipped in this stub, so it always
                // runs the service in the console, where Topshelf would carry out that command.
                if (!arg.StartsWith("-"))
                {
                    continue;
                }
                var separator = arg.IndexOf(':');
                var name = separator < 0 ? arg.Substring(1) : arg.Substring(1, separator - 1);
                var value = separator >= 0 ? arg.Substring(separator + 1) : i + 1 < commandLine.Length ? commandLine[++i] : string.Empty;
                if (_definitions.TryGetValue(name, out var callback))
                {
                    callback(value);
                }
            }
            return _runService?.Invoke() ?? TopshelfExitCode.AbnormalExit;
        }
    }

    internal class ServiceConfiguratorImpl<T> : ServiceConfigurator<T> where T : class
    {
        private ServiceFactory<T> _factory;
        private Action<T> _start, _stop;

        public void ConstructUsing(ServiceFactory<T> serviceFactory) => _factory = serviceFactory;
        public ServiceConfigurator<T> WhenStarted(Action<T> callback) { _start = callback; return this; }
        public ServiceConfigurator<T> WhenStopped(Action<T> callback) { _stop = callback; return this; }

        public TopshelfExitCode Run(HostSettings settings)
        {
            var stopRequested = new ManualResetEventSlim();
            Action<PosixSignalContext> onSignal = context =>
            {
                context.Cancel = true;
                stopRequested.Set();
            };
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal))
            {
                // An exception from the factory or from the start or stop callback escapes
                // HostFactory.Run in this stub, where Topshelf catches it and returns an error
                // exit code.
                var service = _factory(settings);
                _start?.Invoke(service);
                Console.WriteLine($"{settings.ServiceName} is running; press Ctrl+C to stop.");
                stopRequested.Wait();
                _stop?.Invoke(service);
            }
            return TopshelfExitCode.Ok;
        }
    }
}

namespace Topshelf.HostConfigurators
{
    public interface HostConfigurator
    {
        void AddCommandLineDefinition(string name, Action<string> callback);
        void SetServiceName(string name);
        void SetDescription(string description);
        void SetDisplayName(string name);
        HostConfigurator RunAsLocalSystem();
        HostConfigurator StartAutomatically();
        HostConfigurator EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configureCallback);
        HostConfigurator Service<T>(Action<ServiceConfigurators.ServiceConfigurator<T>> configureCallback) where T : class;
    }
}

namespace Topshelf.ServiceConfigurators
{
    public interface ServiceConfigurator<T> where T : class
    {
        void ConstructUsing(Runtime.ServiceFactory<T> serviceFactory);
        ServiceConfigurator<T> WhenStarted(Action<T> callback);
        ServiceConfigurator<T> WhenStopped(Action<T> callback);
    }
}

namespace Topshelf.Runtime
{
    public interface HostSettings
    {
        string ServiceName { get; }
    }

    public delegate T ServiceFactory<T>(HostSettings settings) where T : class;
}
