using System.Globalization;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// An SNMP object instance, resolved against the compiled object catalogue.
/// Accepted spellings are the numeric arcs (<c>1.3.6.1.2.1.1.3.0</c>), the
/// MIB-qualified name (<c>SNMPv2-MIB::sysUpTime.0</c>), the bare name
/// (<c>sysUpTime.0</c>) and numeric arcs behind an <c>iso</c> prefix
/// (<c>iso.3.6.1.2.1.1.3.0</c>). A scalar named without its instance gets
/// <c>.0</c>; a column needs its row index. <see cref="Numeric"/> is what
/// the driver is keyed by.
/// </summary>
public sealed class SnmpOid : IEquatable<SnmpOid>
{
    /// <summary>The most arcs an accepted address may have.</summary>
    public const int MaxArcs = 128;

    private const string IsoPrefix = "iso";

    private SnmpOid(uint[] arcs)
    {
        Arcs = arcs;
        Numeric = string.Join('.', arcs.Select(arc => arc.ToString(CultureInfo.InvariantCulture)));
        // A catalogued address carries its definition and the arcs below it.
        if (SnmpObjectCatalogue.InstanceOf(arcs) is var (definition, index))
        {
            Object = definition;
            Instance = string.Join('.', index.Select(arc => arc.ToString(CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>The numeric arcs.</summary>
    public IReadOnlyList<uint> Arcs { get; }

    /// <summary>The dotted numeric text — the driver's attribute key and
    /// the wire table key.</summary>
    public string Numeric { get; }

    /// <summary>The catalogued definition the address falls under, or null
    /// for an address outside the catalogue.</summary>
    public SnmpObjectDefinition? Object { get; }

    /// <summary>The arcs below the catalogued object, dotted — <c>0</c> for
    /// a scalar, the row index for a column — or null outside the
    /// catalogue.</summary>
    public string? Instance { get; }

    /// <summary><see cref="Instance"/> appended to the catalogue name, or
    /// null outside the catalogue.</summary>
    public string? Name => Object is null ? null : Object.Name + "." + Instance;

    /// <summary>The name when the address is catalogued, the numbers
    /// otherwise.</summary>
    public string Display => Name ?? Numeric;

    /// <summary>The reason the text is rejected, or <see cref="SnmpOidFault.None"/>.</summary>
    public static SnmpOidFault Check(string? text) => Read(text, subtree: false, out _);

    public static bool TryParse(string? text, out SnmpOid? oid)
    {
        if (Read(text, subtree: false, out uint[]? arcs) is SnmpOidFault.None)
        {
            oid = new SnmpOid(arcs!);
            return true;
        }

        oid = null;
        return false;
    }

    /// <summary>
    /// Throws FormatException naming the fault; use TryParse or Check where bad input is expected.
    /// </summary>
    public static SnmpOid Parse(string? text) =>
        Read(text, subtree: false, out uint[]? arcs) is var fault and not SnmpOidFault.None
            ? throw new FormatException($"'{text}' is not an SNMP object instance ({fault}).")
            : new SnmpOid(arcs!);

    /// <summary>A walk root: everything <see cref="Check"/> accepts, except
    /// that a named object need not be completed to an instance.</summary>
    public static SnmpOidFault CheckSubtree(string? text) =>
        Read(text, subtree: true, out _);

    public static bool TryParseSubtree(string? text, out SnmpOid? oid)
    {
        if (Read(text, subtree: true, out uint[]? arcs) is SnmpOidFault.None)
        {
            oid = new SnmpOid(arcs!);
            return true;
        }

        oid = null;
        return false;
    }

    /// <summary>An address from numeric arcs, such as an OID a manager
    /// answered with. Null when there are fewer than two or more than
    /// <see cref="MaxArcs"/> arcs, or the first two arcs are invalid.</summary>
    public static SnmpOid? FromArcs(IReadOnlyList<uint> arcs)
    {
        ArgumentNullException.ThrowIfNull(arcs);
        int count = arcs.Count;
        // The same start rule Read enforces: first arc 0 to 2, second below 40, so e.g. 3.1 or
        // 1.40 is refused.
        if (count < 2 || count > MaxArcs || arcs[0] > 2 || arcs[1] >= 40)
        {
            return null;
        }

        // Copied, so later changes to the caller's list do not reach this address.
        return new SnmpOid(arcs.ToArray());
    }

    /// <summary>What the driver's attribute key and wire table are keyed by
    /// for <paramref name="text"/> — the numeric spelling, or the trimmed
    /// text itself when it does not parse.</summary>
    public static string WireOf(string? text) =>
        TryParse(text, out var oid) ? oid!.Numeric : text?.Trim() ?? string.Empty;

    /// <summary>The catalogued definition <paramref name="text"/> names, or
    /// null when it does not parse or lies outside the catalogue.
    /// See <see cref="SnmpValueTypes.At(string)"/>.</summary>
    public static SnmpObjectDefinition? ObjectAt(string? text) =>
        TryParse(text, out var oid) ? oid!.Object : null;

    /// <summary>
    /// True also when the two addresses are equal, since a prefix may cover all the arcs.
    /// </summary>
    public bool IsUnder(SnmpOid root)
    {
        ArgumentNullException.ThrowIfNull(root);
        return SnmpObjectCatalogue.StartsWith(Arcs, root.Arcs);
    }

    /// <summary>
    /// Equality goes by the numeric text only, so "sysUpTime.0", "SNMPv2-MIB::sysUpTime.0" and
    /// "1.3.6.1.2.1.1.3.0" are one key.
    /// </summary>
    public bool Equals(SnmpOid? other) =>
        other is not null && Numeric == other.Numeric;

    public override bool Equals(object? obj) => Equals(obj as SnmpOid);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Numeric);

    public override string ToString() => Display;

    /// <summary>
    /// Fault order matters: shape faults come first, then name lookup, arc range, instance rules,
    /// start arcs and length last, so "sysUpTime.1" reports ScalarInstance and not InvalidStart.
    /// </summary>
    private static SnmpOidFault Read(string? text, bool subtree, out uint[]? arcs)
    {
        arcs = null;
        string body = text?.Trim() ?? string.Empty;
        if (body.Length == 0)
        {
            return SnmpOidFault.Empty;
        }

        string? mib = null;
        // Only the first "::" splits; a second one is left in the body and fails later as
        // Malformed.
        int separator = body.IndexOf("::", StringComparison.Ordinal);
        if (separator >= 0)
        {
            mib = body[..separator].Trim();
            body = body[(separator + 2)..].Trim();
            if (mib.Length == 0 || body.Length == 0)
            {
                return SnmpOidFault.Malformed;
            }
        }

        // A leading dot is allowed only on unqualified text, e.g. ".1.3.6" reads as "1.3.6".
        if (body.StartsWith('.'))
        {
            if (mib is not null)
            {
                return SnmpOidFault.Malformed;
            }

            body = body[1..];
        }

        string[] tokens = body.Split('.');
        // Catches doubled or trailing dots, e.g. "1..3" or "sysUpTime.", and a lone "." after the
        // leading dot is removed.
        if (tokens.Any(token => token.Length == 0))
        {
            return SnmpOidFault.Malformed;
        }

        string head = tokens[0];
        // Twelve spare slots leave room for the arcs a catalogued name expands to.
        var result = new List<uint>(tokens.Length + 12);
        SnmpObjectDefinition? named = null;
        if (IsDigits(head))
        {
            if (mib is not null)
            {
                // A qualifier names a MIB, and a number names no MIB.
                return SnmpOidFault.Malformed;
            }
        }
        else if (string.Equals(head, IsoPrefix, StringComparison.OrdinalIgnoreCase) &&
                 mib is null)
        {
            // The iso prefix stands for arc 1, so "iso.3.6.1" gives 1.3.6.1.
            result.Add(1);
            tokens = tokens[1..];
        }
        else
        {
            if (!IsName(head))
            {
                return SnmpOidFault.Malformed;
            }

            // A qualifier must match the catalogue's MIB for the name, ignoring case; a name
            // catalogued under another MIB is UnknownName.
            if (!SnmpObjectCatalogue.TryFind(head, out var found) ||
                (mib is not null &&
                 !string.Equals(mib, found!.Mib, StringComparison.OrdinalIgnoreCase)))
            {
                return SnmpOidFault.UnknownName;
            }

            named = found!;
            result.AddRange(named.Arcs);
            tokens = tokens[1..];
        }

        foreach (string token in tokens)
        {
            if (!IsDigits(token))
            {
                return SnmpOidFault.Malformed;
            }

            // Digits only at this point, so a failed parse can only mean the arc exceeds
            // uint.MaxValue.
            if (!uint.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture,
                out uint arc))
            {
                return SnmpOidFault.ArcOutOfRange;
            }

            result.Add(arc);
        }

        // Unless a subtree is asked for, a named object must reach an instance.
        if (named is not null && !subtree)
        {
            // Counts the arcs written after the name, e.g. 1 for "sysUpTime.0".
            int below = result.Count - named.Arcs.Count;
            switch (named.Kind)
            {
                case SnmpObjectKind.Scalar:
                    if (below == 0)
                    {
                        // A scalar's only instance is .0.
                        result.Add(0);
                    }
                    else if (below != 1 || result[^1] != 0)
                    {
                        return SnmpOidFault.ScalarInstance;
                    }

                    break;
                case SnmpObjectKind.Column:
                    if (below == 0)
                    {
                        return SnmpOidFault.ColumnNeedsIndex;
                    }

                    break;
                case SnmpObjectKind.Node:
                    if (below == 0)
                    {
                        return SnmpOidFault.BranchNamesNoValue;
                    }

                    break;
            }
        }

        // A bare single number such as "1" fails here, as does any numeric address whose first two
        // arcs are out of range.
        if (result.Count < 2 || result[0] > 2 || result[1] >= 40)
        {
            return SnmpOidFault.InvalidStart;
        }

        if (result.Count > MaxArcs)
        {
            return SnmpOidFault.TooLong;
        }

        arcs = result.ToArray();
        return SnmpOidFault.None;
    }

    private static bool IsDigits(string token) =>
        token.Length > 0 && token.All(char.IsAsciiDigit);

    private static bool IsName(string token)
    {
        // A letter first, then letters, digits and hyphens.
        return token.Length > 0 && char.IsAsciiLetter(token[0]) &&
            token.All(character => char.IsAsciiLetterOrDigit(character) || character == '-');
    }

    /// <summary>The dotted text the encodings table is keyed by.</summary>
    public static string Dotted(IEnumerable<uint> arcs)
    {
        ArgumentNullException.ThrowIfNull(arcs);
        var builder = new System.Text.StringBuilder();
        foreach (uint arc in arcs)
        {
            if (builder.Length > 0)
            {
                builder.Append('.');
            }

            builder.Append(arc.ToString(CultureInfo.InvariantCulture));
        }

        return builder.ToString();
    }
}
