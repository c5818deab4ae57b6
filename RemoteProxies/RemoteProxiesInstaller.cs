/*
 * Registers the remote proxies in a Castle Windsor container, choosing a wiring from the
 * configured version. Above 5.0 it registers IYmq with connection settings and optional
 * certificate security, ControllerProxy for configuration and authentication, and SpoolerProxy
 * over SpoolerConnection for printing. Otherwise RestProxy supplies configuration and
 * ClientProtocolProxy handles both authentication and printing. The file wrapper and accessor are
 * registered in both cases.
 */
using System;
using System.Net.NetworkInformation;
using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.Resolvers.SpecializedResolvers;
using Castle.MicroKernel.SubSystems.Configuration;
using Configuration;
using Ymq;

namespace RemoteProxies
{
    public class RemoteProxiesInstaller : IWindsorInstaller
    {
        public void Install(Castle.Windsor.IWindsorContainer container, IConfigurationStore store)
        {
            // MpsConfiguration must already be registered, since it is resolved before anything
            // here.
            var configuration = container.Resolve<MpsConfiguration>();

            container.Register(Component.For<IFileSystemWrapper>().ImplementedBy<FileSystemWrapper>());
            container.Register(Component.For<IFileAccessor>().ImplementedBy<FileAccessor>());            

            // A version of exactly 5.0 falls into the else branch.
            if (configuration.Version > (decimal)5.0)
            {
                // IYmq.
                SecuritySettings security = null;
                if (configuration.Communicator.Encryption != Encryption.None)
                {
                    security = new SecuritySettings(
                        configuration.Communicator.CertificateThumbprint,
                        configuration.Communicator.CertificateStore,
                        configuration.Communicator.ValidateServerCertificateHost,
                        configuration.Communicator.Encryption);
                }

                // One settings value, with one random peer name, is handed to IYmq for the
                // container's lifetime.
                var connectionSettings = new ConnectionSettings(GetPeerName(), "MobilePrint", security,
                    configuration.Communicator.ConnectionLostTimeout);

                container.Register(
                    Component.For<IYmq>()
                        .ImplementedBy<Ymq.Ymq>()
                        .DependsOn(Dependency.OnValue<ConnectionSettings>(connectionSettings)));

                // Controller.
                container.Register(Component.For<Configuration.IConfigurationProvider, IAuthenticator>()
                    .ImplementedBy<ControllerProxy>());

                // Spooler.
                container.Register(Component.For<ISpoolerConnection>().ImplementedBy<SpoolerConnection>());
                container.Register(Component.For<IPrintServer>().ImplementedBy<SpoolerProxy>());
            }
            else
            {
                container.Register(
                    Component.For<Configuration.IConfigurationProvider>().ImplementedBy<RestProxy>());
                container.Register(
                    Component.For<IAuthenticator, IPrintServer>()
                        .ImplementedBy<ClientProtocolProxy>());
            }
        }

        private static string GetPeerName()
        {
            string hostname = "";
            try
            {
                // If the host name cannot be read, the peer name is "MPS-" followed directly by
                // the GUID.
                hostname = IPGlobalProperties.GetIPGlobalProperties().HostName + "-";
            }
            catch
            {
            }

            return $"MPS-{hostname}{Guid.NewGuid()}";
        }
    }
}
