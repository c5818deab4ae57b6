// Stand-in for the print-management server: its HTTP side. On the spooler port, POST /ping and
// POST /ReceiveJob (JobInfo header = base64 of UTF-8 JSON, body the PDF, gzip when the
// Content-Encoding says so). On the web port, the version-5 servlets MobileConfigurationServlet
// and MobileLicenseServlet (licence always false).
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServerStandIn
{
    internal class HttpServer : IDisposable
    {
        private const string configurationServlet = "/servlet/web.mobile.MobileConfigurationServlet";
        private const string licenseServlet = "/servlet/web.mobile.MobileLicenseServlet";

        private readonly StandIn standIn;
        private readonly int spoolerPort;
        private readonly int webPort;
        private readonly HttpListener listener = new HttpListener();

        public HttpServer(StandIn standIn, int spoolerPort, int webPort)
        {
            this.standIn = standIn;
            this.spoolerPort = spoolerPort;
            this.webPort = webPort;

            foreach (var port in new[] { spoolerPort, webPort }.Where(p => p > 0).Distinct())
            {
                listener.Prefixes.Add($"http://{standIn.Address}:{port}/");
            }

            listener.Start();
            new Thread(AcceptRequests) { IsBackground = true, Name = "HTTP listener" }.Start();
        }

        public void Dispose()
        {
            try
            {
                listener.Close();
            }
            catch (Exception)
            {
                // Already closed.
            }
        }

        private void AcceptRequests()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var port = request.LocalEndPoint?.Port ?? request.Url.Port;
            var path = request.Url.AbsolutePath;
            string outcome;
            try
            {
                if (port == spoolerPort && path == "/ping")
                {
                    outcome = RequirePost(request, response) ? Reply(response, 200, "text/plain", "") : "405";
                }
                else if (port == spoolerPort && path == "/ReceiveJob")
                {
                    outcome = RequirePost(request, response) ? ReceiveJob(request, response) : "405";
                }
                else if (port == webPort && path == configurationServlet)
                {
                    outcome = SendConfiguration(response);
                }
                else if (port == webPort && path == licenseServlet)
                {
                    outcome = Reply(response, 200, "application/json", "{\"enabled\": true, \"license\": false}");
                }
                else
                {
                    outcome = Reply(response, 404, "text/plain", "Not found");
                }
            }
            catch (ObjectDisposedException)
            {
                // Mono's HttpListener has answered already, e.g. 411 for a POST without a length.
                outcome = "answered by HttpListener";
            }
            catch (Exception ex)
            {
                outcome = "500 " + ex.Message;
                try
                {
                    Reply(response, 500, "text/plain", ex.Message);
                }
                catch (Exception)
                {
                    // The client went away.
                }
            }

            standIn.Log($"http {request.HttpMethod} :{port}{path} -> {outcome}");
        }

        private static bool RequirePost(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.HttpMethod == "POST")
            {
                return true;
            }

            Reply(response, 405, "text/plain", "POST only");
            return false;
        }

        private string ReceiveJob(HttpListenerRequest request, HttpListenerResponse response)
        {
            string jobInfo;
            Guid id;
            try
            {
                jobInfo = Encoding.UTF8.GetString(Convert.FromBase64String(request.Headers["JobInfo"] ?? ""));
                var idText = (string)JObject.Parse(jobInfo)["Id"];
                if (!Guid.TryParse(idText, out id))
                {
                    throw new FormatException($"Job id [{idText}] is not a GUID.");
                }
            }
            catch (Exception ex)
            {
                return Reply(response, 400, "text/plain", "Bad JobInfo header: " + ex.Message);
            }

            var gzip = (request.Headers["Content-Encoding"] ?? "").IndexOf("gzip", StringComparison.OrdinalIgnoreCase) >= 0;
            byte[] document;
            using (var body = gzip ? new GZipStream(request.InputStream, CompressionMode.Decompress) : request.InputStream)
            using (var copy = new MemoryStream())
            {
                body.CopyTo(copy);
                document = copy.ToArray();
            }

            standIn.SaveJob(id, document, jobInfo);
            Reply(response, 200, "text/plain", "");
            return $"200 job {id} ({document.Length} bytes{(gzip ? ", gzip" : "")})";
        }

        private string SendConfiguration(HttpListenerResponse response)
        {
            var map = standIn.GetConfiguration();
            if (map == null)
            {
                return Reply(response, 404, "text/plain", StandIn.NoConfigurationMessage);
            }

            var properties = new JObject();
            foreach (var entry in map)
            {
                properties[entry.Key] = new JObject { ["Key"] = entry.Key, ["Value"] = entry.Value };
            }

            return Reply(response, 200, "application/json", properties.ToString(Formatting.None));
        }

        private static string Reply(HttpListenerResponse response, int status, string contentType, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = contentType + "; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
            return status.ToString();
        }
    }
}
