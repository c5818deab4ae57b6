/*
 * Reads the print server's configuration over HTTP or HTTPS with RestSharp and adds a flag telling
 * whether mobile printing is both enabled and licensed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using RestSharp;
using NLog;

namespace RemoteProxies
{
    internal class RestConnection
    {
        private const string configurationServletAddress = "web.mobile.MobileConfigurationServlet";
        private const string licenseServletAddress = "web.mobile.MobileLicenseServlet";

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IRestClient client;

        private readonly string currentServer;

        private const string keyIsEnabled = "enableMobilePrintServer";


        /// <summary>
        /// Shape of the license servlet's JSON reply; the lowercase property names match the
        /// reply's fields.
        /// </summary>
        private class LicenceInfo
        {
            public bool enabled { get; set; }
            public bool license { get; set; }
        }
        public RestConnection(string address, int port, bool secure)
        {
            var protocol = secure ? "https" : "http";
            currentServer = $"{protocol}://{address}:{port}";
            client = new RestClient($"{currentServer}/servlet/")
            {
                Timeout = 5000
            };
        }

        /// <summary>
        /// Returns null when the configuration request fails; otherwise the properties are keyed by
        /// each property's own Key, ignoring the outer dictionary keys, and the enable flag is
        /// stored as the text True or False.
        /// </summary>
        public Dictionary<string, string> GetConfiguration()
        {
            var receivedConfig= Get<Dictionary<string, Configuration.SafeQProperty>>(configurationServletAddress);
            var result = receivedConfig?.Values.ToDictionary(p=>p.Key, p=>p.Value);
            if (result != null)
            {
                result[keyIsEnabled] = IsEnabledAndLicenseValid().ToString();
            }
            return result;
        }

        /// <summary>
        /// A failed license request counts as not enabled.
        /// </summary>
        private bool IsEnabledAndLicenseValid()
        {
            var licence = Get<LicenceInfo>(licenseServletAddress);
            return licence != null && licence.enabled && licence.license;
        }

        /// <summary>
        /// Never throws: every failure is logged and default(T) returned, which is null for the
        /// reference types used here.
        /// </summary>
        private T Get<T>(string resource) where T : new()
        {
            var request = new RestRequest(resource);

            var result = default(T);

            try
            {
                var response = client.Execute<T>(request);
                if (response.ResponseStatus == ResponseStatus.Completed)
                {
                    if (response.Data == null)
                    {
                        logger.Error($"Reading configuration failed from [{currentServer}] - no data received.");
                    }
                    else
                    {
                        result = response.Data;
                    }
                }
                else if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    logger.Error($"Reading configuration failed from [{currentServer}] - no service is running on the server.");
                }
                else if (response.ResponseStatus == ResponseStatus.Error)
                {
                    logger.Error(
                        $"Reading configuration failed from [{currentServer}] - {response.ErrorMessage}");
                }
            }
            catch (Exception exception)
            {
                logger.Error(exception, $"Reading configuration failed from [{currentServer}].");
            }
            return result;
        }

    }
}
