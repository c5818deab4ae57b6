// Stand-in for Topshelf's host and recovery configurators: the service factory is kept for the
// console host; the other settings are only accepted and written to the console, one line each.
using System;
using System.Collections.Generic;

namespace Topshelf
{
    public class HostConfigurator
    {
        internal Func<ServiceControl> ServiceFactory { get; private set; }

        internal string ServiceName { get; private set; } = "service";

        public HostConfigurator Service<T>(Func<T> serviceFactory)
            where T : class, ServiceControl
        {
            if (serviceFactory == null)
            {
                throw new ArgumentNullException(nameof(serviceFactory));
            }

            ServiceFactory = () => serviceFactory();
            HostFactory.Log("Service type: " + typeof(T).FullName);
            return this;
        }

        /// <summary>
        /// Only logged here. In Topshelf this sets the account that the installed Windows service
        /// runs under.
        /// </summary>
        public HostConfigurator RunAsLocalSystem()
        {
            HostFactory.Log("Run as: local system (ignored, runs as the current user in the console)");
            return this;
        }

        public HostConfigurator SetDisplayName(string displayName)
        {
            HostFactory.Log("Display name: " + displayName);
            return this;
        }

        public HostConfigurator SetServiceName(string serviceName)
        {
            ServiceName = serviceName;
            HostFactory.Log("Service name: " + serviceName);
            return this;
        }

        public HostConfigurator SetDescription(string description)
        {
            HostFactory.Log("Description: " + description);
            return this;
        }

        /// <summary>
        /// In Topshelf, recovery settings are applied to the Windows service when it is installed.
        /// Here the callback runs only so that its settings can be described in one log line.
        /// </summary>
        public HostConfigurator EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configureCallback)
        {
            var recovery = new ServiceRecoveryConfigurator();
            configureCallback?.Invoke(recovery);
            HostFactory.Log("Service recovery (not applied in the console): " + recovery.Describe());
            return this;
        }
    }

    public class ServiceRecoveryConfigurator
    {
        private bool onCrashOnly;
        private readonly List<int> restartDelays = new List<int>();

        public ServiceRecoveryConfigurator OnCrashOnly()
        {
            onCrashOnly = true;
            return this;
        }

        public ServiceRecoveryConfigurator RestartService(int delayInMinutes)
        {
            restartDelays.Add(delayInMinutes);
            return this;
        }

        internal string Describe()
        {
            string restarts = restartDelays.Count == 0
                ? "no restarts"
                : "restart after " + string.Join(", ", restartDelays) + " minute(s)";
            return restarts + (onCrashOnly ? ", on crash only" : "");
        }
    }
}
