using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// The SMI syntax → OPC UA value-type crosswalk: the types a member bound
/// to an SNMP object may be declared as, the natural one first.
/// <para>
/// Integer32 widens to the signed and floating types; the unsigned 32-bit
/// syntaxes keep UInt32 and widen to Int64 and Double; Counter64 keeps
/// UInt64. Every other syntax is text.
/// </para>
/// </summary>
public static class SnmpValueTypes
{
    /// <summary>
    /// The only types an SNMP member may ever take; _every keeps them in enum order.
    /// </summary>
    public static IReadOnlySet<OpcUaDataType> Offered { get; } =
        new HashSet<OpcUaDataType>
        {
            OpcUaDataType.Int32,
            OpcUaDataType.UInt32,
            OpcUaDataType.Int64,
            OpcUaDataType.UInt64,
            OpcUaDataType.Float,
            OpcUaDataType.Double,
            OpcUaDataType.String,
        };

    /// <summary>
    /// Integer32 keeps String last so any syntax can still be shown as text.
    /// </summary>
    private static readonly IReadOnlyList<OpcUaDataType> _integer =
    [
        OpcUaDataType.Int32, OpcUaDataType.Int64, OpcUaDataType.Float,
        OpcUaDataType.Double, OpcUaDataType.String,
    ];

    private static readonly IReadOnlyList<OpcUaDataType> _unsigned32 =
    [
        OpcUaDataType.UInt32, OpcUaDataType.Int64, OpcUaDataType.Double,
        OpcUaDataType.String,
    ];

    /// <summary>
    /// Counter64 does not widen to Int64, which cannot hold its top half.
    /// </summary>
    private static readonly IReadOnlyList<OpcUaDataType> _counter64 =
    [
        OpcUaDataType.UInt64, OpcUaDataType.Double, OpcUaDataType.String,
    ];

    private static readonly IReadOnlyList<OpcUaDataType> _text =
    [
        OpcUaDataType.String,
    ];

    /// <summary>
    /// Ordered as the enum declares the types, not as Offered lists them.
    /// </summary>
    private static readonly IReadOnlyList<OpcUaDataType> _every =
        System.Enum.GetValues<OpcUaDataType>().Where(Offered.Contains).ToList();

    public static IReadOnlyList<OpcUaDataType> For(SnmpSyntax syntax) => syntax switch
    {
        SnmpSyntax.Integer32 => _integer,
        SnmpSyntax.Counter32 or SnmpSyntax.Gauge32 or SnmpSyntax.TimeTicks => _unsigned32,
        SnmpSyntax.Counter64 => _counter64,
        _ => _text,
    };

    /// <summary>The type a fresh SNMP tag starts with — the lossless one.</summary>
    public static OpcUaDataType Natural(SnmpSyntax syntax) => For(syntax)[0];

    /// <summary>What a member bound to <paramref name="address"/> may be
    /// declared as. Unknown addresses fall back to every offered type.</summary>
    public static IReadOnlyList<OpcUaDataType> At(string address) =>
        SnmpOid.ObjectAt(address)?.Syntax is { } syntax ? For(syntax) : _every;

    /// <summary>
    /// An address outside the catalogue, or one with no syntax, starts as Float.
    /// </summary>
    public static OpcUaDataType NaturalAt(string address) =>
        SnmpOid.ObjectAt(address)?.Syntax is { } syntax ? Natural(syntax) : OpcUaDataType.Float;

    /// <summary>
    /// An uncatalogued address fits any offered type.
    /// </summary>
    public static bool Fits(string address, OpcUaDataType type) =>
        At(address).Contains(type);
}
