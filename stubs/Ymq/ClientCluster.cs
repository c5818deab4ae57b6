// Stand-in for the Ymq messaging library: the client of a group of servers. It keeps one TCP
// connection to the first address that answers, matches replies to requests by id, and when the
// connection drops it reconnects, trying the addresses in turn (see Wire for the line format).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Ymq
{
    internal class ClientCluster : IClientCluster
    {
        private const int minimumReconnectRounds = 3;
        private static readonly TimeSpan retryDelay = TimeSpan.FromMilliseconds(250);
        private static readonly TimeSpan backgroundRetryDelay = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan defaultConnectTimeout = TimeSpan.FromSeconds(5);

        private readonly ConnectionSettings settings;
        private readonly Action<string> addressChanged;
        private readonly bool keepTryingToConnect;
        private readonly Action<Task<bool>> connectionLost;
        private readonly object sync = new object();
        private readonly object connectSync = new object();
        private readonly ConcurrentDictionary<long, PendingRequest> pending = new ConcurrentDictionary<long, PendingRequest>();

        private string[] addresses;
        private Connection current;
        private bool disconnected;
        private CancellationTokenSource stopping = new CancellationTokenSource();
        private long lastId;

        public ClientCluster(ConnectionSettings settings, string[] addresses, Action<string> addressChanged,
            bool keepTryingToConnect, Action<Task<bool>> connectionLost)
        {
            this.settings = settings;
            this.addresses = (addresses ?? new string[0]).ToArray();
            this.addressChanged = addressChanged;
            this.keepTryingToConnect = keepTryingToConnect;
            this.connectionLost = connectionLost;
        }

        public Task<bool> Connect()
        {
            CancellationToken token;
            lock (sync)
            {
                if (disconnected)
                {
                    disconnected = false;
                    stopping = new CancellationTokenSource();
                }

                token = stopping.Token;
            }

            return Task.Run(async () =>
            {
                while (true)
                {
                    if (TryConnectOnce(token))
                    {
                        return true;
                    }

                    if (!keepTryingToConnect || !await DelayUnlessStopped(retryDelay, token).ConfigureAwait(false))
                    {
                        return false;
                    }
                }
            });
        }

        public Task<RequestReply<TReply>> TryRequest<TRequest, TReply>(string method, TRequest body, TimeSpan timeout)
        {
            Connection connection;
            lock (sync)
            {
                connection = current;
            }

            if (connection == null)
            {
                return Task.FromResult(new RequestReply<TReply>(RequestResult.NotConnected, default(TReply)));
            }

            string line;
            var id = Interlocked.Increment(ref lastId);
            try
            {
                line = Wire.FormatRequest(new Wire.Request { Id = id, Method = method, Body = Wire.ToJson(body) });
            }
            catch (Exception ex)
            {
                var failed = new TaskCompletionSource<RequestReply<TReply>>();
                failed.SetException(ex);
                return failed.Task;
            }

            var completion = new TaskCompletionSource<RequestReply<TReply>>(TaskCreationOptions.RunContinuationsAsynchronously);
            pending[id] = new PendingRequest(
                connection,
                reply => Complete(completion, reply),
                result => completion.TrySetResult(new RequestReply<TReply>(result, default(TReply))));

            if (timeout != Timeout.InfiniteTimeSpan)
            {
                var timer = new CancellationTokenSource(timeout);
                timer.Token.Register(() => Abort(id, RequestResult.Timeout));
                completion.Task.ContinueWith(_ => timer.Dispose(), TaskScheduler.Default);
            }

            try
            {
                lock (connection)
                {
                    Wire.WriteLine(connection.Stream, line);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                OnConnectionDropped(connection);
                Abort(id, RequestResult.ConnectionLost);
            }

            lock (sync)
            {
                if (current != connection)
                {
                    // Dropped while this request was being sent: its reply will not come.
                    Abort(id, RequestResult.ConnectionLost);
                }
            }

            return completion.Task;
        }

        public void UpdateServerAddresses(IEnumerable<string> addresses)
        {
            var list = addresses?.Where(a => !string.IsNullOrEmpty(a)).ToArray();
            if (list == null || list.Length == 0)
            {
                return;
            }

            lock (sync)
            {
                this.addresses = list;
            }
        }

        public void Disconnect()
        {
            Connection connection;
            lock (sync)
            {
                disconnected = true;
                stopping.Cancel();
                connection = current;
                current = null;
            }

            if (connection != null)
            {
                Close(connection, RequestResult.ConnectionLost);
            }
        }

        private static void Complete<TReply>(TaskCompletionSource<RequestReply<TReply>> completion, Wire.Reply reply)
        {
            if (reply.Error != null)
            {
                // Task.Result wraps this in an AggregateException; under Mono its Message carries
                // this message too.
                completion.TrySetException(new InvalidOperationException(reply.Error));
                return;
            }

            try
            {
                completion.TrySetResult(new RequestReply<TReply>(RequestResult.Success, Wire.FromJson<TReply>(reply.Result)));
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        }

        private void Abort(long id, RequestResult result)
        {
            if (pending.TryRemove(id, out var request))
            {
                request.Abort(result);
            }
        }

        /// <summary>One pass over the addresses. True when connected (already or now).</summary>
        private bool TryConnectOnce(CancellationToken token)
        {
            string reached = null;
            lock (connectSync)
            {
                string[] candidates;
                lock (sync)
                {
                    if (current != null)
                    {
                        return true;
                    }

                    candidates = addresses;
                }

                foreach (var address in candidates)
                {
                    if (token.IsCancellationRequested)
                    {
                        return false;
                    }

                    var client = Open(address);
                    if (client == null)
                    {
                        continue;
                    }

                    var connection = new Connection(client, address);
                    lock (sync)
                    {
                        if (disconnected || token.IsCancellationRequested)
                        {
                            client.Close();
                            return false;
                        }

                        current = connection;
                    }

                    new Thread(() => ReadReplies(connection)) { IsBackground = true, Name = "Ymq reader " + address }.Start();
                    reached = address;
                    break;
                }
            }

            if (reached == null)
            {
                return false;
            }

            try
            {
                addressChanged?.Invoke(reached);
            }
            catch (Exception)
            {
                // The caller's callback failing does not undo the connection.
            }

            return true;
        }

        private TcpClient Open(string address)
        {
            if (!Wire.TryParseAddress(address, out var host, out var port))
            {
                return null;
            }

            var timeout = settings.ConnectionLostTimeout > TimeSpan.Zero ? settings.ConnectionLostTimeout : defaultConnectTimeout;
            var client = new TcpClient { NoDelay = true };
            try
            {
                if (client.ConnectAsync(host, port).Wait(timeout))
                {
                    return client;
                }
            }
            catch (Exception)
            {
                // Refused, unreachable or unknown host: try the next address.
            }

            client.Close();
            return null;
        }

        private void ReadReplies(Connection connection)
        {
            try
            {
                using (var reader = Wire.CreateReader(connection.Stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        Wire.Reply reply;
                        try
                        {
                            reply = Wire.ParseReply(line);
                        }
                        catch (Exception)
                        {
                            continue;
                        }

                        if (pending.TryRemove(reply.Id, out var request))
                        {
                            request.Complete(reply);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The connection was closed or broke.
            }

            OnConnectionDropped(connection);
        }

        private void OnConnectionDropped(Connection connection)
        {
            CancellationToken token;
            lock (sync)
            {
                if (current != connection)
                {
                    return;
                }

                current = null;
                token = stopping.Token;
            }

            Close(connection, RequestResult.ConnectionLost);

            var reconnecting = Task.Run(() => Reconnect(token));
            Task.Run(() =>
            {
                try
                {
                    connectionLost?.Invoke(reconnecting);
                }
                catch (Exception)
                {
                    // The caller's callback failing does not stop the reconnect.
                }
            });
        }

        /// <summary>
        /// Tries the addresses for the connection-lost timeout (at least a few rounds). When that
        /// fails it answers false and goes on trying in the background until Disconnect; a later
        /// success is reported through the address-changed callback.
        /// </summary>
        private async Task<bool> Reconnect(CancellationToken token)
        {
            var watch = Stopwatch.StartNew();
            var window = settings.ConnectionLostTimeout;
            for (var round = 1; ; round++)
            {
                if (TryConnectOnce(token))
                {
                    return true;
                }

                var windowOver = window >= TimeSpan.Zero && watch.Elapsed >= window;
                if (round >= minimumReconnectRounds && windowOver)
                {
                    break;
                }

                if (!await DelayUnlessStopped(retryDelay, token).ConfigureAwait(false))
                {
                    return false;
                }
            }

            var keepTrying = Task.Run(async () =>
            {
                while (await DelayUnlessStopped(backgroundRetryDelay, token).ConfigureAwait(false))
                {
                    if (TryConnectOnce(token))
                    {
                        return;
                    }
                }
            });
            return false;
        }

        private static async Task<bool> DelayUnlessStopped(TimeSpan delay, CancellationToken token)
        {
            try
            {
                await Task.Delay(delay, token).ConfigureAwait(false);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        private void Close(Connection connection, RequestResult result)
        {
            try
            {
                connection.Client.Close();
            }
            catch (Exception)
            {
                // Already closed.
            }

            foreach (var entry in pending.Where(p => p.Value.Connection == connection).ToList())
            {
                Abort(entry.Key, result);
            }
        }

        private class Connection
        {
            public TcpClient Client { get; }
            public NetworkStream Stream { get; }
            public string Address { get; }

            public Connection(TcpClient client, string address)
            {
                Client = client;
                Stream = client.GetStream();
                Address = address;
            }
        }

        private class PendingRequest
        {
            public Connection Connection { get; }
            public Action<Wire.Reply> Complete { get; }
            public Action<RequestResult> Abort { get; }

            public PendingRequest(Connection connection, Action<Wire.Reply> complete, Action<RequestResult> abort)
            {
                Connection = connection;
                Complete = complete;
                Abort = abort;
            }
        }
    }
}
