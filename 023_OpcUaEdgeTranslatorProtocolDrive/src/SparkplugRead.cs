using System;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// The cached read-side state of a Sparkplug metric: the publishing
    /// device's liveness, the time it died (if it did), whether the metric
    /// was declared, and its current value. A pure value.
    /// </summary>
    internal readonly record struct SparkplugRead(
        SparkplugLiveness Liveness, DateTime? DiedAtUtc, bool Declared, SparkplugMetricValue Value);
}
