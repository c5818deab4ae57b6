/*
 * Declares the contracts the remote proxies implement: connecting to and disconnecting from a
 * remote peer, authenticating users, checking print server availability, sending documents for
 * printing and pushing jobs to a spooler endpoint.
 */
using System;
using System.IO;
using Configuration;
using Contracts;

namespace RemoteProxies
{
    public interface IRemotePeerProxy
    {
        /// <summary>
        /// Connects to remote server.
        /// </summary>
        /// <returns>true if success</returns>
        bool Connect();

        bool IsConnected { get; }

        /// <summary>
        /// Closes remote connection.
        /// </summary>
        void Disconnect();
    }

    /// <summary>
    /// Implemented by ClientProtocolConnection, which opens a new TCP connection for each of these
    /// calls.
    /// </summary>
    public interface IClientProtocolConnection
    {
        PrintServerSettings PrintServerSettings { get; }
        bool IsAvailable { get; }

        AuthenticationResult Authenticate(string userName);

        PrintInfo SendDocument(DocumentToPrint document, JobSettings job, FinishingSettings options, byte[] documentData);
    }

    public interface IPrintServer : IRemotePeerProxy
    {
        PrintResult Print(DocumentToPrint document);
    }

    interface ISpoolerConnection : IDisposable
    {
        PrintResult Send(Endpoint spooler, JobInfo jobInfo, Stream documentData);

        bool Ping(Endpoint spoolerEndpoint);
    }

    public interface IAuthenticator : IRemotePeerProxy
    {
        AuthenticationResult Authenticate(DocumentToPrint document);

        Endpoint CurrentEndpoint { get; }
    }
}
