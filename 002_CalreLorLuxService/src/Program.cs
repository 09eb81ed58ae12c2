/*
 * Runs LuxService under Topshelf as a Windows service that starts automatically under the local
 * system account. Values given with the arg command-line option are collected into a list that is
 * passed to the service's constructor, and the host's start and stop map to Start and Stop. After
 * a crash the service is restarted at once, and the Topshelf exit code becomes the process exit
 * code.
 */
using System;
using Topshelf;

namespace CalreLor.LuxService
{
    using System.Collections.Generic;
    using System.Reflection;

    public static class Program
    {
        private const String ServiceDisplayName = "CalreLor Lux Service";

        [STAThread]
        public static Int32 Main()
        {
            var exitCode = HostFactory.Run(
                hostConfigurator =>
                {
                    // The same list instance is captured by ConstructUsing, so values added while
                    // the command line is parsed reach the service constructor.
                    var commandlineArgs = new List<String>();

                    hostConfigurator.AddCommandLineDefinition("arg",
                        arg => { commandlineArgs.Add(arg); });

                    hostConfigurator.Service<LuxService>(serviceConfigurator =>
                    {
                        serviceConfigurator.ConstructUsing(settings => new LuxService(commandlineArgs));
                        serviceConfigurator.WhenStarted(service => service.Start());
                        serviceConfigurator.WhenStopped(service => service.Stop());
                    });

                    hostConfigurator.SetServiceName(Assembly.GetExecutingAssembly().GetName().Name);
                    hostConfigurator.SetDescription(ServiceDisplayName);
                    hostConfigurator.SetDisplayName(ServiceDisplayName);
                    hostConfigurator.RunAsLocalSystem();
                    hostConfigurator.StartAutomatically();
                    hostConfigurator.EnableServiceRecovery(recoveryConfig =>
                    {
                        recoveryConfig.RestartService(0);
                        recoveryConfig.RestartService(0);
                        recoveryConfig.RestartService(0);
                        recoveryConfig.OnCrashOnly();
                        recoveryConfig.SetResetPeriod(1);
                    });
                });

            // Run returns an enum; converting it by its own type code and casting gives its
            // numeric value.
            var exitCodeValue = (Int32) Convert.ChangeType(exitCode, exitCode.GetTypeCode());
            Environment.ExitCode = exitCodeValue;
            return exitCodeValue;
        }
    }
}
