// Stand-in for Topshelf's console host: starts the service, waits for Ctrl+C (SIGINT) or
// HostControl.Stop(), then stops the service once. Restart() stops and starts the same instance.
// Under Mono, SIGINT and SIGTERM are caught by UnixSignalWatcher (CancelKeyPress fires there only
// on a terminal).
using System;
using System.Threading;

namespace Topshelf
{
    internal class ConsoleRunHost : HostControl
    {
        private readonly HostConfigurator configurator;
        private readonly object sync = new object();
        private readonly ManualResetEvent requested = new ManualResetEvent(false);
        private bool stopRequested;
        private bool restartRequested;

        public ConsoleRunHost(HostConfigurator configurator)
        {
            this.configurator = configurator;
        }

        public void RequestAdditionalTime(TimeSpan timeRemaining)
        {
            HostFactory.Log("Additional time requested: " + timeRemaining);
        }

        public void Stop()
        {
            lock (sync)
            {
                if (!stopRequested)
                {
                    HostFactory.Log("Stop requested.");
                }

                stopRequested = true;
                requested.Set();
            }
        }

        public void Restart()
        {
            lock (sync)
            {
                HostFactory.Log("Restart requested.");
                restartRequested = true;
                requested.Set();
            }
        }

        public TopshelfExitCode Run()
        {
            if (configurator.ServiceFactory == null)
            {
                HostFactory.Log("No service was configured.");
                return TopshelfExitCode.AbnormalExit;
            }

            ServiceControl service;
            try
            {
                service = configurator.ServiceFactory();
            }
            catch (Exception e)
            {
                HostFactory.Log("Creating the service failed: " + e);
                return TopshelfExitCode.AbnormalExit;
            }

            Console.CancelKeyPress += OnCancelKeyPress;
            UnixSignalWatcher signalWatcher = UnixSignalWatcher.TryStart(OnUnixSignal);
            try
            {
                while (true)
                {
                    TopshelfExitCode? startFailure = StartService(service);
                    if (startFailure != null)
                    {
                        return startFailure.Value;
                    }

                    requested.WaitOne();

                    bool restart;
                    lock (sync)
                    {
                        // A stop wins over a restart asked for at the same time.
                        restart = restartRequested && !stopRequested;
                        restartRequested = false;
                        if (!stopRequested)
                        {
                            requested.Reset();
                        }
                    }

                    TopshelfExitCode? stopFailure = StopService(service);
                    if (stopFailure != null)
                    {
                        return stopFailure.Value;
                    }

                    if (!restart)
                    {
                        return TopshelfExitCode.Ok;
                    }
                }
            }
            finally
            {
                signalWatcher?.Dispose();
                Console.CancelKeyPress -= OnCancelKeyPress;
            }
        }

        private TopshelfExitCode? StartService(ServiceControl service)
        {
            HostFactory.Log($"Starting {configurator.ServiceName}.");
            try
            {
                if (!service.Start(this))
                {
                    HostFactory.Log($"{configurator.ServiceName} did not start (Start returned false).");
                    return TopshelfExitCode.ServiceControlRequestFailed;
                }
            }
            catch (Exception e)
            {
                HostFactory.Log($"Starting {configurator.ServiceName} failed: {e}");
                return TopshelfExitCode.AbnormalExit;
            }

            HostFactory.Log($"{configurator.ServiceName} started; press Ctrl+C to stop.");
            return null;
        }

        private TopshelfExitCode? StopService(ServiceControl service)
        {
            HostFactory.Log($"Stopping {configurator.ServiceName}.");
            try
            {
                if (!service.Stop(this))
                {
                    HostFactory.Log($"{configurator.ServiceName} did not stop cleanly (Stop returned false).");
                    return TopshelfExitCode.ServiceControlRequestFailed;
                }
            }
            catch (Exception e)
            {
                HostFactory.Log($"Stopping {configurator.ServiceName} failed: {e}");
                return TopshelfExitCode.AbnormalExit;
            }

            HostFactory.Log($"{configurator.ServiceName} stopped.");
            return null;
        }

        private void OnCancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            lock (sync)
            {
                // The first Ctrl+C stops the service; a second one while it is stopping ends the
                // process at once.
                if (stopRequested)
                {
                    HostFactory.Log("Ctrl+C again: exiting without waiting for the stop.");
                    return;
                }

                e.Cancel = true;
            }

            HostFactory.Log("Ctrl+C received.");
            Stop();
        }

        private void OnUnixSignal(string signalName)
        {
            bool again;
            lock (sync)
            {
                again = stopRequested;
            }

            // As with Ctrl+C, a second signal while the service is stopping ends the process.
            if (again)
            {
                HostFactory.Log(signalName + " again: exiting without waiting for the stop.");
                Environment.Exit((int)TopshelfExitCode.AbnormalExit);
            }

            HostFactory.Log(signalName + " received.");
            Stop();
        }
    }
}
