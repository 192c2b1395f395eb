/*
 * Contract for opening an OPC UA discovery endpoint and listing the servers it reports.
 */
using Opc.Ua;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

internal interface IOpcUaServerDiscoveryClient : IAsyncDisposable
{
    Task OpenAsync(Uri discoveryUri, CancellationToken cancellationToken);

    Task<IReadOnlyList<ApplicationDescription>> FindServersAsync(CancellationToken cancellationToken);
}
