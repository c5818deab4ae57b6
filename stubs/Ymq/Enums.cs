// Stand-in for the Ymq messaging library: the enums its callers use (encryption mode, transport
// protocol, outcome of a request).
namespace Ymq
{
    /// <summary>Encryption of the connection. Only None is carried out by this stand-in.</summary>
    public enum Encryption
    {
        None,
        Tls
    }

    /// <summary>Transport of a server address.</summary>
    public enum Protocol
    {
        Tcp
    }

    /// <summary>How a request ended. Only Success carries a reply.</summary>
    public enum RequestResult
    {
        Success,
        Timeout,
        NotConnected,
        ConnectionLost
    }
}
