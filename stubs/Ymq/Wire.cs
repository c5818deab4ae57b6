// Stand-in for the Ymq messaging library: its wire format, kept in this one place for the client
// and for the server stand-in. One JSON object a line (UTF-8, ended by '\n'):
//   request  {"id":1,"method":"UserService.checkUserExists","body":<json>}
//   reply    {"id":1,"result":<json>}   or   {"id":1,"error":"message"}
// Server addresses are written "tcp://host:port".
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ymq
{
    public static class Wire
    {
        public static readonly Encoding Encoding = new UTF8Encoding(false);

        private static readonly JsonSerializer serializer = JsonSerializer.Create(
            new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

        private static readonly Regex addressPattern = new Regex(@"^tcp://(?<host>.+):(?<port>\d+)$");

        public class Request
        {
            public long Id { get; set; }
            public string Method { get; set; }
            public JToken Body { get; set; }
        }

        public class Reply
        {
            public long Id { get; set; }

            /// <summary>The reply value; unused when Error is set.</summary>
            public JToken Result { get; set; }

            /// <summary>The server's error message, or null for a successful reply.</summary>
            public string Error { get; set; }
        }

        public static string FormatAddress(string host, int port)
        {
            return $"tcp://{host}:{port}";
        }

        public static bool TryParseAddress(string address, out string host, out int port)
        {
            host = null;
            port = 0;
            var match = addressPattern.Match(address ?? string.Empty);
            if (!match.Success || !int.TryParse(match.Groups["port"].Value, out port))
            {
                return false;
            }

            host = match.Groups["host"].Value;
            return true;
        }

        public static JToken ToJson(object value)
        {
            return value == null ? JValue.CreateNull() : JToken.FromObject(value, serializer);
        }

        public static T FromJson<T>(JToken token)
        {
            return token == null ? default(T) : token.ToObject<T>(serializer);
        }

        public static string FormatRequest(Request request)
        {
            var message = new JObject
            {
                ["id"] = request.Id,
                ["method"] = request.Method,
                ["body"] = request.Body ?? JValue.CreateNull()
            };
            return message.ToString(Formatting.None);
        }

        public static string FormatReply(Reply reply)
        {
            var message = new JObject { ["id"] = reply.Id };
            if (reply.Error != null)
            {
                message["error"] = reply.Error;
            }
            else
            {
                message["result"] = reply.Result ?? JValue.CreateNull();
            }

            return message.ToString(Formatting.None);
        }

        public static Request ParseRequest(string line)
        {
            var message = ParseObject(line);
            return new Request
            {
                Id = (long)message["id"],
                Method = (string)message["method"],
                Body = message["body"]
            };
        }

        public static Reply ParseReply(string line)
        {
            var message = ParseObject(line);
            return new Reply
            {
                Id = (long)message["id"],
                Result = message["result"],
                Error = message["error"] == null || message["error"].Type == JTokenType.Null
                    ? null
                    : (string)message["error"]
            };
        }

        /// <summary>Writes the line and its '\n' in one write.</summary>
        public static void WriteLine(Stream stream, string line)
        {
            var bytes = Encoding.GetBytes(line + "\n");
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        /// <summary>A reader for the lines of a connection; it leaves the stream open.</summary>
        public static StreamReader CreateReader(Stream stream)
        {
            return new StreamReader(stream, Encoding, false, 4096, true);
        }

        private static JObject ParseObject(string line)
        {
            using (var reader = new JsonTextReader(new StringReader(line)) { DateParseHandling = DateParseHandling.None })
            {
                var token = JToken.ReadFrom(reader);
                if (!(token is JObject message) || message["id"] == null)
                {
                    throw new FormatException($"Not a Ymq message: [{line}].");
                }

                return message;
            }
        }
    }
}
