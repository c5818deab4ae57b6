// Stand-in for Topshelf's HostFactory: configures the service and runs it in the console until
// Ctrl+C (SIGINT) or HostControl.Stop(). Installing a Windows service is not rebuilt.
using System;

namespace Topshelf
{
    public static class HostFactory
    {
        public static TopshelfExitCode Run(Action<HostConfigurator> configureCallback)
        {
            if (configureCallback == null)
            {
                throw new ArgumentNullException(nameof(configureCallback));
            }

            var configurator = new HostConfigurator();
            configureCallback(configurator);

            var host = new ConsoleRunHost(configurator);
            return host.Run();
        }

        internal static void Log(string message)
        {
            Console.WriteLine("Topshelf: " + message);
        }
    }
}
