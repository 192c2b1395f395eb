using System;
using System.Collections.Generic;
using System.Linq;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// One Spark Plug edge node's live picture: its own metric table, its devices' tables, and the
/// liveness handshake that decides whether any of it is still true.
///
/// NBIRTH declares the node's metrics and sends every device back to awaiting its birth. NDEATH
/// silences the node and everything under it, unless its bdSeq names a different birth than the
/// one that stands. DBIRTH and DDEATH do the same for one device.
///
/// Every method locks one gate, so messages accepted on driver threads and reads on other threads
/// see one consistent state. The locked region is a dictionary lookup and a store; it never waits
/// on the network.
/// </summary>
internal sealed class SparkplugEdgeNode
{
    private const string BirthDeathSequenceMetric = "bdSeq";

    private ulong? _birthDeathSequence;
    private readonly object _gate = new();
    private readonly SparkplugMetricTable _node = new();
    private readonly Dictionary<string, SparkplugMetricTable> _devices = new(StringComparer.Ordinal);
    private DateTime _lastRebirthRequestUtc = DateTime.MinValue;

    public SparkplugEdgeNode(string groupId, string edgeNodeId)
    {
        GroupId = groupId;
        EdgeNodeId = edgeNodeId;
    }

    public string GroupId { get; }

    public string EdgeNodeId { get; }

    /// <summary>
    /// Applies one message to the node's state. Returns true when the message shows that the
    /// publisher's state is not known here, so a rebirth should be requested.
    /// </summary>
    public bool Accept(SparkplugTopicName topic, SparkplugPayload payload, DateTime arrivedUtc)
    {
        ArgumentNullException.ThrowIfNull(payload);

        lock (_gate)
        {
            switch (topic.MessageType)
            {
                case "NBIRTH":
                    // A birth with no bdSeq metric, or one not held as ulong or uint, clears the
                    // stored sequence, so the next NDEATH is applied whatever its bdSeq says.
                    _birthDeathSequence = BirthDeathSequence(payload);
                    _node.Birth(payload, arrivedUtc);
                    // Device births belong to the previous node session, so every device goes back
                    // to awaiting its own DBIRTH rather than keeping values declared before this
                    // node birth.
                    foreach (SparkplugMetricTable device in _devices.Values)
                        device.Forget();
                    return false;

                case "NDEATH":
                    // A death is ignored only when both sequences are known and differ; if either
                    // side lacks a bdSeq the death is applied.
                    if (_birthDeathSequence is ulong born
                        && BirthDeathSequence(payload) is ulong died
                        && born != died)
                        return false;

                    _node.Death(arrivedUtc);
                    foreach (SparkplugMetricTable device in _devices.Values)
                        device.Death(arrivedUtc);
                    return false;

                case "NDATA":
                    _node.Data(payload, arrivedUtc);
                    // Data from a node that is not alive is still stored, but the caller is told
                    // the publisher's state is unknown here and a rebirth is wanted.
                    return _node.Liveness != SparkplugLiveness.Alive;

                case "DBIRTH":
                    Device(topic.DeviceId).Birth(payload, arrivedUtc);
                    // A device can be born under a node that is dead or awaiting birth; the table
                    // is filled anyway and a rebirth is still asked for.
                    return _node.Liveness != SparkplugLiveness.Alive;

                case "DDEATH":
                    // A DDEATH for an unseen device id creates its table just to mark it dead.
                    Device(topic.DeviceId).Death(arrivedUtc);
                    return false;

                case "DDATA":
                {
                    SparkplugMetricTable table = Device(topic.DeviceId);
                    table.Data(payload, arrivedUtc);
                    // Either a stale device or a stale node makes the reading untrustworthy, so
                    // either one triggers a rebirth request.
                    return table.Liveness != SparkplugLiveness.Alive
                        || _node.Liveness != SparkplugLiveness.Alive;
                }

                // Unrecognized message types, including commands and state messages, change
                // nothing.
                default:
                    return false;
            }
        }
    }

    /// <summary>Reads one metric of the node (a null device id) or of one of its devices.</summary>
    public SparkplugRead Read(string? deviceId, string metric)
    {
        lock (_gate)
        {
            (SparkplugLiveness liveness, DateTime? diedAtUtc, SparkplugMetricTable? table) = Locate(deviceId);
            // Without a table the metric reads as undeclared with no value, while liveness still
            // reports awaiting birth or dead.
            return table is null
                ? new SparkplugRead(liveness, diedAtUtc, false, null)
                : new SparkplugRead(liveness, diedAtUtc, table.Declares(metric), table.Value(metric));
        }
    }

