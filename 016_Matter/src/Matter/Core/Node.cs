using System.Security.Cryptography;
using Newtonsoft.Json;

namespace Matter.Core;

/// <summary>
/// A node commissioned into this station's Fabric: its ids, the operational certificate the Fabric
/// issued to it (which it must present in CASE), its last known address, and the interactions the
/// station runs with it over a session.
/// </summary>
public sealed class Node
{
    public ulong NodeId { get; set; }

    public ulong RootNodeId { get; set; }

    public ulong FabricId { get; set; }

    public string? LastKnownIpAddress { get; set; }

    public ushort LastKnownPort { get; set; }

    /// <summary>The node's operational certificate (NOC) in the Matter TLV form.</summary>
    public byte[] OperationalNOCAsTLV { get; set; } = [];

    /// <summary>The public key of the node's operational certificate.</summary>
    [JsonConverter(typeof(ECDsaJsonConverter), true)]
    public ECDsa? SubjectPublicKey { get; set; }

    /// <summary>Whether the node holds its operational credentials from this Fabric.</summary>
    public bool IsCommissioned { get; set; }

    /// <summary>Whether CommissioningComplete still has to be sent to the node over its first operational session.</summary>
    public bool CommissioningCompletionPending { get; set; }

    /// <summary>The retransmission parameters the node announced; null until it announced them.</summary>
    [JsonIgnore]
    public MatterSessionParameters? SessionParameters { get; set; }

    /// <summary>
    /// Runs <paramref name="complete"/> when the node's commissioning still waits for
    /// CommissioningComplete, and saves the Fabric once it succeeded. True when nothing is pending
    /// any more.
    /// </summary>
    internal async Task<bool> CompleteCommissioningIfPendingAsync(Func<Task<bool>> complete,
        Func<CancellationToken, Task> save)
    {
        if (!CommissioningCompletionPending)
        {
            return true;
        }

        if (!await complete().ConfigureAwait(false))
        {
            return false;
        }

        CommissioningCompletionPending = false;
        await save(CancellationToken.None).ConfigureAwait(false);
        return true;
    }

    /// <summary>Reads one attribute; a status the node answers for it is refused.</summary>
    internal async Task<object?> ReadAttributeAsync(Fabric fabric, ISession session, ushort endpoint, uint clusterId,
        uint attributeId, CancellationToken cancellationToken)
    {
        var path = new MatterAttributePath(endpoint, clusterId, attributeId);
        var description = $"{endpoint}/0x{clusterId:X4}/0x{attributeId:X4} of node {NodeId:X16}";
        var reports = await ReadAttributesAsync(fabric, session, [path], description, cancellationToken).ConfigureAwait(false);
        var report = reports.LastOrDefault(candidate => candidate.Matches(path))
                     ?? throw new MatterInteractionException($"Matter attribute read {description} carried no value for it.");
        if (report.Status is { } status && status != (byte)MatterInteractionStatus.Success)
        {
            throw new MatterInteractionException(
                $"Matter attribute read {description} was answered with {new MatterStatusAnswer(status, report.ClusterStatus).Describe()}.");
        }

        return report.Value;
    }

    internal async Task<IReadOnlyList<MatterAttributeReport>> ReadAttributesAsync(Fabric fabric, ISession session,
        IReadOnlyList<MatterAttributePath> paths, string description, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var exchange = session.CreateExchange(fabric.RootNodeId, NodeId);
        return await MatterAttributeReader.ReadAsync(exchange, paths, description).ConfigureAwait(false);
    }

    internal async Task<MatterStatusAnswer> WriteAttributeAsync(Fabric fabric, ISession session, MatterAttributePath path,
        object value, string description, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var exchange = session.CreateExchange(fabric.RootNodeId, NodeId);
        return await MatterAttributeWriter.WriteAsync(exchange, path, value, description).ConfigureAwait(false);
    }

    internal async Task<MatterStatusAnswer> InvokeAsync(Fabric fabric, ISession session, ushort endpoint, uint cluster,
        ushort command, object[]? fields, string description, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var exchange = session.CreateExchange(fabric.RootNodeId, NodeId);
        var answer = await exchange.SendCommandAsync(endpoint, cluster, command, fields).ConfigureAwait(false)
                     ?? throw new MatterTransportException($"{description} was not answered.",
                         new TimeoutException($"{description} was not answered in time."));
        await exchange.AcknowledgeReliableMessageAsync(answer).ConfigureAwait(false);
        if (MessageFrame.IsError(answer))
        {
            throw new MatterInteractionException($"{description} was answered with a protocol error.");
        }

        return InvokeResponseReader.ReadStatus(answer, description);
    }
}
