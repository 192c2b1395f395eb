using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>The single source of the Modbus point profile the UI presents.</summary>
public static class ModbusPointShape
{
    /// <summary>Smallest point register the wire accepts — a zero-based absolute address.</summary>
    public const int MinRegister = 0;

    /// <summary>Largest point register the wire accepts — the widest a 16-bit address allows.</summary>
    public const int MaxRegister = 65535;

    /// <summary>Shortest text length a point accepts.</summary>
    public const int MinTextRegisters = 1;

    /// <summary>Longest text length a point accepts — the Modbus ceiling.</summary>
    public const int MaxTextRegisters = 65535;

    /// <summary>The value kinds a Modbus point can carry — the connector driver's own supported types.</summary>
    public static IReadOnlySet<OpcUaDataType> Types => Driver.For(DriverKind.ModbusTcp).SupportedOpcUaTypes;

    /// <summary>The value kinds in their presentation order; drawn from every <see cref="OpcUaDataType" /> value.</summary>
    public static IReadOnlyList<OpcUaDataType> OrderedTypes { get; } = [..
        Enum.GetValues<OpcUaDataType>().Where(type => Types.Contains(type))];

    /// <summary>The table classes a point can live in, in presentation order.</summary>
    public static IReadOnlyList<ModbusRegisterEntity> Classes { get; } = Enum.GetValues<ModbusRegisterEntity>();

    /// <summary>Whether a class is a single-bit table, which carries exactly one Boolean.</summary>
    public static bool IsBitClass(ModbusRegisterEntity area) =>
        area is ModbusRegisterEntity.DiscreteInput or ModbusRegisterEntity.Coil;

    /// <summary>Whether a class accepts a write — the holding registers and the coils.</summary>
    public static bool TakesWrites(ModbusRegisterEntity area) =>
        area is ModbusRegisterEntity.HoldingRegister or ModbusRegisterEntity.Coil;

    /// <summary>Whether a class can carry a value kind: it must be one the driver supports, and a bit class carries exactly one Boolean.</summary>
    public static bool Carries(ModbusRegisterEntity area, OpcUaDataType type) =>
        Types.Contains(type) && (!IsBitClass(area) || type == OpcUaDataType.Boolean);

    /// <summary>Whether a byte order applies — to every kind in a word table but a text.</summary>
    public static bool ByteOrderApplies(ModbusRegisterEntity area, OpcUaDataType type) => type != OpcUaDataType.String && !IsBitClass(area);

    /// <summary>Whether a 32-bit kind has two registers whose order is the point's to choose.</summary>
    public static bool WordOrderApplies(OpcUaDataType type) => type is OpcUaDataType.Int32 or OpcUaDataType.Float;

    /// <summary>Whether a value kind carries a length of its own — only ever a text.</summary>
    public static bool LengthApplies(OpcUaDataType type) => type == OpcUaDataType.String;

    /// <summary>
    ///     How many registers a value takes: one for a bit class; otherwise the layout of its kind, where the
    ///     length counts only for a text.
    /// </summary>
    public static int Registers(ModbusRegisterEntity area, OpcUaDataType type, int? length) =>
        IsBitClass(area)
            ? 1
            : TagSourceAddress.ModbusRegisters(type, LengthApplies(type) ? length : null);

    /// <summary>Whether a number is a register the wire accepts — a zero-based absolute address within the range.</summary>
    public static bool IsRegister(int register) => register >= MinRegister && register <= MaxRegister;

    /// <summary>Whether a number is a text length the wire accepts.</summary>
    public static bool IsTextLength(int length) => length >= MinTextRegisters && length <= MaxTextRegisters;

    /// <summary>
    ///     The class a point keeps when its value kind changes: a Boolean lives in a bit table and every other
    ///     kind in a word table, so a kind that changes the side the class stands on takes the class a side uses —
    ///     and only then. A class that already stands on the new side is left alone, because changing it would
    ///     throw away a choice the type change did not invalidate.
    /// </summary>
    public static ModbusRegisterEntity ClassAfterTypeChange(
        ModbusRegisterEntity area,
        OpcUaDataType type,
        TagAccessType access)
    {
        // Boolean is the only kind a bit table carries. For example, a Coil point changed to Int32
        // switches side and takes the default class, while a HoldingRegister point changed from
        // Int32 to Float stays put.
        var wantsBits = type == OpcUaDataType.Boolean;
        // The replacement class comes from the type and access together, so the access passed here
        // matters even though only the type decides whether to replace.
        return IsBitClass(area) == wantsBits ? area : TagSourceAddress.DefaultModbusEntity(type, access);
    }

    /// <summary>
    ///     The class a point keeps when its access changes: an input register or a discrete input only reads,
    ///     so an access that writes moves such a class to the class that takes writes. Read-only keeps the
    ///     class it has.
    /// </summary>
    public static ModbusRegisterEntity ClassAfterAccessChange(
        ModbusRegisterEntity area,
        OpcUaDataType type,
        TagAccessType access)
    {
        // Every access other than ReadOnly counts as writing here. A read-only change never moves
        // a class, even off a class that takes writes.
        if (access == TagAccessType.ReadOnly)
            return area;

        // Input and holding registers are both word tables, so the type still fits and the swap is
        // direct. A discrete input goes through the default for the type and access. Coils and
        // holding registers already take writes and stay.
        return area switch
        {
            ModbusRegisterEntity.InputRegister => ModbusRegisterEntity.HoldingRegister,
            ModbusRegisterEntity.DiscreteInput => TagSourceAddress.DefaultModbusEntity(type, access),
            _ => area
        };
    }
}
