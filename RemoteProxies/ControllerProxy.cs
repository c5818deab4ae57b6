/*
 * Talks to a cluster of controller hosts through an IYmq client to fetch configuration and to
 * authenticate users by name or e-mail. Connect builds the cluster from the configured hosts and
 * port and blocks until the connect task completes. Cluster callbacks keep the state current: an
 * address change marks the proxy connected, records the endpoint and refreshes the host list from
 * the controller, while a lost connection clears IsConnected until reconnection ends. Each request
 * blocks the calling thread on its result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Configuration;
using Contracts;
using Ymq;
using NLog;

namespace RemoteProxies
{
    internal class ControllerProxy : IConfigurationProvider, IAuthenticator, IRemotePeerProxy
    {
        private readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Sent as the request argument of both ConfigurationService calls.
        /// </summary>
        private static readonly object configurationId = new {name = "MPS"};

        private readonly MpsConfiguration configuration;
        private readonly IYmq ymq;
        private IClientCluster client;

        /// <summary>
        /// Set only by ControllerAddressChanged, so it stays null until the cluster reports its
        /// first address.
        /// </summary>
        public Endpoint CurrentEndpoint { get; private set; }
        public bool IsConnected { get; private set; }

        public ControllerProxy(MpsConfiguration configuration, IYmq ymq)
        {
            this.configuration = configuration;
            this.ymq = ymq;
        }

        public bool Connect()
        {
            // One TCP address per configured controller host, all on the same ControllerPort.
            var addresses =
                configuration.Communicator.ControllerHosts
                    .Select(a => ymq.FormatServerAddress(a, configuration.Communicator.ControllerPort, Protocol.Tcp))
                    .ToArray();

            // Each Connect creates a new cluster and replaces the one held in client.
            client = ymq.CreateClientCluster(addresses, ControllerAddressChanged, false, ConnectionLost);

            logger.Debug($"Connecting to Controller on addresses [{string.Join(",", addresses)}].");

            // Blocks on the connect task; if that task faults, the error surfaces here as an
            // AggregateException.
            IsConnected = client.Connect().Result;
            return IsConnected;
        }

        /// <summary>
        /// An exception escaping an async void method would reach no caller, so everything after
        /// the state update is wrapped in try/catch.
        /// </summary>
        private async void ControllerAddressChanged(string address)
        {
            logger.Debug($"Controller address changed to [{address}].");

            // Any address change implies a live connection, so this also restores IsConnected
            // after ConnectionLost.
            IsConnected = true;
            CurrentEndpoint = Endpoint.Parse(address);

            try
            {
                // The controller's near roaming group replaces both the cluster's address list and
                // the configured hosts.
                var hosts = await GetControllerHosts().ConfigureAwait(false);

                client.UpdateServerAddresses(
                    hosts.Select(a => ymq.FormatServerAddress(a, configuration.Communicator.ControllerPort, Protocol.Tcp)));

                configuration.Communicator.UpdateControllerHosts(hosts);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to update Controller addresses.");
            }            
        }

        private async Task<IEnumerable<string>> GetControllerHosts()
        {
            var request = await client.TryRequest<object, IEnumerable<string>>(
                "ConfigurationService.getNearRoamingControllerIPs",
                configurationId, Timeout.InfiniteTimeSpan)
                .ConfigureAwait(false);


            // A non-success result becomes an exception, which ControllerAddressChanged logs,
            // leaving both host lists unchanged.
            if (request.Result != RequestResult.Success)
            {
                throw new ApplicationException("Could not load hosts of near roaming group from Controller.");
            }

            return request.Reply;
        }

        private void ConnectionLost(Task<bool> reconnecting)
        {
            // Stays false until the reconnect task completes; its bool result then decides
            // IsConnected.
            IsConnected = false;

            reconnecting.ContinueWith(connectionRestored =>
            {
                logger.Info($"Connection {(connectionRestored.Result ? "restored" : "not restored")}.");
                IsConnected = connectionRestored.Result;
            });
        }

        public Dictionary<string, string> GetConfiguration()
        {
            try
            {
                var request = client.TryRequest<object, Dictionary<string, string>>(
                    "ConfigurationService.getConfigurationAsMap",
                        configurationId, configuration.Communicator.ConnectionLostTimeout).Result;

                // Waits at most ConnectionLostTimeout; a non-success result gives null, the same
                // value as the no-configuration case.
                return request.Result == RequestResult.Success ? request.Reply : null;
            }
            catch (Exception ex)
            {
                // Only a message containing "no configuration", in any letter case, means the
                // controller has none; every other exception goes back to the caller.
                if (!ex.Message.ToLowerInvariant().Contains("no configuration"))
                {
                    throw;
                }

                logger.Trace($"Configuration was not provided by Controller - [{ex.Message}].");
                return null;
            }
        }

        public AuthenticationResult Authenticate(DocumentToPrint document)
        {
            // For e-mail sources, Username holds the address, and AuthenticateEmail may replace it
            // with the resolved login.
            if (document.Source == DocumentSourceType.Email)
            {
                return AuthenticateEmail(document);
            }

            return AuthenticateUserName(document);
        }

        private AuthenticationResult AuthenticateEmail(DocumentToPrint document)
        {
            var request = client.TryRequest<string, UsernameByEmail>(
                "UserService.loadOrCreateUserLoginByEmail",
                document.Username, configuration.Communicator.ConnectionLostTimeout).Result;

            // we failed to communicate with Controller
            if (request.Result != RequestResult.Success)
            {
                return AuthenticationResult.ConnectionFailure;
            }

            // username resolved from email
            if (request.Reply.Status == UsernameByEmail.ReplyStatus.UserFound)
            {
                var userName = request.Reply.UserName;
                logger.Info($"Username found for email [{document.Username}]. Using [{userName}] for next processing.");
                // Later steps, such as the job info SpoolerProxy sends, then use the resolved
                // login instead of the address.
                document.Username = userName;
            }

            // The reply decides the result whether or not a user name was found.
            return request.Reply.AuthenticationResult;
        }

        private AuthenticationResult AuthenticateUserName(DocumentToPrint document)
        {
            var request = client.TryRequest<string, bool>(
                "UserService.checkUserExists",
                document.Username, configuration.Communicator.ConnectionLostTimeout).Result;

            // we failed to communicate with controller
            if (request.Result != RequestResult.Success)
            {
                return AuthenticationResult.ConnectionFailure;
            }

            // username does not exist
            if (!request.Reply)
            {
                return AuthenticationResult.Refused;
            }

            return AuthenticationResult.Accepted;
        }

        public void Disconnect()
        {
            // The null check covers a Disconnect made before Connect has created the cluster.
            client?.Disconnect();
        }
    }
}
