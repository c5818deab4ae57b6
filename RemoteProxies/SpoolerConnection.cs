/*
 * Sends print jobs and pings to spooler HTTP endpoints through one shared HttpClient and maps each
 * response to a PrintResult. The client and the process-wide ServicePointManager settings are
 * created lazily on the first request, under a lock. Job data is streamed as the request body,
 * gzip-compressed when configured, with the job description base64-encoded in a JobInfo header.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Threading;
using Configuration;
using Contracts;
using NLog;

namespace RemoteProxies
{
    internal class SpoolerConnection : ISpoolerConnection, IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IConfiguration configuration;
        private const int bufferSize = 64 * 1024;

        /// <summary>
        /// 0 until the first InitializeIfNecessary call, then 1 for the object's lifetime.
        /// </summary>
        private int initialized;
        private HttpClient httpClient;
        private readonly object initializing = new object();

        public SpoolerConnection(IConfiguration configuration)
        {
            this.configuration = configuration;
        }

        private void InitializeIfNecessary()
        {
            // A second caller waits here until the first has created the client.
            lock (initializing)
            {
                // The flag is set before the setup runs; the lock still keeps other callers out
                // until httpClient exists.
                if(Interlocked.CompareExchange(ref initialized, 1, 0) == 1) return;

                if (configuration.Http.IgnoreCertificateChainErrors)
                {
                    // Process-wide: only chain errors are forgiven, so
                    // RemoteCertificateChainErrors alone gives true, but NameMismatch plus chain
                    // errors leaves NameMismatch and fails.
                    ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                        (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.None;
                }

                // Process-wide connection limit, applied before the client is created.
                ServicePointManager.DefaultConnectionLimit = configuration.Http.MaxConnections;
                httpClient = new HttpClient {Timeout = configuration.Http.RequestTimeout};
            }
        }

        public PrintResult Send(Endpoint spooler, JobInfo jobInfo, Stream documentData)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, spooler.Uri + "/ReceiveJob");
            request.Content = configuration.Http.Compression
                ? (HttpContent)new GZipStreamContent(documentData, bufferSize)
                : new StreamContent(documentData, bufferSize);
            request.Headers.TryAddWithoutValidation("JobInfo", jobInfo.AsBase64());

            return Send(request);
        }

        public bool Ping(Endpoint spoolerEndpoint)
        {
            var pingUri = $"{spoolerEndpoint.Uri}/ping";
            try
            {
                // Any non-success status means unavailable, and a rethrown exception is caught
                // below, so a failed ping gives false.
                return Send(new HttpRequestMessage(HttpMethod.Post, new Uri(pingUri))) == PrintResult.Success;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, $"Could not connect print server to check availibility [{pingUri}].");
                return false;
            }
        }

        /// <summary>Send Http request to given endpoint and return the result.</summary>
        /// <param name="request">Content of sending HttpRequest.</param>
        /// <returns>PrintResult.Success if go well, otherwise another enum type.</returns>
        private PrintResult Send(HttpRequestMessage request)
        {
            InitializeIfNecessary();

            try
            {
                using (var result = httpClient.SendAsync(request).Result)
                    return result.IsSuccessStatusCode ? PrintResult.Success : PrintResult.Failure;
            }
            catch (Exception ex)
            {
                // The blocking .Result wraps failures in AggregateException. Only an inner
                // HttpRequestException becomes ConnectionFailure, which lets SpoolerProxy try
                // another spooler; any other exception propagates.
                var innerException = ex is AggregateException ? ex.InnerException : ex;
                if (innerException is HttpRequestException)
                {
                    logger.Warn($"Problem when sending httpRequest to uri [{request.RequestUri}]: [{innerException.Message}]");
                    return PrintResult.ConnectionFailure;
                }

                throw;
            }
        }

        #region Desctructors.
        ~SpoolerConnection()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The finaliser passes false, so only an explicit Dispose releases the HttpClient.
            if (!disposing) return;

            httpClient?.Dispose();
        }
        #endregion
    }
}
