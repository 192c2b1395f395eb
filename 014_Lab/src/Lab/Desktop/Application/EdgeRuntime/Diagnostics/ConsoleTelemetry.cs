using System.Diagnostics.Metrics;
using Opc.Ua;

namespace Lab.Desktop.Application.EdgeRuntime.Diagnostics;

/// <summary>
/// The telemetry of one Connector host run: the OPC UA stack's telemetry context, and the counters of the runtime's
/// reads, writes and reconnects, published on a meter of their own for as long as the run lasts.
/// </summary>
public sealed class ConsoleTelemetry : ITelemetryContext, IDisposable
{
    private const string DefaultMeterName = "Lab.Desktop.Connector";

    private readonly Meter _meter;

    /// <param name="meterName">The name the counters are published under; null for the Connector's own.</param>
    public ConsoleTelemetry(string? meterName)
    {
        _meter = new Meter(string.IsNullOrWhiteSpace(meterName) ? DefaultMeterName : meterName);
        TagReads = _meter.CreateCounter<long>("tag.reads", description: "Tag reads that gave a value.");
        TagReadErrors = _meter.CreateCounter<long>("tag.read.errors", description: "Tag reads that failed.");
        TagWrites = _meter.CreateCounter<long>("tag.writes", description: "Tag writes sent to a device.");
        TagWriteErrors = _meter.CreateCounter<long>("tag.write.errors", description: "Tag writes that failed or were refused.");
        AssetReconnects = _meter.CreateCounter<long>("asset.reconnects", description: "Device reconnects started.");
        AssetReconnectFailures = _meter.CreateCounter<long>("asset.reconnect.failures", description: "Device reconnects that failed.");
    }

    public Counter<long> TagReads { get; }

    public Counter<long> TagReadErrors { get; }

    public Counter<long> TagWrites { get; }

    public Counter<long> TagWriteErrors { get; }

    public Counter<long> AssetReconnects { get; }

    public Counter<long> AssetReconnectFailures { get; }

    public void Dispose() => _meter.Dispose();
}
