/*
 * Contract for a short-lived OPC UA browse client. A caller selects and approves an endpoint,
 * opens a session, then browses reference pages, reads node attributes and resolves expanded ids
 * against the session's namespace table. Refusals collected along the way are drained by the
 * caller.
 */
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Opc.Ua.Edge.Translator.Models;
using Opc.Ua;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

internal interface IOpcUaBrowseClient : IAsyncDisposable
{
    Task SelectEndpointAsync(string endpointUrl, CancellationToken cancellationToken);

    Task OpenSessionAsync(AssetCredentials credentials, CancellationToken cancellationToken);

    IReadOnlyList<string> NamespaceUris { get; }

    Task<OpcUaBrowsePage> BrowseAsync(NodeId nodeId, CancellationToken cancellationToken);

    Task<OpcUaBrowsePage> BrowseNextAsync(byte[] continuationPoint, CancellationToken cancellationToken);

    Task<BrowsedNode?> ReadAttributesAsync(
        NodeId nodeId,
        string browsePath,
        CancellationToken cancellationToken);

    IReadOnlyList<DiscoveryRefusal> DrainRefusedChannels();

    NodeId ResolveNodeId(ExpandedNodeId expandedNodeId);
}
