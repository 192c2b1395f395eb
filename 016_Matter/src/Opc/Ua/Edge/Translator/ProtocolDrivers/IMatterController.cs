using Matter.Core;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>What a Matter device asks of the station's controller: a lease on its node, and reads and writes over it.</summary>
internal interface IMatterController
{
    /// <summary>A lease on the commissioned node the endpoint names.</summary>
    MatterNodeLease AcquireNode(string? endpoint);

    Task<object?> ReadAttributeAsync(MatterNodeLease lease, ushort endpoint, uint clusterId, uint attributeId,
        CancellationToken cancellationToken);

    Task<MatterStatusAnswer> WriteAsync(MatterNodeLease lease, MatterValueWrite write, CancellationToken cancellationToken);
}
