/*
 * Publishes Sparkplug B payloads for one edge node over a shared broker session and turns incoming
 * NCMD and DCMD messages into commands. The constructor registers a will factory with the session,
 * and every publish first checks that the connected will belongs to this node. An NBIRTH must be
 * delivered on the current connection before any other payload goes out, and the sequence advances
 * only when a publish is delivered. Delivered births and device deaths fill type tables under
 * `_gate`, which `Dispatch` reads to give untyped command metrics a type. `DisposeAsync` sends an
 * NDEATH, then clears the will and the subscriptions and disposes the lease.
 */
using System.Runtime.CompilerServices;
using Google.Protobuf;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using MQTTnet.Protocol;
using Opc.Ua.Edge.Translator.Interfaces;
using SerilogLogger = Serilog.ILogger;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The Sparkplug B state of one edge node on one broker lease (spBv1.0 §12.2, §12.7).
///
/// Every method works on the broker session's current connection and the death certificate (will) that
/// connection carries. A payload is only published while the connection carries this node's own will.
///
/// An NBIRTH opens sequence 0 and carries the bdSeq of the will together with `Node Control/Rebirth`; every
/// other payload takes the next sequence, wrapping from 255 to 0. The sequence advances only once a payload
/// was delivered. Births and deaths of devices are remembered so that the data types of incoming command
/// metrics can be resolved.
///
/// Node Control commands arrive on NCMD and device commands on DCMD (spBv1.0 §12.2).
/// </summary>
internal sealed class MqttSparkplugEdgeNodeLease : ISparkplugEdgeNodeLease
{
    private const string BirthDeathSequenceMetric = "bdSeq";
    private const string RebirthMetric = "Node Control/Rebirth";
    private const string NodeControlFolder = "Node Control/";
    /// <summary>
    /// Sequences run modulo this count, so after 255 the next payload takes (255 + 1) % 256 = 0.
    /// </summary>
    private const int SequenceCount = 256;

    private readonly MqttBrokerLease _lease;
    private readonly TimeProvider _time;
    private readonly TimeSpan _communicationTimeout;
    private readonly Action<MqttInboundMessage> _dispatch;

    // Publishes go out one at a time so the sequence stays in order; changing the command subscriptions is
    // serialised on its own.
    private readonly SemaphoreSlim _publishing = new(1, 1);
    /// <summary>
    /// Only one `ListenForCommandsAsync` runs at a time, so two callers cannot compute topic
    /// differences against the same `_topics`.
    /// </summary>
    private readonly SemaphoreSlim _listening = new(1, 1);
    /// <summary>
    /// Guards `_topics`, `_onCommand`, the type tables, `_disposed` and `_bornOn`, which are shared
    /// by publishing, dispatch, listening and disposal.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// The command topics last handed to the session; the set is swapped for a new one, never
    /// changed in place.
    /// </summary>
    private HashSet<string> _topics = new(StringComparer.Ordinal);
    private Action<SparkplugInboundCommand>? _onCommand;
    /// <summary>
    /// Metric name to data type from the last delivered NBIRTH, including `bdSeq` and `Node
    /// Control/Rebirth`.
    /// </summary>
    private Dictionary<string, SparkplugDataType> _nodeTypes = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by device id; an entry exists only between a delivered DBIRTH and a delivered DDEATH
    /// or the next NBIRTH.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, SparkplugDataType>> _deviceTypes = new(StringComparer.Ordinal);
    private bool _disposed;

    /// <summary>The connection the node was born on.</summary>
    private DateTime? _bornOn;

    /// <summary>The sequence of the last delivered payload (spBv1.0 §12.7).</summary>
    private ulong _sequence;