    public bool IsDead(string? deviceId)
    {
        lock (_gate)
        {
            return Locate(deviceId).Liveness == SparkplugLiveness.Dead;
        }
    }

    public SparkplugDataType? DeclaredType(string? deviceId, string metric)
    {
        lock (_gate)
        {
            SparkplugMetricTable? table = Locate(deviceId).Table;
            return table is null ? null : table.DeclaredType(metric);
        }
    }

    public void Forget()
    {
        lock (_gate)
        {
            // With no stored sequence, any NDEATH that follows is applied.
            _birthDeathSequence = null;
            _node.Forget();
            foreach (SparkplugMetricTable device in _devices.Values)
                device.Forget();
        }
    }

    public bool IsBorn
    {
        get
        {
            lock (_gate)
            {
                return _node.Liveness == SparkplugLiveness.Alive;
            }
        }
    }

    /// <summary>
    /// Claims the right to request a rebirth when the last claim is at least <paramref name="interval"/> old.
    /// </summary>
    public bool TryClaimRebirth(DateTime nowUtc, TimeSpan interval)
    {
        lock (_gate)
        {
            // The first claim always succeeds because the last claim starts at DateTime.MinValue.
            // A clock that steps backwards gives a negative gap, which is below any non-negative
            // interval, so no claim succeeds until time passes the last claim again.
            if (nowUtc - _lastRebirthRequestUtc < interval)
                return false;

            _lastRebirthRequestUtc = nowUtc;
            return true;
        }
    }

    /// <summary>
    /// The declared metrics of the node (a null device id) and of each live device, devices in
    /// ordinal id order.
    /// </summary>
    public IReadOnlyList<(string? DeviceId, IReadOnlyList<KeyValuePair<string, SparkplugDataType>> Metrics)> BirthCatalog()
    {
        lock (_gate)
        {
            List<(string? DeviceId, IReadOnlyList<KeyValuePair<string, SparkplugDataType>> Metrics)> catalog = [];

            // Dead and awaiting-birth tables are left out, so the catalog lists only metrics whose
            // birth still stands.
            if (_node.Liveness == SparkplugLiveness.Alive)
                catalog.Add((null, _node.Declared));

            foreach ((string deviceId, SparkplugMetricTable table) in _devices.OrderBy(entry => entry.Key, StringComparer.Ordinal))
            {
                if (table.Liveness == SparkplugLiveness.Alive)
                    catalog.Add((deviceId, table.Declared));
            }

            return catalog;
        }
    }

    private (SparkplugLiveness Liveness, DateTime? DiedAtUtc, SparkplugMetricTable? Table) Locate(string? deviceId)
    {
        if (deviceId is null)
            return (_node.Liveness, _node.DiedAtUtc, _node);

        // A dead node makes every device under it read dead at the node's death instant, whatever
        // the device's own state; the table is still returned so declared metrics stay visible.
        if (_node.Liveness == SparkplugLiveness.Dead)
        {
            _devices.TryGetValue(deviceId, out SparkplugMetricTable? orphan);
            return (SparkplugLiveness.Dead, _node.DiedAtUtc, orphan);
        }

        // An unknown device id reads as awaiting birth rather than dead, and no table is created
        // for it on a read.
        if (!_devices.TryGetValue(deviceId, out SparkplugMetricTable? device))
            return (SparkplugLiveness.AwaitingBirth, null, null);

        return (device.Liveness, device.DiedAtUtc, device);
    }

    private SparkplugMetricTable Device(string deviceId)
    {
        if (!_devices.TryGetValue(deviceId, out SparkplugMetricTable? device))
        {
            device = new SparkplugMetricTable();
            _devices.Add(deviceId, device);
        }

        return device;
    }

    private static ulong? BirthDeathSequence(SparkplugPayload payload)
    {
        foreach (SparkplugMetric metric in payload.Metrics)
        {
            if (string.Equals(metric.Name, BirthDeathSequenceMetric, StringComparison.Ordinal))
            {
                // Only unsigned 64-bit and 32-bit values count as a bdSeq; any other value type
                // yields no sequence.
                return metric.Value switch
                {
                    ulong wide => wide,
                    uint narrow => narrow,
                    _ => null,
                };
            }
        }

        return null;
    }
}
