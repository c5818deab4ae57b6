// Stand-in for the Ymq messaging library: the entry point that formats server addresses and
// creates client clusters speaking the line protocol of Wire over plain TCP.
using System;
using System.Threading.Tasks;

namespace Ymq
{
    public class Ymq : IYmq
    {
        private readonly ConnectionSettings settings;

        public Ymq(ConnectionSettings settings)
        {
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public string FormatServerAddress(string host, int port, Protocol protocol)
        {
            return Wire.FormatAddress(host, port);
        }

        public IClientCluster CreateClientCluster(string[] addresses, Action<string> addressChanged,
            bool keepTryingToConnect, Action<Task<bool>> connectionLost)
        {
            if (settings.Security != null && settings.Security.Encryption != Encryption.None)
            {
                throw new NotSupportedException(
                    $"Encryption [{settings.Security.Encryption}] is not available in this Ymq stand-in; use None.");
            }

            return new ClientCluster(settings, addresses, addressChanged, keepTryingToConnect, connectionLost);
        }
    }
}
