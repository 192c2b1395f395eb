/*
 * Publishes one Sparkplug edge node and its devices to a broker through a lease, and remembers
 * what the broker last accepted so that each pass sends only what is needed. RunSessionAsync
 * builds a fresh metric tree, renews command listening, and then either rebirths the whole node or
 * syncs device deaths and births and sends changed values. The passes share the birth record
 * (_lastSentAt, _lastSentNodeShape, _devicePayloads) and the per-metric record (_shownMetrics).
 * Any rejected publish clears _lastSentAt through PublishRejection, so the next pass starts again
 * with a full birth. Inbound commands reach OnInboundCommand as a callback. They raise a rebirth
 * flag that the next pass reads, or they are handed on to the write service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Opc.Ua.Edge.Translator.Interfaces;

namespace App.Mqtt;

/// <summary>
/// The Sparkplug edge node this application serves on one broker, and what it last published there.
/// </summary>
internal sealed class SparkplugNodeSession
{
    /// <summary>
    /// The shape each device was last born with, keyed by device.
    /// </summary>
    private readonly Dictionary<string, string> _devicePayloads = new(StringComparer.Ordinal);

    /// <summary>
    /// Per (device, metric name), holds the signature and value of the metric as last accepted by
    /// the broker. Changed compares against it, and BuildMetric reuses its value for uncertain
    /// tags. Every birth clears it, and a device's entries are removed when that device dies.
    /// </summary>
    private readonly Dictionary<(string Device, string Name), MetricState> _shownMetrics = [];
    private readonly Guid _brokerId;
    private readonly ICommunicationService _communication;
    private readonly ILogicVariableRegistry _variables;
    private readonly ILogicAlarmRegistry _alarms;
    private readonly ILogicFolderRegistry _folders;
    private readonly MqttPublicationLogger _journal;
    /// <summary>
    /// When null, metric writes in inbound commands are dropped because EnqueueSparkplugCommand is
    /// called through ?.
    /// </summary>
    private readonly MqttWriteService? _writer;
    private readonly TimeProvider _time;
    /// <summary>
    /// How long publishing is held back after a rejection other than a disconnect.
    /// </summary>
    private readonly TimeSpan _retryDelay;
    /// <summary>
    /// Created once in the constructor, so every pass hands the lease the same delegate instance.
    /// </summary>
    private readonly Action<SparkplugInboundCommand> _onInboundCommand;

    /// <summary>
    /// The connection time the node was last born under, or null when no birth stands.
    /// </summary>
    private DateTime? _lastSentAt;
    /// <summary>
    /// The NBIRTH shape last accepted, compared ordinally with the tree's NodeShape to detect a
    /// change in the node's own metrics.
    /// </summary>
    private string? _lastSentNodeShape;

    /// <summary>
    /// When publishing may be tried again after a rejected publish; null when nothing holds it back.
    /// </summary>
    private DateTimeOffset? _nextAttemptAt;

    /// <summary>
    /// Set to 1 by an accepted, non-retained rebirth command. A pass swaps it back to 0 with
    /// Interlocked, so each request triggers at most one birth.
    /// </summary>
    private int _inboundNodeRebirthNeeded;
    /// <summary>
    /// Volatile, so a change made through BrokerName is seen by later passes and by the command
    /// callback.
    /// </summary>
    private volatile string _brokerName;
    private readonly ISparkplugEdgeNodeLease _lease;

    public SparkplugNodeSession(
        ISparkplugEdgeNodeLease lease,
        Guid brokerId,
        string brokerName,
        ICommunicationService communication,
        ILogicVariableRegistry variables,
        ILogicAlarmRegistry alarms,
        ILogicFolderRegistry folders,
        MqttPublicationLogger journal,
        MqttWriteService? writer,
        TimeProvider time,
        TimeSpan retryDelay)
    {
        _lease = lease;
        _brokerId = brokerId;
        _brokerName = brokerName;
        _communication = communication;
        _variables = variables;
        _alarms = alarms;
        _folders = folders;
        _journal = journal;
        _writer = writer;
        _time = time;
        _retryDelay = retryDelay;
        _onInboundCommand = OnInboundCommand;
    }

    /// <summary>The edge node joined under this broker.</summary>
    public ISparkplugEdgeNodeLease Lease => _lease;

    public string BrokerName
    {
        get => _brokerName;
        set => _brokerName = value;
    }

    /// <summary>
    /// Runs one publishing pass: a node birth when the connection is new, a host asked for a
    /// rebirth, or the node's own metrics changed shape; otherwise device deaths and births for
    /// devices that left, arrived or changed shape, followed by the changed values.
    /// </summary>
    public async Task RunSessionAsync(IReadOnlyList<MqttPublishEntry> entries, CancellationToken cancellationToken)
    {
        // Rebuilt on every pass from the current devices, variables, alarms and folders, so shape
        // changes show up without a separate notification.
        var tree = MetricTree.Build(entries, _communication.Connector.Devices, _variables.Variables, _alarms.Alarms, _folders.Folders);

        // Runs on every pass, even a disconnected one, with the devices that currently accept
        // writes.
        await Lease.ListenForCommandsAsync(tree.DevicesTakingWrites, _onInboundCommand, cancellationToken).ConfigureAwait(false);

        if (!Lease.IsConnected)
        {
            return;
        }

        var time = _time.GetUtcNow();

        // Backoff after a rejection. For example, with a 5 s retry delay and a rejection at
        // 10:00:00, every pass before 10:00:05 ends here without publishing.
        if (_nextAttemptAt is { } nextAttemptAt && nextAttemptAt > time)
        {
            return;
        }

        _nextAttemptAt = null;

        var connectedSince = Lease.ConnectedSinceUtc;
        // Reading and resetting the flag in one step means a request that arrives after this line
        // is kept for the next pass rather than lost.
        var rebirthRequested = Interlocked.Exchange(ref _inboundNodeRebirthNeeded, 0) == 1;

        // Checked in this order, so a new connection wins over the other reasons. Because any
        // rejection sets _lastSentAt to null, connectedSince then differs from it, and the next
        // allowed pass takes the birth path.
        string? nodeReason = connectedSince != _lastSentAt ? "the connection opened"
            : rebirthRequested ? "a host asked for a rebirth"
            : !string.Equals(tree.NodeShape, _lastSentNodeShape, StringComparison.Ordinal)
                ? "the edge node's own metrics changed"
                : null;

        // Built once per pass and shared by every BuildMetric call. TryAdd keeps the first
        // variable when an Id repeats.
        var variables = BuildVariableTable();

        // The && short-circuits, so data goes out only after every device death and birth in the
        // sync was accepted.
        var published = nodeReason is not null
            ? await PublishBirthAsync(tree, connectedSince, nodeReason, variables, time, cancellationToken).ConfigureAwait(false)
            : await SyncDevicesAsync(tree, variables, time, cancellationToken).ConfigureAwait(false)
                && await PublishDataAsync(tree, variables, time, cancellationToken).ConfigureAwait(false);

        // Reached on every fully accepted pass, including passes that had nothing to send.
        if (published)
        {
            _journal.LogPublishRecovered(BrokerName);
        }
    }

    private Dictionary<Guid, VariableDefinition> BuildVariableTable()
    {
        var variables = new Dictionary<Guid, VariableDefinition>();

        foreach (var variable in _variables.Variables)
        {
            variables.TryAdd(variable.Id, variable);
        }

        return variables;
    }

    /// <summary>
    /// Publishes NBIRTH for the node and DBIRTH for every device, and returns true once all were
    /// accepted. On a connection that is still the one the last birth went out on, devices no
    /// longer served are retired first.
    /// </summary>
    private async Task<bool> PublishBirthAsync(
        MetricTree tree,
        DateTime? connectedSince,
        string reason,
        IReadOnlyDictionary<Guid, VariableDefinition> variables,
        DateTimeOffset time,
        CancellationToken cancellationToken)
    {
        // The connection is unchanged, so the broker still holds the earlier device births.
        // Devices that are gone get DDEATH before the records are wiped. On a new connection this
        // step is skipped.
        if (connectedSince == _lastSentAt)
        {
            var staleDevices = _devicePayloads.Keys.Where(device => !tree.Devices.ContainsKey(device)).ToArray();

            for (var index = 0; index < staleDevices.Length; index++)
            {
                var device = staleDevices[index];
                var deathReceipt = await Lease.PublishDeviceDeathAsync(device, cancellationToken).ConfigureAwait(false);

                if (!PublishRejection(deathReceipt, "DDEATH", device, time))
                {
                    return false;
                }
            }
        }

        // Everything is forgotten before NBIRTH, so a failure anywhere below leaves no stale
        // record and a later pass births from scratch.
        _lastSentAt = null;
        _lastSentNodeShape = null;
        _devicePayloads.Clear();
        _shownMetrics.Clear();

        var metrics = tree.NodeMetrics.Select(metric => BuildMetric(metric, variables, time)).ToArray();
        var receipt = await Lease.PublishNodeBirthAsync(metrics, cancellationToken).ConfigureAwait(false);

        if (!PublishRejection(receipt, "NBIRTH", deviceId: null, time))
        {
            return false;
        }

        // Recorded only after NBIRTH is accepted. A later DBIRTH rejection sets _lastSentAt to
        // null again through PublishRejection.
        _lastSentAt = connectedSince;
        _lastSentNodeShape = tree.NodeShape;
        RecordMetrics(tree.NodeMetrics, metrics);

        foreach (var (device, deviceMetrics) in tree.Devices)
        {
            if (!await PublishDeviceBirthAsync(tree, device, deviceMetrics, variables, time, cancellationToken).ConfigureAwait(false))
            {
                return false;
            }
        }

        // Logged only when NBIRTH and every DBIRTH were accepted.
        _journal.LogEdgeNodeBirth(
            BrokerName,
            Lease.GroupId,
            Lease.EdgeNodeId,
            metrics.Length,
            tree.Devices.Count,
            reason);

        return true;
    }

    /// <summary>
    /// Retires devices no longer served, then births devices that are new or whose shape changed,
    /// retiring the old one first.
    /// </summary>
    private async Task<bool> SyncDevicesAsync(
        MetricTree tree,
        IReadOnlyDictionary<Guid, VariableDefinition> variables,
        DateTimeOffset time,
        CancellationToken cancellationToken)
    {
        // Uses the helper, which also drops the device's records once its DDEATH is accepted.
        var staleDevices = _devicePayloads.Keys.Where(device => !tree.Devices.ContainsKey(device)).ToArray();

        for (var index = 0; index < staleDevices.Length; index++)
        {
            if (!await PublishDeviceDeathAsync(staleDevices[index], time, cancellationToken).ConfigureAwait(false))
            {
                return false;
            }
        }

        foreach (var (device, deviceMetrics) in tree.Devices)
        {
            if (_devicePayloads.TryGetValue(device, out var lastPayload))
            {
                // The same description means the device is unchanged. A different description gets
                // DDEATH and then DBIRTH. A device with no record goes straight to birth.
                if (string.Equals(lastPayload, tree.DescribeDevice(device), StringComparison.Ordinal))
                {
                    continue;
                }

                if (!await PublishDeviceDeathAsync(device, time, cancellationToken).ConfigureAwait(false))
                {
                    return false;
                }
            }

            if (!await PublishDeviceBirthAsync(tree, device, deviceMetrics, variables, time, cancellationToken).ConfigureAwait(false))
            {
                return false;
            }
        }

        return true;
    }

    private async Task<bool> PublishDeviceBirthAsync(
        MetricTree tree,
        string deviceId,
        IReadOnlyList<PlannedMetric> deviceMetrics,
        IReadOnlyDictionary<Guid, VariableDefinition> variables,
        DateTimeOffset time,
        CancellationToken cancellationToken)
    {
        // Values come from the current sources at this pass's time, and the same array is what
        // gets recorded.
        var values = deviceMetrics.Select(metric => BuildMetric(metric, variables, time)).ToArray();
        var receipt = await Lease.PublishDeviceBirthAsync(deviceId, values, cancellationToken).ConfigureAwait(false);

        if (!PublishRejection(receipt, "DBIRTH", deviceId, time))
        {
            return false;
        }

        // The device's shape is recorded only after the broker accepted DBIRTH, so a rejected
        // birth is retried on a later pass.
        _devicePayloads[deviceId] = tree.DescribeDevice(deviceId);
        RecordMetrics(deviceMetrics, values);

        return true;
    }

    private async Task<bool> PublishDeviceDeathAsync(string deviceId, DateTimeOffset time, CancellationToken cancellationToken)
    {
        var receipt = await Lease.PublishDeviceDeathAsync(deviceId, cancellationToken).ConfigureAwait(false);

        if (!PublishRejection(receipt, "DDEATH", deviceId, time))
        {
            return false;
        }

        _devicePayloads.Remove(deviceId);

        // The keys are copied with ToArray first, because removing entries while enumerating the
        // dictionary's Keys would throw.
        foreach (var key in _shownMetrics.Keys.Where(key => key.Device == deviceId).ToArray())
        {
            _shownMetrics.Remove(key);
        }

        return true;
    }

    /// <summary>
    /// Publishes NDATA for the node and DDATA per device, each carrying only the metrics whose
    /// value or quality changed since they were last shown.
    /// </summary>
    private async Task<bool> PublishDataAsync(
        MetricTree tree,
        IReadOnlyDictionary<Guid, VariableDefinition> variables,
        DateTimeOffset time,
        CancellationToken cancellationToken)
    {
        // Node metrics are handled before any device, and a rejection stops the pass before later
        // devices are sent.
        var (metrics, values) = Changed(tree.NodeMetrics, variables, time);

        if (values.Count > 0)
        {
            var receipt = await Lease.PublishNodeDataAsync(values, cancellationToken).ConfigureAwait(false);

            if (!PublishRejection(receipt, "NDATA", deviceId: null, time))
            {
                return false;
            }

            // Only the metrics actually sent are recorded, so unchanged ones keep their earlier
            // record.
            RecordMetrics(metrics, values);
        }

        foreach (var (device, deviceMetrics) in tree.Devices)
        {
            var (changedMetrics, changedValues) = Changed(deviceMetrics, variables, time);

            if (changedValues.Count == 0)
            {
                continue;
            }

            var receipt = await Lease.PublishDeviceDataAsync(device, changedValues, cancellationToken).ConfigureAwait(false);

            if (!PublishRejection(receipt, "DDATA", device, time))
            {
                return false;
            }

            RecordMetrics(changedMetrics, changedValues);
        }

        return true;
    }

    /// <summary>
    /// Splits out the metrics whose signature differs from the last one shown for them.
    /// </summary>
    private (List<PlannedMetric> Metrics, List<SparkplugOutboundMetric> Values) Changed(
        IReadOnlyList<PlannedMetric> metrics,
        IReadOnlyDictionary<Guid, VariableDefinition> variables,
        DateTimeOffset time)
    {
        var changed = new List<PlannedMetric>();
        var values = new List<SparkplugOutboundMetric>();

        foreach (var metric in metrics)
        {
            // Every metric is built on every pass, including a tag refresh, before it is compared.
            var current = BuildMetric(metric, variables, time);

            // A metric with no record, such as one never shown or cleared by a birth or death,
            // always counts as changed.
            if (_shownMetrics.TryGetValue((metric.DeviceId, metric.Name), out var shown)
                && string.Equals(shown.Key, Signature(current), StringComparison.Ordinal))
            {
                continue;
            }

            changed.Add(metric);
            values.Add(current);
        }

        return (changed, values);
    }

    private void RecordMetrics(IReadOnlyList<PlannedMetric> metrics, IReadOnlyList<SparkplugOutboundMetric> values)
    {
        for (var index = 0; index < metrics.Count; index++)
        {
            var value = values[index];
            // Assumes metrics and values line up index by index, as the callers build them from
            // the same list.
            _shownMetrics[(metrics[index].DeviceId, metrics[index].Name)] = new(Signature(value), value.Value);
        }
    }

    /// <summary>
    /// Returns true when the publish was accepted. Otherwise the standing birth is forgotten, so
    /// the next pass rebirths the node, and unless the connection was lost, publishing waits for
    /// the retry delay and the failure is logged.
    /// </summary>
    private bool PublishRejection(MqttPublishReceipt receipt, string phase, string? deviceId, DateTimeOffset time)
    {
        // Any status other than delivered is a rejection.
        if (receipt.IsDelivered)
        {
            return true;
        }

        // Forgets the node birth even on a disconnect, so the next connected pass sends NBIRTH.
        _lastSentAt = null;

        // A publish skipped because the connection is down gets no backoff and no log entry. Any
        // other failure waits _retryDelay and logs the Sparkplug topic with the cause, or with the
        // status name when no cause is given.
        if (receipt.Status != MqttPublishReceiptStatus.SkippedDisconnected)
        {
            _nextAttemptAt = time + _retryDelay;

            _journal.LogPublishFailures(
                BrokerName,
                MqttTopic.Sparkplug(Lease.GroupId, phase, Lease.EdgeNodeId, deviceId),
                receipt.Cause ?? receipt.Status.ToString());
        }

        return false;
    }

    private static string Signature(SparkplugOutboundMetric metric)
    {
        // Combines quality and the JSON form of the value but not the timestamp, so a new
        // timestamp alone does not trigger NDATA or DDATA. For example, Good with 42 gives
        // "Good|42".
        return $"{metric.Quality}|{MessageBuilder.SerializeToJson(metric.Value)}";
    }

    /// <summary>
    /// The outbound value, quality and timestamp of one metric, read from the tag, variable or
    /// alarm it is served from. An uncertain tag without a value keeps the value last shown.
    /// </summary>
    private SparkplugOutboundMetric BuildMetric(
        PlannedMetric metric,
        IReadOnlyDictionary<Guid, VariableDefinition> variables,
        DateTimeOffset time)
    {
        var row = metric.Row;

        switch (row.Kind)
        {
            case ServedSourceKind.Tag:
            {
                // Tag rows are expected to carry a SourceTagId. A tag that no longer resolves is
                // published as Bad with no value.
                var tag = _communication.ResolveTagById(row.SourceTagId!.Value);

                if (tag is null)
                {
                    return new(metric.Name, metric.Type, null, SparkplugMetricQuality.Bad, time);
                }

                // Refreshed before the snapshot is taken, so the snapshot reflects the latest
                // read.
                _communication.RefreshTag(tag);

                var snapshot = tag.Snapshot();
                // Prefers the source timestamp, then the application timestamp, then the pass
                // time.
                var timestamp = snapshot.SourceTimestamp ?? snapshot.ApplicationTimestamp ?? time;

                // Any quality text other than "good" or "uncertain" maps to Bad.
                var quality = MessageBuilder.DeriveQuality(snapshot) switch
                {
                    "good" => SparkplugMetricQuality.Good,
                    "uncertain" => SparkplugMetricQuality.Uncertain,
                    _ => SparkplugMetricQuality.Bad,
                };

                // Bad metrics never carry a value.
                if (quality == SparkplugMetricQuality.Bad)
                {
                    return new(metric.Name, metric.Type, null, quality, timestamp);
                }

                // If an uncertain tag has no value but was last shown as 17, it is published as 17
                // again. A good tag with no value is published as null.
                var value = snapshot.Value
                    ?? (quality == SparkplugMetricQuality.Uncertain
                        && _shownMetrics.TryGetValue((metric.DeviceId, metric.Name), out var shown)
                            ? shown.Value
                            : null);

                return new(metric.Name, metric.Type, value, quality, timestamp);
            }

            case ServedSourceKind.Variable:
            {
                // A variable missing from this pass's table breaks out to the Bad result at the
                // end.
                var definition = variables.GetValueOrDefault(row.SourceVariableId!.Value);

                if (definition is not null)
                {
                    var snapshot = definition.Snapshot();
                    // A snapshot that is not Good is published with no value and Bad quality.
                    object? value = snapshot.Good ? snapshot.Value : null;

                    return new(
                        metric.Name,
                        metric.Type,
                        value,
                        value is null ? SparkplugMetricQuality.Bad : SparkplugMetricQuality.Good,
                        snapshot.ApplicationTimestamp ?? time);
                }

                break;
            }

            case ServedSourceKind.Alarm:
            {
                var alarm = _alarms.ResolveAlarmById(row.SourceAlarmId!.Value);

                if (alarm is not null)
                {
                    // State is sent as its integer and Priority as its name. Any other member,
                    // including none, sends the alarm message, or an empty string when the message
                    // is null.
                    object value = metric.AlarmMember switch
                    {
                        "Active" => alarm.IsActive,
                        "Acked" => alarm.IsAcked,
                        "State" => (int)alarm.CurrentState,
                        "Priority" => alarm.Priority.ToString(),
                        _ => alarm.Message ?? string.Empty,
                    };

                    return new(metric.Name, metric.Type, value, SparkplugMetricQuality.Good, alarm.LastTransitionAt() ?? time);
                }

                break;
            }
        }

        // Reached for a missing variable, a missing alarm or an unhandled kind.
        return new(metric.Name, metric.Type, null, SparkplugMetricQuality.Bad, time);
    }

    private void OnInboundCommand(SparkplugInboundCommand command)
    {
        // An undecodable message is logged and nothing else in it is acted on.
        if (command.Undecodable)
        {
            _journal.LogMetricCommandFailures(BrokerName, command.Topic, null, "the message is not a Sparkplug B payload");
            return;
        }

        if (command.Rebirth)
        {
            // A retained rebirth request is never acted on.
            if (command.Retained)
            {
                _journal.LogMetricCommandFailures(
                    BrokerName,
                    command.Topic,
                    "Node Control/Rebirth",
                    "the broker handed over a command it retained, which is never acted on");
            }
            else
            {
                // Only raises the flag. The birth itself happens on the next pass that is
                // connected and not held back.
                Interlocked.Exchange(ref _inboundNodeRebirthNeeded, 1);
            }
        }

        // Handled independently of the rebirth branch, so one command can both request a rebirth
        // and carry writes.
        if (command.Metrics.Count > 0)
        {
            _writer?.EnqueueSparkplugCommand(_brokerId, BrokerName, command);
        }
    }

    /// <summary>The signature last shown for one metric, and its value.</summary>
    private sealed record MetricState(string Key, object? Value);
}