    /// <param name="communicationTimeout">
    /// How long the NDEATH published on disposal may take before it is given up.
    /// </param>
    public MqttSparkplugEdgeNodeLease(
        MqttBrokerLease lease,
        string groupId,
        string edgeNodeId,
        TimeProvider time,
        TimeSpan communicationTimeout)
    {
        _lease = lease ?? throw new ArgumentNullException(nameof(lease));

        if (!MqttTopic.IsSparkplugId(groupId))
        {
            throw new ArgumentException($"'{groupId}' is no Sparkplug B group id.", nameof(groupId));
        }

        if (!MqttTopic.IsSparkplugId(edgeNodeId))
        {
            throw new ArgumentException($"'{edgeNodeId}' is no Sparkplug B edge node id.", nameof(edgeNodeId));
        }

        GroupId = groupId;
        EdgeNodeId = edgeNodeId;
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _communicationTimeout = communicationTimeout;
        // The delegate is created once so that the same instance goes to every `ListenAsync` and
        // `Unlisten` call.
        _dispatch = Dispatch;

        // The will belongs to this node, so only this node's death certificate is carried by the connection
        // (spBv1.0 §12.2).
        _lease.Session.UseWill(this, NextWill);
    }

    public string GroupId { get; }

    public string EdgeNodeId { get; }

    internal MqttBrokerSession Session => _lease.Session;

    /// <summary>
    /// A ready session is not enough: another owner's will may be on the connection, and then this
    /// node counts as disconnected.
    /// </summary>
    public bool IsConnected => Session.IsReady && OwnsConnection(Session.ConnectedWill);

    public DateTime? ConnectedSinceUtc => OwnsConnection(Session.ConnectedWill) ? Session.ConnectedSinceUtc : null;

    /// <summary>The bdSeq of this node's own current session, if the current connection carries its will.</summary>
    public long? BirthDeathSequence =>
        Session.ConnectedWill is { State: long sequence } will && OwnsConnection(will) ? sequence : null;

    /// <summary>
    /// Device ids are checked by `RequireDevice` before `PublishAsync` is entered, so an invalid id
    /// throws synchronously instead of producing a faulted task.
    /// </summary>
    public Task<MqttPublishReceipt> PublishNodeBirthAsync(
        IReadOnlyList<SparkplugOutboundMetric> metrics,
        CancellationToken cancellationToken) =>
        PublishAsync("NBIRTH", device: null, metrics, cancellationToken);

    public Task<MqttPublishReceipt> PublishDeviceBirthAsync(
        string deviceId,
        IReadOnlyList<SparkplugOutboundMetric> metrics,
        CancellationToken cancellationToken) =>
        PublishAsync("DBIRTH", RequireDevice(deviceId), metrics, cancellationToken);

    public Task<MqttPublishReceipt> PublishNodeDataAsync(
        IReadOnlyList<SparkplugOutboundMetric> metrics,
        CancellationToken cancellationToken) =>
        PublishAsync("NDATA", device: null, metrics, cancellationToken);

    public Task<MqttPublishReceipt> PublishDeviceDataAsync(
        string deviceId,
        IReadOnlyList<SparkplugOutboundMetric> metrics,
        CancellationToken cancellationToken) =>
        PublishAsync("DDATA", RequireDevice(deviceId), metrics, cancellationToken);

    /// <summary>
    /// A DDEATH carries no metrics; once it is delivered, that device's type table is dropped.
    /// </summary>
    public Task<MqttPublishReceipt> PublishDeviceDeathAsync(
        string deviceId,
        CancellationToken cancellationToken) =>
        PublishAsync("DDEATH", RequireDevice(deviceId), [], cancellationToken);

