namespace Opc.Ua.Edge.Translator.Models;

/// <summary>
/// One point of an asset as a driver reads and writes it: where it is (<see cref="Address"/>), what type it is read
/// as, how often it is polled, and the OPC UA node it is mapped to.
/// </summary>
public class AssetTag
{
    // The address last parsed by ReadAddressOnce, with what the parse gave; replaced when the address changes.
    private ParsedAddress? _parsed;

    public string Name { get; set; } = string.Empty;

    public string Address { get; set; } = string.Empty;

    public byte UnitID { get; set; }

    public string Type { get; set; } = string.Empty;

    public bool IsBigEndian { get; set; }

    public bool IsMostSignificantWordFirst { get; set; }

    public float Multiplier { get; set; } = 1;

    public string BitMask { get; set; } = string.Empty;

    public int PollingInterval { get; set; } = 1000;

    public int SilenceTimeoutSeconds { get; set; }

    public bool IsObservable { get; set; } = true;

    public bool EveryWriteCounts { get; set; }

    public string? Entity { get; set; }

    public string MappedUAExpandedNodeID { get; set; } = string.Empty;

    public string MappedUAFieldPath { get; set; } = string.Empty;

    /// <summary>
    /// The tag's address as <paramref name="parse"/> reads it, parsed once per address: a later call with the same
    /// address gets the earlier result, a changed address is parsed again. A parse that throws is not kept, so the
    /// address is tried again on the next call.
    /// </summary>
    public T ReadAddressOnce<T>(Func<string, T> parse)
    {
        ArgumentNullException.ThrowIfNull(parse);
        string address = Address ?? string.Empty;
        if (Volatile.Read(ref _parsed) is { } parsed
            && string.Equals(parsed.Address, address, StringComparison.Ordinal)
            && parsed.Value is T value)
        {
            return value;
        }

        T result = parse(address);
        Volatile.Write(ref _parsed, new ParsedAddress(address, result));
        return result;
    }

    private sealed record ParsedAddress(string Address, object? Value);
}
