/*
 * Supplies configuration from the first configured print server whose web endpoint answers, trying
 * servers in list order.
 */
using System.Collections.Generic;
using System.Linq;
using Contracts;
using Configuration;
using NLog;

namespace RemoteProxies
{
    internal class RestProxy : IConfigurationProvider
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly List<RestConnection> connections;

        /// <summary>
        /// One REST connection per configured print server, kept in configuration order at the
        /// start.
        /// </summary>
        public RestProxy(MpsConfiguration configuration)
        {
            connections = configuration.PrintServers.Select(ps => new RestConnection(ps.IpAddress, ps.WebPort, ps.Secure)).ToList();
        }

        /// <summary>
        /// Returns the first non-null configuration, or null when every server fails.
        /// </summary>
        public Dictionary<string, string> GetConfiguration()
        {
            // Simple loop instead of LINQ because we need mutable list of connections
            for (int i = 0; i < connections.Count; i++)
            {
                var connection = connections[i];
                var result = connection.GetConfiguration();
                if (result != null)
                {
                    ReorderConnections(connection);
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// Moves the working connection to the front so the next call tries it first, e.g. A fails
        /// and B answers turns A, B, C into B, A, C.
        /// </summary>
        private void ReorderConnections(RestConnection connection)
        {
            if (connection == connections[0])
                return;
            connections.Remove(connection);
            connections.Insert(0, connection);
            logger.Info("Connection to SafeQ configuration was changed to [{0}]", connection);
        }
    }
}