    private async Task<MqttPublishReceipt> PublishAsync(
        string messageType,
        string? device,
        IReadOnlyList<SparkplugOutboundMetric> metrics,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(metrics);

        // Holding `_publishing` across the whole publish keeps two callers from computing the same
        // next sequence.
        await _publishing.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // A will owned by another node is treated the same as no will, so the check below
            // skips the publish.
            var will = Session.ConnectedWill;

            if (!OwnsConnection(will))
            {
                will = null;
            }

            var connection = Session.ConnectedSinceUtc;

            // Every failed precondition returns a skipped receipt instead of throwing; the bdSeq
            // comes from the will's `State`.
            if (!Session.IsReady || will is null || connection is null || will.State is not long bdSeq)
            {
                return new(
                    MqttPublishReceiptStatus.SkippedDisconnected,
                    $"The connection to the broker at {Session.Settings.Authority} does not carry the edge node's death " +
                    "certificate yet, so nothing was sent.");
            }

            // `_bornOn` holds the `ConnectedSinceUtc` of the last delivered NBIRTH. After a
            // reconnect the timestamp differs, so NDATA, DBIRTH and the rest are skipped until a
            // new NBIRTH is delivered.
            if (messageType != "NBIRTH" && _bornOn != connection)
            {
                return new(
                    MqttPublishReceiptStatus.SkippedDisconnected,
                    "The edge node has not announced its birth on this connection yet, so nothing was sent.");
            }

            var timestamp = SparkplugValues.ToMilliseconds(_time.GetUtcNow().UtcDateTime);

            // The two extra slots are for the `bdSeq` and Rebirth metrics that only an NBIRTH
            // adds.
            var encoded = new List<SparkplugMetric>(metrics.Count + 2);

            // spBv1.0 §12.2: an NBIRTH carries the bdSeq and `Node Control/Rebirth`.
            if (messageType == "NBIRTH")
            {
                // The bdSeq in the birth is the one from the connected will, so the NBIRTH and the
                // NDEATH carry the same number.
                encoded.Add(BirthDeathSequenceOf(bdSeq, timestamp));
                encoded.Add(new(
                    RebirthMetric,
                    null,
                    timestamp,
                    SparkplugDataType.Boolean,
                    false,
                    false,
                    false,
                    null));
            }

            // Caller metrics follow the two control metrics, so `Remember` records the control
            // metrics as well.
            encoded.AddRange(metrics.Select(SparkplugEdgeMetrics.MetricOf));

            // An NBIRTH opens sequence 0; every other payload takes the next one, wrapping from 255 to 0. The
            // sequence only advances once the payload was delivered.
            var sequence = messageType == "NBIRTH" ? 0UL : (_sequence + 1) % SequenceCount;

            var payload = SparkplugPayloadCodec.Encode(timestamp, encoded, sequence);
            var receipt = await Session.PublishAsync(
                MqttTopic.Sparkplug(GroupId, messageType, EdgeNodeId, device),
                payload,
                MqttQualityOfServiceLevel.AtMostOnce,
                false,
                cancellationToken).ConfigureAwait(false);

            // An undelivered publish leaves `_sequence` and the type tables unchanged, so a retry
            // reuses the same number. An undelivered NBIRTH leaves `_bornOn` unchanged, so other
            // publishes keep being skipped.
            if (receipt.IsDelivered)
            {
                _sequence = sequence;
                Remember(messageType, device, encoded, connection.Value);
            }

            return receipt;
        }
        finally
        {
            _publishing.Release();
        }
    }

    /// <summary>
    /// Updates the type tables and the birth connection under `_gate` so that `Dispatch` never
    /// reads a half-updated table; other message types change nothing here.
    /// </summary>
    private void Remember(
        string messageType,
        string? device,
        IReadOnlyList<SparkplugMetric> encoded,
        DateTime connection)
    {
        lock (_gate)
        {
            switch (messageType)
            {
                case "NBIRTH":
                    _bornOn = connection;
                    _nodeTypes = TypesOf(encoded);
                    // A new node birth discards every device table, so devices must be born again
                    // before their commands can be typed from a birth.
                    _deviceTypes.Clear();
                    break;
                case "DBIRTH":
                    _deviceTypes[device!] = TypesOf(encoded);
                    break;
                case "DDEATH":
                    _deviceTypes.Remove(device!);
                    break;
            }
        }
    }

    /// <summary>
    /// Metrics without a name are skipped; when a name occurs twice, the later metric's type wins.
    /// </summary>
    private static Dictionary<string, SparkplugDataType> TypesOf(IReadOnlyList<SparkplugMetric> metrics)
    {
        var types = new Dictionary<string, SparkplugDataType>(StringComparer.Ordinal);

        foreach (var metric in metrics)
        {
            if (metric.Name is { } name)
            {
                types[name] = metric.DataType;
            }
        }

        return types;
    }

    /// <summary>
    /// Passed to the session as the will factory. Each call takes the next bdSeq for this broker,
    /// group and node and builds an NDEATH without a sequence. The callback returns the number
    /// through `SparkplugBirthDeathSequences.Return`, and the number is stored as the will's
    /// `State`, where `PublishAsync` and `BirthDeathSequence` read it.
    /// </summary>
    private MqttWill NextWill()
    {
        var sequence = SparkplugBirthDeathSequences.Next(Session.BrokerId, GroupId, EdgeNodeId);
        var timestamp = SparkplugValues.ToMilliseconds(_time.GetUtcNow().UtcDateTime);

        var topic = MqttTopic.Sparkplug(GroupId, "NDEATH", EdgeNodeId);
        var payload = SparkplugPayloadCodec.Encode(timestamp, [BirthDeathSequenceOf(sequence, timestamp)], null);

        return new(
            topic,
            payload,
            this,
            sequence,
            () => SparkplugBirthDeathSequences.Return(Session.BrokerId, GroupId, EdgeNodeId, sequence));
    }

    /// <summary>
    /// bdSeq is sent as Int64, with the value stored in the metric's unsigned slot through a cast.
    /// </summary>
    private static SparkplugMetric BirthDeathSequenceOf(long sequence, ulong timestampMs) =>
        new(
            BirthDeathSequenceMetric,
            null,
            timestampMs,
            SparkplugDataType.Int64,
            false,
            false,
            (ulong)sequence,
            null);

    /// <summary>
    /// Ownership is reference identity with this lease instance, not equality of group or node ids.
    /// </summary>
    private bool OwnsConnection(MqttWill? will) => will is not null && ReferenceEquals(will.Owner, this);

    public async Task ListenForCommandsAsync(
        IReadOnlyCollection<string> deviceIds,
        Action<SparkplugInboundCommand> onCommand,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(deviceIds);
        ArgumentNullException.ThrowIfNull(onCommand);

        await _listening.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // The NCMD topic is always wanted, even when no devices are passed.
            var wanted = new HashSet<string>(StringComparer.Ordinal)
            {
                MqttTopic.Sparkplug(GroupId, "NCMD", EdgeNodeId)
            };

            // Device ids that fail `IsSparkplugId` are dropped silently instead of throwing.
            foreach (var deviceId in deviceIds.Where(MqttTopic.IsSparkplugId))
            {
                wanted.Add(MqttTopic.Sparkplug(GroupId, "DCMD", EdgeNodeId, deviceId));
            }

            string[] added;
            string[] removed;

            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                // The handler is replaced even when the topic set is unchanged, so a caller can
                // swap handlers without resubscribing.
                _onCommand = onCommand;

                if (wanted.SetEquals(_topics))
                {
                    return;
                }

                // With a current set {NCMD, DCMD/a} and wanted {NCMD, DCMD/b}, `added` is [DCMD/b]
                // and `removed` is [DCMD/a].
                added = wanted.Where(topic => !_topics.Contains(topic)).ToArray();
                removed = _topics.Where(topic => !wanted.Contains(topic)).ToArray();
                _topics = wanted;
            }

            await _lease.Session.ListenAsync(added, removed, _dispatch, cancellationToken).ConfigureAwait(false);

            // A node disposed while the subscription was awaited did not unregister the topics added here, so
            // they are removed again.
            bool disposed;

            lock (_gate)
            {
                disposed = _disposed;
            }

            if (disposed)
            {
                _lease.Session.Unlisten(added, _dispatch);
            }
        }
        finally
        {
            _listening.Release();
        }
    }

    /// <summary>
    /// Runs for every message the session delivers on this node's topics. It reads the handler
    /// under `_gate`, and after disposal the handler is null, so messages are dropped.
    /// </summary>
    private void Dispatch(MqttInboundMessage message)
    {
        Action<SparkplugInboundCommand>? onCommand;

        lock (_gate)
        {
            onCommand = _onCommand;
        }

        // Messages on other Sparkplug types, or on topics that do not parse, are ignored.
        if (onCommand is null || !SparkplugTopicName.TryParse(message.Topic, out var topic) || topic.MessageType is not ("NCMD" or "DCMD"))
        {
            return;
        }

        SparkplugPayload payload;

        try
        {
            payload = SparkplugPayloadCodec.Decode(message.Payload.ToArray());
        }
        catch (InvalidProtocolBufferException)
        {
            // An undecodable payload is still reported, with no metrics, no rebirth request and
            // the last flag set to true.
            onCommand(new(message.Topic, topic.DeviceId, false, Array.Empty<SparkplugInboundMetric>(), message.Retained, true));
            return;
        }

        var pathDies = false;
        var metrics = new List<SparkplugInboundMetric>();

        lock (_gate)
        {
            // `types` is null for a device without a delivered DBIRTH; its untyped metrics then
            // fall back to `Unknown`.
            var types = topic.DeviceId is null ? _nodeTypes : _deviceTypes.GetValueOrDefault(topic.DeviceId);

            foreach (var metric in payload.Metrics)
            {
                if (metric.Name is not { } name)
                {
                    // A metric without a name cannot be bound to anything this node keeps.
                    continue;
                }

                if (topic.DeviceId is null && string.Equals(name, RebirthMetric, StringComparison.Ordinal))
                {
                    // Rebirth is never forwarded as a metric; any Rebirth metric with the value
                    // true sets the flag, and false values leave it unchanged.
                    pathDies |= metric.Value is true;
                    continue;
                }

                // Other Node Control commands are not supported and are only logged.
                if (topic.DeviceId is null && name.StartsWith(NodeControlFolder, StringComparison.Ordinal))
                {
                    Log.Information(
                        "The Sparkplug B command {Metric} to the station's edge node {Group}/{Node} on {Broker} " +
                        "was ignored.",
                        name,
                        GroupId,
                        EdgeNodeId,
                        Session.Settings.Authority);
                    continue;
                }

                // When a command metric arrives with the default data type, the type recorded at
                // birth is used. For example, a metric `Speed` born as Float is converted as
                // Float.
                var type = metric.DataType != default(SparkplugDataType)
                    ? metric.DataType
                    : types?.GetValueOrDefault(name) ?? SparkplugDataType.Unknown;

                metrics.Add(new(name, metric.IsNull ? null : SparkplugValues.ToClr(type, metric.Value)));
            }
        }

        // The command is reported even when every metric was filtered out, so a Rebirth-only NCMD
        // reaches the handler with an empty list.
        onCommand(new(message.Topic, topic.DeviceId, pathDies, metrics, message.Retained, false));
    }

    /// <summary>
    /// Publishes the node's NDEATH while the connection still carries its will, bounded by the communication
    /// timeout, then removes the will and the command subscriptions and hands the lease back (spBv1.0 §15.5).
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        string[] topics;

        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Setting `_disposed` and clearing the handler first makes a second dispose return at
            // once and makes `Dispatch` drop messages from this point on.
            _disposed = true;
            _onCommand = null;
            topics = _topics.ToArray();
        }

        // The NDEATH is sent only while this node's will is on a ready connection, and it reuses
        // that will's bdSeq so that it matches the will the broker holds.
        if (IsConnected && BirthDeathSequence is { } sequence)
        {
            try
            {
                // If the timeout cancels the publish, the cancellation is swallowed so that the
                // will, the subscriptions and the lease are still released below.
                using var timeout = new CancellationTokenSource(_communicationTimeout);
                var timestamp = SparkplugValues.ToMilliseconds(_time.GetUtcNow().UtcDateTime);

                await Session.PublishAsync(
                    MqttTopic.Sparkplug(GroupId, "NDEATH", EdgeNodeId),
                    SparkplugPayloadCodec.Encode(timestamp, [BirthDeathSequenceOf(sequence, timestamp)], null),
                    MqttQualityOfServiceLevel.AtLeastOnce,
                    false,
                    timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        // The will is cleared only after the explicit NDEATH, so the connection keeps this node's
        // death certificate until then.
        Session.ClearWill(this);
        Session.Unlisten(topics, _dispatch);
        await _lease.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Blocks the calling thread until the asynchronous disposal completes.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    private static string RequireDevice(string deviceId)
    {
        if (!MqttTopic.IsSparkplugId(deviceId))
        {
            throw new ArgumentException($"'{deviceId}' is no Sparkplug B device id.", nameof(deviceId));
        }

        return deviceId;
    }

    /// <summary>
    /// Builds a logger tagged with the broker authority each time it is read.
    /// </summary>
    private SerilogLogger Log => AppLog.For(Lab.Desktop.Domain.Components.Communication.Primitives.LogSource.Connector, "MQTT").ForContext("Broker", Session.Settings.Authority);
}
