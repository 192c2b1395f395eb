using System.Net;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Creates BACnet discovery clients.
/// </summary>
internal interface IBacnetDiscoveryClientFactory
{
    /// <summary>
    /// Creates a discovery client for the given <paramref name="scope"/>.
    /// </summary>
    IBacnetDiscoveryClient Create(IPAddress scope);
}
