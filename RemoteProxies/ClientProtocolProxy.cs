/*
 * Authenticates users and prints documents through a list of print-server connections, using the
 * first one that reports itself available. FindAvailableConnection moves that connection to the
 * front and stores it as currentConnection, and every read of IsConnected reruns the search.
 * Connect blocks, polling on a timer, until some connection is available. Authenticate and Print
 * repeat a call while it ends in a connection failure and IsConnected still finds a connection, so
 * a retry may go to a different server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Configuration;
using Contracts;

namespace RemoteProxies
{
    /// <summary>
    /// Proxy object for communication over the old protocol using old door.
    ///
    /// Usage example:
    /// 
    /// var clientProtocolProxy = new ClientProtocolProxy(configuration, fileAccessor);
    /// clientProtocolProxy.Connect();
    /// ... Authenticate or Print ...
    /// clientProtocolProxy.Disconnect();
    /// 
    /// </summary>
    internal class ClientProtocolProxy : IAuthenticator, IRemotePeerProxy, IPrintServer
    {
        /// <summary>
        /// Period between polls in Connect; the first poll also waits this long, so a Connect that
        /// starts disconnected takes at least 15 seconds.
        /// </summary>
        private static readonly TimeSpan connectionCheckInterval = TimeSpan.FromSeconds(15);

        private readonly List<IClientProtocolConnection> connections;
        /// <summary>
        /// Null when the last search found no available connection; Authenticate and Print check
        /// for this before using it.
        /// </summary>
        private IClientProtocolConnection currentConnection;
        private readonly IConfiguration configuration;
        private readonly IFileAccessor fileAccessor;

        public bool IsConnected
        {
            get
            {
                // Each read picks currentConnection again, so the retry loops in Authenticate and
                // Print switch servers through this property.
                FindAvailableConnection();
                return currentConnection != null;
            }
        }

        private void FindAvailableConnection()
        {
            var firstAvailable = connections.FirstOrDefault(c => c.IsAvailable);
            // Moving the found connection to the front keeps it preferred: with [A, B, C], A down
            // and B available, the list becomes [B, A, C], and B stays first even after A
            // recovers.
            if (firstAvailable != null && firstAvailable != currentConnection)
            {
                connections.Remove(firstAvailable);
                connections.Insert(0, firstAvailable);
            }

            // Also assigned when null, so losing every connection clears the current one.
            currentConnection = firstAvailable;
        }

        public Endpoint CurrentEndpoint => currentConnection.PrintServerSettings.AsEndpoint;

        public ClientProtocolProxy(IConfiguration configuration, IFileAccessor fileAccessor)
        {
            this.configuration = configuration;
            this.fileAccessor = fileAccessor;
            connections = configuration
                .PrintServers
                .Select(s =>
                {
                    return (IClientProtocolConnection) new ClientProtocolConnection(s);
                })
                .ToList();

            // Picks a current connection at once, so Authenticate and Print can work without
            // calling Connect first.
            FindAvailableConnection();
        }

        public ClientProtocolProxy(IConfiguration configuration, IFileAccessor fileAccessor, params IClientProtocolConnection[] connections)
        {
            this.configuration = configuration;
            this.fileAccessor = fileAccessor;
            this.connections = connections.ToList();

            FindAvailableConnection();
        }

        public bool Connect()
        {
            if (IsConnected) return true;
            
            var waitHandle = new ManualResetEvent(false);
            using (new Timer(ConnectionCheck, waitHandle, connectionCheckInterval, connectionCheckInterval))
            {
                // No time limit: this returns only after a poll finds a connection, and blocks the
                // caller until then.
                return waitHandle.WaitOne(Timeout.InfiniteTimeSpan);
            }
        }

        private void ConnectionCheck(object waitHandle)
        {
            if (!IsConnected) return;
            
            ((ManualResetEvent) waitHandle).Set();
        }

        public AuthenticationResult Authenticate(DocumentToPrint document)
        {
            if (currentConnection == null)
            {
                return AuthenticationResult.ConnectionFailure;
            }

            var result = currentConnection.Authenticate(document.Username);
            // Only ConnectionFailure is retried, and the loop ends once a server answers otherwise
            // or none is available.
            while (result == AuthenticationResult.ConnectionFailure && IsConnected)
            {
                result = currentConnection.Authenticate(document.Username);
            }
            return result;
        }

        public PrintResult Print(DocumentToPrint document)
        {
            if (currentConnection == null)
            {
                return PrintResult.ConnectionFailure;
            }

            // An unreadable file is a plain Failure rather than a connection failure, so it is
            // never retried.
            if (!TryReadFile(document.FullFileName, out byte[] buffer)) return PrintResult.Failure;

            var printInfo = currentConnection.SendDocument(document, configuration.Job, configuration.Finishing, buffer);
            while (IsConnectionFailure(printInfo) && IsConnected)
            {
                printInfo = currentConnection.SendDocument(document, configuration.Job, configuration.Finishing, buffer);
            }

            document.PrintInformation = printInfo;
            return EvaluateResult(printInfo);
        }

        private static bool IsConnectionFailure(PrintInfo printInfo)
        {
            // A non-printed reply whose PrinterIp text contains "connection failed" counts as a
            // connection failure; a null reply does not, so it ends the retry loop.
            return printInfo != null && !printInfo.Printed && printInfo.PrinterIp.Contains("connection failed");
        }

        private static PrintResult EvaluateResult(PrintInfo printInfo)
        {
            if (printInfo == null) return PrintResult.Failure;
            
            if (printInfo.Printed) return PrintResult.Success;
            
            if (!printInfo.PrinterIp.Contains("connection failed")) return PrintResult.Failure;
            
            return PrintResult.ConnectionFailure;
        }

        private bool TryReadFile(string filePath, out byte[] buffer)
        {
            if (!fileAccessor.TryOpenFile(filePath, FileMode.Open, FileAccess.Read, out Stream fileStream))
            {
                buffer = null;
                return false;
            }

            using (fileStream)
            {
                int length = (int)fileStream.Length;
                buffer = new byte[length];
                int bytesRead, sumBytes = 0;
                // Read may return fewer bytes than asked for, so the offset advances until Read
                // returns 0.
                while ((bytesRead = fileStream.Read(buffer, sumBytes, length - sumBytes)) > 0)
                {
                    sumBytes += bytesRead;
                }
            }
            return true;
        }

        public void Disconnect()
        {
        }
    }
}
