namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

using System.Net;
using System.Net.Sockets;

/// <summary>
/// Works out the FINS node number an address implies (W227-E1-18 3-1-1, 3-8-1).
/// </summary>
internal static class FinsNode
{
    /// <summary>
    /// The node number an endpoint's IPv4 address implies, by the usual FINS reading: its last octet.
    /// </summary>
    /// <remarks>
    /// Several numbers can stand for one PLC, and the right one is whichever the PLC's routing
    /// table holds for route 0, which nothing here can know without asking the PLC.
    /// </remarks>
    internal static int LastNumberOf(EndPoint endpoint) =>
        endpoint is IPEndPoint ip ? LastNumberOf(ip.Address) : 0;

    /// <summary>
    /// The node number an address implies, by the usual FINS reading: its last octet.
    /// </summary>
    internal static int LastNumberOf(IPAddress address)
    {
        // An IPv4 address mapped into IPv6 has its last octet read the same as a plain IPv4
        // address would.
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        // A non-IPv4 address gives 0, and so does an endpoint that is not an IPEndPoint.
        return address.AddressFamily == AddressFamily.InterNetwork ? address.GetAddressBytes()[3] : 0;
    }
}
