/*
 * Prints a document by posting it to the spooler on the controller's current host, falling back to
 * the other configured controller hosts when that one cannot be reached. Print opens the file, and
 * PrintToSpooler tries the hosts in order until one answers with something other than a connection
 * failure. The outcome is logged and stored on the document as PrintInfo. IsConnected pings the
 * same hosts in the same order, and each spooler endpoint uses the configured spooler port and
 * scheme.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Configuration;
using Contracts;
using NLog;

namespace RemoteProxies
{
    /// <summary>Print server proxy sending jobs to the Spoolers.</summary>
    internal class SpoolerProxy : IPrintServer, IRemotePeerProxy, IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IConfiguration configuration;
        private readonly IAuthenticator controllerProxy;
        private readonly ISpoolerConnection spoolerConnection;
        private readonly IFileAccessor fileAccessor;

        public SpoolerProxy(IConfiguration configuration, IAuthenticator controllerProxy , ISpoolerConnection spoolerConnection, IFileAccessor fileAccessor)
        {
            this.configuration = configuration;
            this.controllerProxy = controllerProxy;
            this.spoolerConnection = spoolerConnection;
            this.fileAccessor = fileAccessor;
        }

        #region Implementation IPrintServer.

        public PrintResult Print(DocumentToPrint document)
        {
            var endpoint = controllerProxy.CurrentEndpoint; // Save the current endpoint to be sure that will not change.

            // Returns before the file is opened, leaving the document's PrintInformation
            // unchanged.
            if (endpoint == null)
                return PrintResult.ConnectionFailure;

            var spoolerEndpoint = GetSpoolerEndpoint(endpoint.Host);
            // Either the configuration or the document metadata can force the setting; a null
            // metadata value counts as false.
            var forceBw = configuration.Finishing.ForceBw || document.Metadata.BW == true;
            var forceDuplex = configuration.Finishing.ForceDuplex || document.Metadata.Duplex == true;

            PrintResult result;
            if (fileAccessor.TryOpenFile(document.FullFileName, FileMode.Open, FileAccess.Read, out Stream documentData))
            {
                using (documentData)
                {
                    // Passed by reference so that, after a fallback, the log and PrintInfo below
                    // name the spooler that took the job.
                    result = PrintToSpooler(document, documentData, forceBw, forceDuplex, ref spoolerEndpoint);
                }
            }
            else
            {
                result = PrintResult.Failure;
            }

            switch (result)
            {
                case PrintResult.Success:
                    logger.Info($"Printing document successful [{document.FullFileName}] on [{spoolerEndpoint}].");
                    document.PrintInformation = new PrintInfo(true, spoolerEndpoint.Host, forceBw, forceDuplex, 1);
                    break;
                case PrintResult.ConnectionFailure:
                    logger.Error($"Printing document failed [{document.FullFileName}]. None of defined spoolers were accessible.");
                    document.PrintInformation = new PrintInfo(false, "Connection to all spoolers failed", forceBw, forceDuplex, 1);
                    break;
                default:
                    logger.Error($"Printing document failed [{document.FullFileName}] on [{spoolerEndpoint}].");
                    // The host followed by " connection failed" tells which spooler the failure
                    // belongs to.
                    document.PrintInformation = new PrintInfo(false, spoolerEndpoint?.Host + " connection failed", forceBw, forceDuplex, 1);
                    break;
            }

            return result;
        }

        private PrintResult PrintToSpooler(DocumentToPrint document, Stream documentData, bool forceBw, bool forceDuplex, 
            ref Endpoint currentSpooler)
        {
            try
            {                
                var result = PrintToCurrentSpooler(document, documentData, forceBw, forceDuplex, currentSpooler);

                // Only a connection failure moves on to other spoolers; Success or Failure from
                // the first spooler is final.
                if (result != PrintResult.ConnectionFailure) return result;
                
                // We have connection failure to controller spooler. Is there any other spooler?
                foreach (var spooler in GetSpoolersOtherThenUsed(currentSpooler))
                {
                    result = PrintToCurrentSpooler(document, documentData, forceBw, forceDuplex, spooler);

                    // Any other result ends the search: with hosts [A, B, C] and the controller on
                    // A, if A and B fail to connect and C returns Failure, the result is Failure,
                    // reported for C.
                    if (result == PrintResult.ConnectionFailure) continue;

                    currentSpooler = spooler;
                    return result;
                }

                return PrintResult.ConnectionFailure;
            }
            catch (Exception ex)
            {
                // Any exception, including one rethrown by SpoolerConnection, becomes Failure, and
                // no further spoolers are tried.
                logger.Error(ex, $"Problem when printing document [{document.FullFileName}]: [{ex.Message}]");
                return PrintResult.Failure;
            }
        }

        private List<Endpoint> GetSpoolersOtherThenUsed(Endpoint usedSpooler)
        {
            // Matches by host name only: hosts [A, B, C] with B used give endpoints for A and C in
            // that order, and a null used spooler gives all three.
            return configuration.Communicator.ControllerHosts
                .Where(host => usedSpooler == null || usedSpooler.Host != host)
                .Select(GetSpoolerEndpoint)
                .ToList();
        }

        private PrintResult PrintToCurrentSpooler(DocumentToPrint document, Stream documentData, bool forceBw, bool forceDuplex, 
            Endpoint spooler)
        {
            logger.Info($"Printing document [{document.FullFileName}] on [{spooler}] compression [{configuration.Http.Compression}].");

            // A new GUID per attempt, so each spooler tried gets a different job id.
            var jobInfo = new JobInfo(Guid.NewGuid(), document.GetDocumentTitle(configuration.Job.Prefix), documentData.Length,
                document.Username, forceBw, forceDuplex);
            // A spooler tried before may have read the stream: each one gets the document from its start.
            documentData.Position = 0;
            return spoolerConnection.Send(spooler, jobInfo, documentData);
        }

        private Endpoint GetSpoolerEndpoint(string host)
        {
            // Secure is nullable: null and false both select http.
            var protocol = configuration.Http.Secure == true ? "https" : "http";
            // SpoolerPort must have a value, or .Value throws InvalidOperationException.
            return new Endpoint(host, configuration.Http.SpoolerPort.Value, protocol);
        }

        #endregion // Implementation IPrintServer.

        #region Implementation IRemotePeerProxy

        public bool Connect()
        {
            return true;
        }
        
        public bool IsConnected
        {
            get
            {
                var endpoint = controllerProxy.CurrentEndpoint; // Save the current endpoint to be sure that will not change.

                // Is Controller connected?
                if(endpoint != null)
                {
                    // Each read sends live pings, first to the controller's host and then to each
                    // other configured host, stopping at the first success.
                    if (spoolerConnection.Ping(GetSpoolerEndpoint(endpoint.Host))) return true;
                }

                // With a null endpoint, every configured host is pinged.
                foreach(var spooler in this.GetSpoolersOtherThenUsed(endpoint))
                {
                    if (spoolerConnection.Ping(GetSpoolerEndpoint(spooler.Host))) return true;
                }
                
                return false;
            }
        }

        public void Disconnect()
        {
        }

        #endregion // Publish IRemotePeerProxy

        #region Desctructors.        
        public void Dispose()
        {
            // Hands disposal on to the injected spooler connection, which releases its HttpClient.
            spoolerConnection?.Dispose();
        }
        #endregion
    }
}
