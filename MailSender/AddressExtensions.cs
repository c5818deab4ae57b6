/*
 * Builds the web address of the mobile print user interface from the configuration and a print
 * server host. The scheme, port and path depend on the configured version.
 */
using System.Net;
using Configuration;

namespace MailSender {
    public static class AddressExtensions {
        public static string GetMobilePrintWebAddress(this IConfiguration configuration, string printServerIp) {
            // A loopback address is replaced by the local host name from DNS, so the link names
            // this machine instead of an address only it can reach.
            if (printServerIp == "127.0.0.1" || printServerIp == "localhost") {
                printServerIp = Dns.GetHostEntry(printServerIp).HostName;
            }
            string port;
            string uiPath;
            string ipAndPort;
            string protocol;
            if (configuration.Version == 5) {
                port = configuration.WebServerPort == 80 ? string.Empty : $"{configuration.WebServerPort}";
                ipAndPort = port == string.Empty ? $"{printServerIp}" : $"{printServerIp}:{port}";
                uiPath = "m";
                protocol = configuration.WebServerProtocol;
            } else {
                port = "9443";
                uiPath = "end-user/ui";
                ipAndPort = $"{printServerIp}:{port}";
                protocol = "https";
            }
            return string.Format("{0}://{1}/{2}", protocol, ipAndPort, uiPath);
        }
    }
}
