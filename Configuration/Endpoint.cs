using System.Text.RegularExpressions;

namespace Configuration
{
    public class Endpoint
    {
        private readonly string protocol;

        public readonly string Host;
        public readonly int Port;
        public string Uri => $"{protocol}://{Host}:{Port}";

        public Endpoint(string host, int port, string protocol = "tcp")
        {
            this.protocol = protocol;
            Host = host;
            Port = port;
        }

        public static Endpoint Parse(string address)
        {
            var match = Regex.Match(address, @"^(?<protocol>.+)://(?<host>.+):(?<port>\d+)$");

            var protocol = match.Groups["protocol"].Value;
            var host = match.Groups["host"].Value;
            // When the address does not match, the group is empty and int.Parse throws
            // FormatException.
            var port = int.Parse(match.Groups["port"].Value);

            return new Endpoint(host, port, protocol);
        }

        public override bool Equals(object o)
        {
            var that = o as Endpoint;

            return that != null && that.protocol == protocol
                   && that.Host == Host
                   && that.Port == Port;
        }

        public override int GetHashCode()
        {
            // Consistent with Equals, because Uri is built from exactly the three compared fields.
            return Uri.GetHashCode();
        }

        public override string ToString()
        {
            return Uri;
        }
    }
}
