// Stand-in for the Ymq messaging library: the interfaces its callers use and the reply of a
// request (how it ended, and the deserialized reply when it succeeded).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ymq
{
    public interface IYmq
    {
        /// <summary>Gives "tcp://host:port".</summary>
        string FormatServerAddress(string host, int port, Protocol protocol);

        /// <summary>
        /// A client for a group of equivalent servers; it talks to one of them at a time.
        /// addressChanged gets the address reached on each (re)connect. connectionLost gets, when
        /// an established connection drops, a task that reconnects (true when reconnected).
        /// keepTryingToConnect makes Connect try the addresses until one answers.
        /// </summary>
        IClientCluster CreateClientCluster(string[] addresses, Action<string> addressChanged,
            bool keepTryingToConnect, Action<Task<bool>> connectionLost);
    }

    public interface IClientCluster
    {
        /// <summary>Tries the addresses in turn; true when one was reached.</summary>
        Task<bool> Connect();

        /// <summary>
        /// Sends a request and waits up to the timeout (Timeout.InfiniteTimeSpan waits for ever).
        /// An error reply from the server faults the task with the server's message.
        /// </summary>
        Task<RequestReply<TReply>> TryRequest<TRequest, TReply>(string method, TRequest body, TimeSpan timeout);

        /// <summary>Replaces the addresses used on the next (re)connect.</summary>
        void UpdateServerAddresses(IEnumerable<string> addresses);

        /// <summary>Closes the connection and stops reconnecting.</summary>
        void Disconnect();
    }

    public class RequestReply<TReply>
    {
        public RequestResult Result { get; }
        public TReply Reply { get; }

        public RequestReply(RequestResult result, TReply reply)
        {
            Result = result;
            Reply = reply;
        }
    }
}
