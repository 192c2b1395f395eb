using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// One compiled object of the SNMP object catalogue: its name, MIB, numeric
/// OID, kind, syntax and whether it is writable. Value types are derived
/// from <see cref="Syntax"/> (<see cref="SnmpValueTypes.NaturalAt(string)"/>).
/// </summary>
public sealed class SnmpObjectDefinition
{
    public SnmpObjectDefinition(string name, string mib, string oid,
        SnmpObjectKind kind, SnmpSyntax? syntax, bool writable)
    {
        Name = name;
        Mib = mib;
        Oid = oid;
        Kind = kind;
        Syntax = syntax;
        Writable = writable;
        // Parsed with NumberStyles.None, so a sign, space, empty arc or arc above uint.MaxValue
        // throws here; the oid text must already be plain dotted decimal.
        Arcs = oid.Split('.')
            .Select(arc => uint.Parse(arc, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture))
            .ToArray();
    }

    public string Name { get; }

    public string Mib { get; }

    public string Oid { get; }

    public SnmpObjectKind Kind { get; }

    /// <summary>Null for plain branches and table structure, which carry
    /// no value.</summary>
    public SnmpSyntax? Syntax { get; }

    public bool Writable { get; }

    /// <summary>The arcs of <see cref="Oid"/>, parsed once.</summary>
    public IReadOnlyList<uint> Arcs { get; }

    /// <summary>MIB-qualified; also what <see cref="SnmpOid.Parse"/>
    /// accepts back as an address.</summary>
    public string QualifiedName => Mib + "::" + Name;

    /// <summary>
    /// Reads as the qualified name followed by the numeric OID, e.g. "SNMPv2-MIB::sysUpTime
    /// (1.3.6.1.2.1.1.3)".
    /// </summary>
    public override string ToString() => QualifiedName + " (" + Oid + ")";
}
