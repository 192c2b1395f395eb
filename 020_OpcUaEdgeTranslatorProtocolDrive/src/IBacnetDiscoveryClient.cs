using System;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// A BACnet device discovery client, as an abstraction - the contract is
/// start/query/answer/dispose.
/// </summary>
internal interface IBacnetDiscoveryClient : IDisposable
{
    /// <summary>
    /// Fires for each I-Am received on the transport.
    /// </summary>
    /// <remarks>
    /// Never assume a synchronization context.
    /// </remarks>
    event Action<BacnetDiscoveryResponse> IAm;

    /// <summary>
    /// Starts the client.
    /// </summary>
    void Start();

    /// <summary>
    /// Sends one Who-Is.
    /// </summary>
    void WhoIs();
}
