using System.Collections.Concurrent;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Serilog;

namespace Lab.Desktop.Application.EdgeRuntime.Common;

/// <summary>
/// The tags of one driver whose address the driver refused, with the reason: a refused read is kept so the asset can
/// explain the missing value, and each refusal is logged once per tag, address and reason rather than on every poll.
/// </summary>
public sealed class RefusedTagAddressLog
{
    private readonly string _driver;
    private readonly ConcurrentDictionary<string, Refusal> _reads = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<(string Tag, string Address, string Reason), byte> _logged = new();

    public RefusedTagAddressLog(string driverName)
    {
        _driver = string.IsNullOrWhiteSpace(driverName) ? "protocol" : driverName;
    }

    private ILogger Journal => AppLog.For(LogSource.Connector, _driver);

    /// <summary>Records that a read of <paramref name="tag"/> was refused for <paramref name="reason"/>.</summary>
    public void RefuseRead(AssetTag tag, string reason)
    {
        ArgumentNullException.ThrowIfNull(tag);
        string address = tag.Address ?? string.Empty;
        string sentence = Sentence(tag, address, reason);
        _reads[tag.Name] = new Refusal(address, new AssetReadRefusal(sentence));
        LogOnce(tag, address, reason, sentence);
    }

    /// <summary>The sentence a refused write of <paramref name="tag"/> answers with; logged once.</summary>
    public string RefuseWrite(AssetTag tag, string reason)
    {
        ArgumentNullException.ThrowIfNull(tag);
        string address = tag.Address ?? string.Empty;
        string sentence = Sentence(tag, address, reason);
        LogOnce(tag, address, reason, sentence);
        return sentence;
    }

    /// <summary>
    /// Why reads of <paramref name="tag"/> give no value: the refusal recorded while the tag still has the address it
    /// was refused on, or null.
    /// </summary>
    public AssetReadRefusal? Explain(AssetTag tag)
    {
        if (tag is null || !_reads.TryGetValue(tag.Name, out Refusal? refusal))
        {
            return null;
        }

        return string.Equals(refusal.Address, tag.Address ?? string.Empty, StringComparison.Ordinal)
            ? refusal.Reason
            : null;
    }

    private string Sentence(AssetTag tag, string address, string reason) =>
        $"The {_driver} driver refuses the address '{address}' of the tag '{tag.Name}': {reason}";

    private void LogOnce(AssetTag tag, string address, string reason, string sentence)
    {
        if (_logged.TryAdd((tag.Name, address, reason ?? string.Empty), 0))
        {
            Journal.Warning("{Refusal}", sentence);
        }
    }

    private sealed record Refusal(string Address, AssetReadRefusal Reason);
}
