namespace Configuration
{
    public class PrintServerSettings
    {
        public string IpAddress { get; }
        public int Port { get; }
        public int WebPort { get; }
        public bool Secure { get; }

        public PrintServerSettings(string ip, int? port, int? webPort, bool? secure)
        {
            IpAddress = string.IsNullOrEmpty(ip) ? "127.0.0.1" : ip;
            Port = port ?? 9100;
            WebPort = webPort ?? 80;
            Secure = secure ?? false;
        }

        internal PrintServerSettings(PrintServerSettingsElement printServerElement)
            : this(printServerElement.IpAddress, printServerElement.Port, printServerElement.WebPort, printServerElement.Secure)
        { }

        /// <summary>
        /// Builds a new tcp Endpoint on each access from Port, not WebPort.
        /// </summary>
        public Endpoint AsEndpoint => new Endpoint(IpAddress, Port);
        public override string ToString()
        {
            // A web port of 80 is omitted, so ToString gives the bare IpAddress. A web port of
            // 8080 gives IpAddress:8080.
            var webPort = WebPort == 80 ? string.Empty : $":{WebPort}";
            return $"{IpAddress}{webPort}";
        }
    }
}
