using System.Net;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

// The narrow datagram capability the scans need: a directed broadcast goes out, and the
// responses that follow come back as source-addressed payloads.
internal interface IRockwellDiscoverySocket : IAsyncDisposable
{
    /// <summary>
    /// Sends to the given broadcast address; the port is the implementation's choice.
    /// </summary>
    ValueTask SendAsync(IPAddress broadcastAddress, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken);

    /// <summary>
    /// Returns one response per call; callers loop and end the scan by cancelling.
    /// </summary>
    ValueTask<RockwellDiscoveryResponse> ReceiveAsync(CancellationToken cancellationToken);
}
