// Stand-in for Topshelf (not served here): the members the service's Main calls. HostFactory.Run
// runs the service in the console: it constructs and starts it, waits for Control+C (SIGINT) or
// SIGTERM, and stops it. The recovery, run-as and start-mode settings are install-time settings
// that a console run does not use.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Topshelf
{
    /// <summary>
    /// Only the two codes this stub returns exist here; Topshelf's own enum has further codes for
    /// install and service-control failures.
    /// </summary>
    public enum TopshelfExitCode
    {
        Ok = 0,
        AbnormalExit = 1
    }

    public static class HostFactory
    {
        /// <summary>
        /// Always runs the service in the console, whatever the command line holds. Topshelf itself
        /// reads verbs such as install, uninstall, start and stop from the command line.
        /// </summary>
        public static TopshelfExitCode Run(Action<HostConfigurator> configure)
        {
            var configurator = new HostConfigurator();
            configure(configurator);
            return configurator.RunService(configurator);
        }
    }

    public class HostConfigurator
    {
        internal Action<string> Info = Console.WriteLine;
        internal Action<Exception, string> Error = (ex, message) => Console.Error.WriteLine(message + ": " + ex);
        internal string ServiceName = "service";
        internal Func<HostConfigurator, TopshelfExitCode> RunService;

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            RunService = service.Run;
        }

        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure) => configure(new ServiceRecoveryConfigurator());

        public void RunAsPrompt()
        {
        }

        public void StartAutomatically()
        {
        }

        public void SetServiceName(string name) => ServiceName = name;

        public void SetDisplayName(string name)
        {
        }

        public void SetDescription(string description)
        {
        }
    }

    public class ServiceRecoveryConfigurator
    {
        public ServiceRecoveryConfigurator RestartService(int delayInMinutes) => this;
    }

    public class ServiceConfigurator<T> where T : class
    {
        Func<T> _factory;
        Action<T> _start;
        Action<T> _stop;

        public void ConstructUsing(Func<T> factory) => _factory = factory;

        public void WhenStarted(Action<T> start) => _start = start;

        public void WhenStopped(Action<T> stop) => _stop = stop;

        internal TopshelfExitCode Run(HostConfigurator host)
        {
            T service;
            try
            {
                host.Info($"Starting {host.ServiceName}");
                service = _factory();
                _start(service);
            }
            catch (Exception ex)
            {
                host.Error(ex, $"The {host.ServiceName} service failed to start");
                return TopshelfExitCode.AbnormalExit;
            }

            using (var stopRequested = new ManualResetEventSlim())
            {
                Action<PosixSignalContext> requestStop = context =>
                {
                    context.Cancel = true;
                    stopRequested.Set();
                };
                using (PosixSignalRegistration.Create(PosixSignal.SIGINT, requestStop))
                using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, requestStop))
                {
                    host.Info($"The {host.ServiceName} service is now running, press Control+C to exit.");
                    stopRequested.Wait();
                }
            }

            host.Info($"Stopping the {host.ServiceName} service");
            _stop(service);
            host.Info($"The {host.ServiceName} service has stopped.");
            return TopshelfExitCode.Ok;
        }
    }
}
