using System;
using System.Collections.Generic;
using System.Linq;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The metrics one node or device is publishing: the metrics its birth declared, the metric's
/// name under the alias the birth assigned to it, and the latest value of each.
///
/// Declaring a metric in the birth certificate and storing a value are different acts, and the
/// table keeps them apart: a metric can be declared and still have no value, and a metric that
/// was never declared has neither.
/// </summary>
internal sealed class SparkplugMetricTable
{
    private readonly Dictionary<string, SparkplugDataType> _declared = new(StringComparer.Ordinal);
    private readonly Dictionary<ulong, string> _aliases = [];
    private readonly Dictionary<string, SparkplugMetricValue> _values = new(StringComparer.Ordinal);

    public SparkplugLiveness Liveness { get; private set; } = SparkplugLiveness.AwaitingBirth;

    public DateTime? DiedAtUtc { get; private set; }

    /// <summary>
    /// The metrics the birth certificate declared, in ordinal name order so a read of the
    /// descriptor list is stable across runs.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, SparkplugDataType>> Declared =>
        [.. _declared.OrderBy(entry => entry.Key, StringComparer.Ordinal)];

    public void Birth(SparkplugPayload payload, DateTime arrivedUtc)
    {
        // A birth replaces the whole picture: metrics, aliases or values from an earlier birth
        // that this one leaves out do not survive.
        _declared.Clear();
        _aliases.Clear();
        _values.Clear();

        Liveness = SparkplugLiveness.Alive;
        DiedAtUtc = null;

        foreach (SparkplugMetric metric in payload.Metrics)
        {
            // A metric without a name cannot be declared; an alias alone is not enough at birth.
            if (string.IsNullOrEmpty(metric.Name))
                continue;

            _declared[metric.Name] = metric.DataType;

            // A later birth metric that reuses an alias overwrites the earlier mapping.
            if (metric.Alias is ulong alias)
                _aliases[alias] = metric.Name;

            // Historical metrics still count as declared, but they never become the current value.
            if (!metric.IsHistorical)
                Store(metric.Name, metric.DataType, metric, payload, arrivedUtc);
        }
    }

    /// <summary>
    /// Live data: updates current state. Historical metrics are skipped.
    /// </summary>
    public void Data(SparkplugPayload payload, DateTime arrivedUtc)
    {
        foreach (SparkplugMetric metric in payload.Metrics)
        {
            if (metric.IsHistorical)
                continue;

            string? name = metric.Name;
            // A name on the metric wins over its alias; the alias is used only when the name is
            // missing or empty, and an alias this birth never assigned drops the metric.
            if (string.IsNullOrEmpty(name) && metric.Alias is ulong alias)
                _aliases.TryGetValue(alias, out name);

            if (string.IsNullOrEmpty(name))
                continue;

            // The declared type wins over the type sent with the data, so a value is always
            // converted the way the birth declared it. Undeclared names are stored under their own
            // type, which gives them a value while Declares still reports false.
            SparkplugDataType type = _declared.TryGetValue(name, out SparkplugDataType declared)
                ? declared
                : metric.DataType;

            Store(name, type, metric, payload, arrivedUtc);
        }
    }

    public void Death(DateTime arrivedUtc)
    {
        Liveness = SparkplugLiveness.Dead;
        DiedAtUtc = arrivedUtc;
        // Declarations and aliases survive a death, so a dead table still answers which metrics
        // and types exist, but no value does.
        _values.Clear();
    }

    public void Forget()
    {
        Liveness = SparkplugLiveness.AwaitingBirth;
        DiedAtUtc = null;
        _declared.Clear();
        _aliases.Clear();
        _values.Clear();
    }

    public bool Declares(string name) => _declared.ContainsKey(name);

    public SparkplugDataType? DeclaredType(string name) =>
        _declared.TryGetValue(name, out SparkplugDataType type) ? type : null;

    public SparkplugMetricValue? Value(string name) =>
        _values.TryGetValue(name, out SparkplugMetricValue? value) ? value : null;

    private void Store(
        string name,
        SparkplugDataType type,
        SparkplugMetric metric,
        SparkplugPayload payload,
        DateTime arrivedUtc)
    {
        // The metric's own timestamp wins, then the payload's, then the arrival time. A value of 0
        // ms is a real stamp, not a missing one.
        ulong? stamp = metric.TimestampMs is ulong mine ? mine : payload.TimestampMs;
        DateTime timestamp = stamp is ulong ms
            ? SparkplugValues.FromMilliseconds(ms)
            : arrivedUtc;

        // A null metric stores an entry whose value is null, so it differs from a metric that has
        // never had a value.
        object? value = metric.IsNull ? null : SparkplugValues.ToClr(type, metric.Value);

        _values[name] = new SparkplugMetricValue(type, value, timestamp);
    }
}

/// <summary>A metric's current CLR value, the data type it was declared as, and the instant its
/// payload was stamped.</summary>
internal sealed record SparkplugMetricValue(
    SparkplugDataType DataType,
    object? Value,
    DateTime TimestampUtc);
