/*
 * Builds one line of the print server's text protocol (fixed prefix, command, colon, parameter,
 * newline) and keeps it as text for logging and as UTF-8 bytes, which convert implicitly to byte[]
 * for socket writes.
 */
using System.Text;

namespace RemoteProxies
{
    class ClientProtocolCommand
    {
        public static readonly ClientProtocolCommand Check = new ClientProtocolCommand("Check", "");
        public static readonly ClientProtocolCommand ProtocolLevel = new ClientProtocolCommand("ProtocolLevel", "4");

        private readonly byte[] encoded;
        private readonly string original;

        private readonly Encoding defaultEncoding = Encoding.UTF8;

        public ClientProtocolCommand(string command, string parameter)
        {
            original = $"%%%SafeQ-{SingleLine(command)}:{SingleLine(parameter)}\n";
            encoded = defaultEncoding.GetBytes(original);
        }

        private static string SingleLine(string value)
        {
            // CR and LF become spaces, so a parameter cannot end the line early or inject a second
            // command; null becomes an empty string.
            return (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
        }

        public static implicit operator byte[] (ClientProtocolCommand cmd)
        {
            return cmd?.encoded;
        }

        public override string ToString()
        {
            return original;
        }
    }
}
