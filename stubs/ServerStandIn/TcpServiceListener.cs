// Stand-in for the print-management server: a TCP listener that serves every connection on its
// own thread and closes the listener and all open connections when disposed.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ServerStandIn
{
    internal abstract class TcpServiceListener : IDisposable
    {
        private readonly TcpListener listener;
        private readonly HashSet<TcpClient> clients = new HashSet<TcpClient>();
        private readonly object sync = new object();
        private bool stopped;

        protected TcpServiceListener(IPAddress address, int port, string name)
        {
            listener = new TcpListener(address, port);
            listener.Start();
            new Thread(AcceptClients) { IsBackground = true, Name = name }.Start();
        }

        protected abstract void Serve(TcpClient client, NetworkStream stream);

        public void Dispose()
        {
            List<TcpClient> open;
            lock (sync)
            {
                stopped = true;
                open = new List<TcpClient>(clients);
                clients.Clear();
            }

            listener.Stop();
            foreach (var client in open)
            {
                client.Close();
            }
        }

        private void AcceptClients()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }

                lock (sync)
                {
                    if (stopped)
                    {
                        client.Close();
                        return;
                    }

                    clients.Add(client);
                }

                new Thread(() => ServeClient(client)) { IsBackground = true }.Start();
            }
        }

        private void ServeClient(TcpClient client)
        {
            try
            {
                client.NoDelay = true;
                using (var stream = client.GetStream())
                {
                    Serve(client, stream);
                }
            }
            catch (Exception)
            {
                // The peer went away or the listener was stopped.
            }
            finally
            {
                lock (sync)
                {
                    clients.Remove(client);
                }

                client.Close();
            }
        }
    }
}
