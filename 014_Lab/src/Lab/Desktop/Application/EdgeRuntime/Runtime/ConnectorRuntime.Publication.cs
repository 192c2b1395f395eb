using System;
using System.Collections.Generic;
using System.Threading;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Serilog;

namespace Lab.Desktop.Application.EdgeRuntime.Runtime;

public sealed partial class ConnectorRuntime
{
    /// <summary>
    /// Incremented once per pass that read at least one tag, across all devices.
    /// </summary>
    public long CompletedAssetPollBeats => Interlocked.Read(ref _completedAssetPollBeats);

    private long _completedAssetPollBeats;

    private void CompleteAssetPollBeat()
    {
        Interlocked.Increment(ref _completedAssetPollBeats);
        // Each observer is called separately so one throwing observer does not stop the rest.
        var observers = AssetPollBeatCompleted;
        if (observers is null)
        {
            return;
        }

        foreach (EventHandler handler in observers.GetInvocationList())
        {
            try
            {
                handler(this, EventArgs.Empty);
            }
            catch (Exception exception)
            {
                AppLog.For(LogSource.Connector).Warning(
                    exception,
                    "An asset poll-beat observer failed; notifying the remaining observers");
            }
        }
    }

    /// <summary>
    /// The current value of every device point the runtime serves, read out under the
    /// runtime's own gate. Each entry carries when the value arrived and whether the
    /// runtime sees the device as connected.
    /// </summary>
    public IReadOnlyDictionary<string, InProcessTagSnapshot> GetTagSnapshot()
    {
        // Sample cells are mutated in place by the polling threads, so their contents
        // are copied under the gate; the result is composed outside it.
        var samples = new List<(string Name, object? Value, DateTime ReceivedAt)>();
        lock (_sampleGate)
        {
            foreach (var cell in _samples)
            {
                samples.Add((cell.Key, cell.Value.Value, cell.Value.ReceivedAt));
            }
        }

        var snapshot = new Dictionary<string, InProcessTagSnapshot>(StringComparer.Ordinal);
        foreach (var (name, value, receivedAt) in samples)
        {
            var assetId = AssetIdFromTagName(name);
            // Connection state is read after the gate is left, so it can be newer than the copied
            // value.
            var connected = assetId is not null && _assets.TryGetValue(assetId, out var asset) && asset.IsConnected;
            snapshot[name] = new InProcessTagSnapshot(name, value, receivedAt, connected);
        }

        return snapshot;
    }

    /// <summary>
    /// The two reads are not atomic; the asset and specification may come from different moments.
    /// </summary>
    private void ReadAssetContext(
        string assetId,
        out IAsyncAsset? asset,
        out AssetConnectionSpecification? specification)
    {
        _assets.TryGetValue(assetId, out asset);
        _assetConnectionSpecifications.TryGetValue(assetId, out specification);
    }

    public string RedactForDevice(string assetId, string text)
    {
        ReadAssetContext(assetId, out _, out var specification);
        // Without a specification the text is replaced entirely, because there is no credential
        // context to redact with.
        return RedactDiagnostic(specification, text);
    }

    public string? DriverComponentOf(string assetId)
    {
        ReadAssetContext(assetId, out _, out var specification);
        return specification?.Component;
    }

    // A tag name is "<asset>:<point>"; the asset is everything before the first ':'.
    private static string? AssetIdFromTagName(string tagName)
    {
        var separator = tagName.IndexOf(':');
        return separator > 0 ? tagName[..separator] : null;
    }
}
