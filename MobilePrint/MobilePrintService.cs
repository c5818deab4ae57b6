/*
 * Topshelf service that builds a Windsor container on each Start and runs three setup steps in
 * order: load local configuration, create the spool folder, register configuration components. If
 * all three pass, a background task connects through the resolved authenticator and initializes
 * the remote configuration. It then sets the process-wide TLS protocols and installs this
 * assembly's components under a deferred-start facility. Start returns before that task ends, so a
 * connection or startup failure surfaces later through StopWithError. CleanupOnStop disposes the
 * container.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Castle.Facilities.Startable;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Castle.Windsor.Installer;
using Common;
using Configuration;
using NLog;
using RemoteProxies;
using Topshelf;

namespace MobilePrint
{
    public class MobilePrintService : GracefullyStoppableServiceBase, IContainerAccessor
    {
        private MpsConfiguration mpsConfiguration;
        private HostControlWithErrorTracking hostControlWithErrorTracking;

        public IWindsorContainer Container { get; private set; }

        /// <summary>
        /// Limits version logging to the first Start on this instance, since the host may call
        /// Start again.
        /// </summary>
        private bool isFirstRun = true;

        /// <summary>
        /// The five-second value is passed at construction; InitializeLocalConfiguration later sets
        /// gracefulServiceStopTimeout from configuration.
        /// </summary>
        public MobilePrintService(IErrorTracker errorTracker) : base(
            errorTracker,
            "TorleTec Mobile Print Server",
            TimeSpan.FromSeconds(5),
            new EnvironmentExitServiceTerminator())
        {
        }

        public override bool Start(HostControl hostControl)
        {
            logger.Info("Starting to initialize the service...");

            hostControlWithErrorTracking = new HostControlWithErrorTracking(hostControl, errorTracker);

            LogEnvironmentDetailsInFirstRun();

            Container = new WindsorContainer();

            // Registered before any component is installed or resolved, so the extra encodings are
            // available to all of them.
            Encoding.RegisterProvider(new AdditionalEncodingProvider());

            // The && chain short-circuits: if the configuration fails to load, the spool folder is
            // not created and nothing is registered, and Start returns false.
            bool isInstalled = InitializeLocalConfiguration()
                               && CreateSpoolDirectory()
                               && InstallConfiguration(hostControlWithErrorTracking);

            if (!isInstalled)
            {
                return false;
            }

            // The service reports as started at once; the connection result arrives later through
            // hostControl.
            StartWhenConnected(hostControlWithErrorTracking);

            logger.Info("Service started successfully.");

            return true;
        }

        protected override void CleanupOnStop()
        {
            // The null check makes a repeated CleanupOnStop, or one before any Start, a no-op.
            Container?.Dispose();
            Container = null;
        }

        private void LogEnvironmentDetailsInFirstRun()
        {
            if (!isFirstRun)
            {
                return;
            }

            Assembly assembly = Assembly.GetExecutingAssembly();
            FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(assembly.Location);
            string version = fileVersion.FileVersion;

            logger.Info($"Service version : {version}");
            logger.Info($"Target framework : .NET {assembly.ImageRuntimeVersion}");

            isFirstRun = false;
        }

        private bool InitializeLocalConfiguration()
        {
            try
            {
                mpsConfiguration = new MpsConfiguration("MobilePrint.exe.config", "conf/controllerIPs.config");
                // Overrides the stop timeout with the configured value, converted from seconds.
                gracefulServiceStopTimeout = TimeSpan.FromSeconds(mpsConfiguration.ErrorRecoverySettings.GracefulServiceStopTimeoutSeconds);
                return true;
            }
            catch (Exception e)
            {
                LogToEventLog("Error occurred during loading local mpsConfiguration", e, LogLevel.Error, EventLogEntryType.Error);
                return false;
            }
        }

        private bool CreateSpoolDirectory()
        {
            string spoolDirectory = mpsConfiguration.SpoolPath;

            try
            {
                // CreateDirectory also succeeds when the folder already exists.
                System.IO.Directory.CreateDirectory(spoolDirectory);
                logger.Debug($"Assembly spool directory [{spoolDirectory}] was created.");
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Failed to create assembly spool directory [{spoolDirectory}].");
                return false;
            }
        }

        private bool InstallConfiguration(IHostControlWithErrorTracking hostControl)
        {
            try
            {
                logger.Debug("Installing Configuration in container.");

                Container.Register(Component.For<IHostControlWithErrorTracking>().Instance(hostControl));
                Container.Register(Component.For<MpsConfiguration>().Instance(mpsConfiguration));
                Container.Register(Component.For<SafeQConfiguration>());
                Container.Register(Component.For<IConfiguration>().ImplementedBy<Configuration.Configuration>());
                // Runs the Windsor installers of the assembly that defines IPrintServer, after the
                // configuration instances they may depend on are registered.
                Container.Install(FromAssembly.Containing<IPrintServer>());

                logger.Debug("Configuration successfully installed in container.");

                return true;
            }
            catch (Exception e)
            {
                LogToEventLog("Error during installing Configuration in container.", e, LogLevel.Error, EventLogEntryType.Error);

                return false;
            }
        }

        private void StartWhenConnected(IHostControlWithErrorTracking hostControl)
        {
            // Fire-and-forget task; every exception is caught inside it and turned into
            // StopWithError, so none goes unobserved.
            Task.Run(async () =>
            {
                logger.Debug("Connecting to SafeQ.");

                try
                {
                    var authenticator = Container.Resolve<IAuthenticator>();

                    if (authenticator.Connect())
                    {
                        logger.Debug("Connected to SafeQ, starting MobilePrint.");

                        var configuration = Container.Resolve<IConfiguration>();
                        // Must finish before SecurityProtocols is read and before components that
                        // use the configuration are installed.
                        await configuration.Initialize().ConfigureAwait(false);

                        logger.Debug($"Configuring cryptographic protocols: [{configuration.SecurityProtocols}]");
                        // ServicePointManager.SecurityProtocol is process-wide and applies to
                        // later outgoing connections.
                        ServicePointManager.SecurityProtocol = SecurityProtocolsHelper.Parse(configuration.SecurityProtocols);

                        // DeferredStart holds back starting startable components until the
                        // following Install completes.
                        Container.AddFacility<StartableFacility>(f => f.DeferredStart());
                        Container.Install(FromAssembly.Containing<MobilePrintService>());

                        logger.Info("MobilePrint started successfully.");
                    }
                    else
                    {
                        logger.Error("Cannot connect to SafeQ, stopping service.");
                        // A false result from Connect stops the host with an error instead of
                        // leaving it running without its components.
                        hostControl.StopWithError();
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "Error when starting MobilePrint.");
                    hostControl.StopWithError();
                }
            });
        }
    }
}
