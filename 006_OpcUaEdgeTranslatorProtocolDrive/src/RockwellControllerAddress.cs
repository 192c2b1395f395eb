using System;
using System.Globalization;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// A controller-read address, a Logix tag name with an optional offset into it.
/// </summary>
/// <remarks>
/// The name and the offset are separated by one of <c>?</c>, <c>&amp;</c> or <c>=</c>. The driver's decisions are taken on
/// a parsed address.
/// </remarks>
internal sealed class RockwellControllerAddress
{
    /// <summary>
    /// Matched ordinally and case-sensitively against the start of the tag name.
    /// </summary>
    private const string ConnectionListingPrefix = "Cxn:Standard:";

    private RockwellControllerAddress(string name, byte offset, bool hasOffset, string refusal)
    {
        Name = name;
        Offset = offset;
        HasOffset = hasOffset;
        Refusal = refusal;
    }

    /// <summary>
    /// The tag the address names.
    /// </summary>
    internal string Name { get; }

    /// <summary>
    /// Whether an offset was parsed; when it was not, the read is the whole tag.
    /// </summary>
    internal bool HasOffset { get; }

    /// <summary>
    /// An offset of 0 to 255.
    /// </summary>
    /// <remarks>Meaningless when <see cref="HasOffset" /> is false.</remarks>
    internal byte Offset { get; }

    /// <summary>
    /// Why the address is not one, or <see langword="null" /> when it is.
    /// </summary>
    internal string Refusal { get; }

    /// <summary>
    /// The address parsed out of its text, or a refusal that says why it is not one.
    /// </summary>
    internal static RockwellControllerAddress Read(string address)
    {
        // A null address is taken as empty, which splits into one field and is refused; more than
        // one separator gives three or more fields and is refused too.
        string[] fields = (address ?? string.Empty).Split('?', '&', '=');
        if (fields.Length > 2 || (fields.Length == 1 && fields[0].Length == 0))
        {
            // A refused address keeps its first field as the name so a refusal can still say which
            // tag was meant.
            return new(fields[0], 0, false,
                "a controller address is the tag name alone, for example Level or Program:Main.Counter, and carries no " +
                "'?', '&' or '='.");
        }

        // NumberStyles.Integer admits surrounding spaces and a sign, but byte refuses anything
        // outside 0 to 255, so -1 or 256 fails.
        byte offset = 0;
        bool parsed = fields.Length == 2 && byte.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out offset);
        // The connection-listing refusal wins even when the offset parsed, so HasOffset can be
        // true on a refused address.
        string refusal = fields[0].StartsWith(ConnectionListingPrefix, StringComparison.Ordinal)
            ? "a Cxn:Standard: entry is a connection listing, not a controller tag, so there is no value behind it."
            : parsed || fields.Length == 1
                ? null
                : $"the offset {fields[1]} is not an offset inside a controller tag, which is 0 to 255.";
        return new(fields[0], offset, parsed, refusal);
    }
}
