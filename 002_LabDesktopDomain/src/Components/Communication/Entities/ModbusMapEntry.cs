using System.Globalization;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Entities;
 
/// <summary>
/// One address the served map publishes, from a tag, a variable or an alarm.
/// </summary>
public sealed partial class ModbusMapEntry
{
    /// <summary>
    /// Identity that Overlaps uses to tell this entry apart from itself, so an entry already in the
    /// map is never flagged as clashing with its own stored row.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// The server this address belongs to — the singleton, the configuration's only server.
    /// </summary>
    public Guid ServerId { get; set; } = ModbusServer.SingletonId;

    /// <summary>The server this address belongs to.</summary>
    public ModbusServer? Server { get; set; }
 
    /// <summary>
    /// The table the address lies in — discrete input, input register, coil, or holding
    /// register. Addresses in different tables never overlap: a coil at 100 and a holding
    /// register at 100 are two different things.
    /// </summary>
    public ModbusRegisterEntity Area { get; set; }
 
    /// <summary>
    /// The address from the client's side — a zero-based data address.
    /// </summary>
    public int Register { get; set; }

    /// <summary>
    /// The slots one value takes, from its table, type and length — and so how many register
    /// numbers the value's reach is.
    /// </summary>
    public int Registers => ModbusPointShape.Registers(Area, DataType, Length);
 
    /// <summary>
    /// The address of its last register — the end of the address's reach.
    /// </summary>
    public int LastRegister => Register + Registers - 1;

    /// <summary>
    /// The shape the value arrives in. <see cref="OpcUaDataType.Boolean"/> is the classic
    /// coil or input, one bit; <see cref="OpcUaDataType.String"/> is text of <see cref="Length"/>.
    /// Everything else is one number wide enough for the type, with the byte and word order
    /// the next two properties say.
    /// </summary>
    public OpcUaDataType DataType { get; set; } = OpcUaDataType.Float;

    /// <summary>
    /// Byte order within a register — whether a register's most significant byte comes first.
    /// Only meaningful where <see cref="ByteOrderApplies"/> says.
    /// </summary>
    public bool MostSignificantByte { get; set; } = true;
 
    /// <summary>
    /// Word order across the value's registers — whether the value's most significant word
    /// comes first. Only meaningful where <see cref="WordOrderApplies"/> says.
    /// </summary>
    public bool MostSignificantWord { get; set; } = true;

    /// <summary>
    /// For <see cref="OpcUaDataType.String"/>: the length the address carries. Only meaningful
    /// where <see cref="LengthApplies"/> says.
    /// </summary>
    public int? Length { get; set; }
 
    /// <summary>
    /// Whether a client's write to this address is accepted — refused for alarms, for tables
    /// that take no writes, and where no source is set.
    /// </summary>
    public bool Writable { get; set; }
 
    /// <summary>
    /// The configured data item the address publishes — the id of a <see cref="Tag"/>. null when
    /// it does not publish one (<see cref="SourceKind"/>).
    /// </summary>
    public Guid? SourceTagId { get; set; }

    /// <summary>
    /// The computed variable the address publishes — the id of a <see cref="Variable"/>.
    /// null when it does not publish one.
    /// </summary>
    public Guid? SourceVariableId { get; set; }
 
    /// <summary>
    /// The alarm the address publishes — the id of an <see cref="Alarm"/>. null when it does not
    /// publish one. Read-only where tags and variables take writes.
    /// </summary>
    public Guid? SourceAlarmId { get; set; }

    /// <summary>
    /// How the source's value is shown in the address's image.
    /// </summary>
    public ServedAlarmValue AlarmValue { get; set; }

    /// <summary>
    /// The source's kind with its identity — <see cref="SourceTagId"/>,
    /// <see cref="SourceVariableId"/> or <see cref="SourceAlarmId"/> — which is set; every
    /// writer points an address through one of the three setters below, so whichever is set is
    /// the whole statement. null only while none is set.
    /// </summary>
    public ServedSourceKind? SourceKind
    {
        // Checked in a fixed order of tag, then variable, then alarm. The binders clear the other
        // two ids, so at most one is set and the order only matters for data not written through
        // them.
        get
        {
            if (SourceTagId is not null) return ServedSourceKind.Tag;
            if (SourceVariableId is not null) return ServedSourceKind.Variable;
            if (SourceAlarmId is not null) return ServedSourceKind.Alarm;
            return null;
        }
    }

    /// <summary>Whether the address serves a source at all.</summary>
    public bool HasSource => SourceKind is not null;
 
    /// <summary>
    /// Whether the chosen register type takes <see cref="MostSignificantByte"/> at all.
    /// </summary>
    public bool ByteOrderApplies => ModbusPointShape.ByteOrderApplies(Area, DataType);

    /// <summary>
    /// Whether the chosen register type takes <see cref="MostSignificantWord"/>.
    /// </summary>
    public bool WordOrderApplies => ModbusPointShape.WordOrderApplies(DataType);

    /// <summary>
    /// Whether the chosen register type takes <see cref="Length"/>.
    /// </summary>
    public bool LengthApplies => ModbusPointShape.LengthApplies(DataType);

    /// <summary>Points this address at a tag, clearing the other pointers.</summary>
    public void BindToTag(Guid? tagId)
    {
        // Guid.Empty counts as no source, so an empty id leaves the address unbound rather than
        // pointing at a nonexistent row.
        SourceTagId = tagId is { } id && id != Guid.Empty ? id : null;
        SourceVariableId = null;
        SourceAlarmId = null;
    }

    /// <summary>Points this address at a variable, clearing the other pointers.</summary>
    public void BindToVariable(Guid? variableId)
    {
        SourceVariableId = variableId is { } id && id != Guid.Empty ? id : null;
        SourceTagId = null;
        SourceAlarmId = null;
    }

    /// <summary>
    /// Points this address at an alarm, clearing the other pointers — and read-only by the type's
    /// own rule: <see cref="CheckStorable"/> refuses <see cref="Writable"/> with an alarm.
    /// </summary>
    public void BindToAlarm(Guid? alarmId)
    {
        // Binding an alarm leaves Writable as it was; a writable entry bound here is refused later
        // by CheckStorable, not changed here.
        SourceAlarmId = alarmId is { } id && id != Guid.Empty ? id : null;
        SourceTagId = null;
        SourceVariableId = null;
    }
 
    /// <summary>
    /// Whether the address can be stored at all — what <see cref="ModbusServer.CheckEntry"/>
    /// extends with overlap against its neighbours. The register being a data address, the type
    /// being carried, bit tables holding Booleans, the string's length, the address staying
    /// inside the table, and writes only where the table, the source and its kind take them.
    /// </summary>
    public ModbusServerRefusal? CheckStorable()
    {
        // The register's range is checked first, because every later check (LastRegister, table
        // span) assumes a start inside 0–65535.
        if (!ModbusPointShape.IsRegister(Register))
            return ModbusServerRefusal.For(ModbusServerRefusalReason.RegisterOutOfRange, 0, 65535);
        // The type must be one the map carries before Carries and the shape helpers are asked
        // about it.
        if (!ModbusPointShape.Types.Contains(DataType))
            return ModbusServerRefusal.For(ModbusServerRefusalReason.TypeNotCarried, string.Join(", ", ModbusPointShape.OrderedTypes));
        // Refuses a type the table cannot hold, such as a non-Boolean in a bit table.
        if (!ModbusPointShape.Carries(Area, DataType))
            return ModbusServerRefusal.For(ModbusServerRefusalReason.BitClassNeedsBoolean);
        // A missing Length passes here; only a present length outside 1–65535 is refused, and only
        // for types where length applies.
        if (LengthApplies && Length is { } length && !ModbusPointShape.IsTextLength(length))
            return ModbusServerRefusal.For(ModbusServerRefusalReason.LengthOutOfRange, 1, 65535);
        // The value must end inside the table. For example, Register 65534 with 4 slots gives
        // LastRegister 65537 and is refused, while Register 65532 with 4 slots ends at 65535 and
        // passes.
        if (LastRegister > 65535)
            return ModbusServerRefusal.For(ModbusServerRefusalReason.PastAddressSpace, Register, LastRegister, 65535);
        // The write checks run from the table, to the presence of a source, to the source's kind,
        // so the first reason found is the broadest one.
        if (Writable && !ModbusPointShape.TakesWrites(Area))
            return ModbusServerRefusal.For(ModbusServerRefusalReason.ClassReadOnly);
        if (Writable && !HasSource)
            return ModbusServerRefusal.For(ModbusServerRefusalReason.SourceRequiredForWrites);
        // An alarm source is read-only whatever table it sits in.
        if (Writable && SourceAlarmId is not null)
            return ModbusServerRefusal.For(ModbusServerRefusalReason.AlarmReadOnly);
        return null;
    }
 
    /// <summary>
    /// Whether two addresses claim numbers in common — two different entries in the same table
    /// whose register ranges meet. A pure predicate; <see cref="ModbusServer.CheckEntry"/>
    /// carries the refusal.
    /// </summary>
    public bool Overlaps(ModbusMapEntry other)
    {
        // The same Id is never an overlap, so rechecking an edited entry against a list that still
        // holds its old copy does not refuse it.
        ArgumentNullException.ThrowIfNull(other);
        // Ranges are inclusive on both ends. 100–101 and 101–102 overlap, 100–101 and 102–103 do
        // not, and a coil 100 never meets a holding register 100.
        return other.Id != Id
            && other.Area == Area
            && other.Register <= LastRegister
            && Register <= other.LastRegister;
    }
 
    /// <summary>
    /// Where the address lies: its table and its register number.
    /// </summary>
    public string Place => $"{Area} {Register.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Parameterless constructor, used to build an empty entry with defaults: a fresh Id, the
    /// singleton server, and the Float type.
    /// </summary>
    public ModbusMapEntry() { }

    /// <summary>A copy with the same identity and every value.</summary>
    public ModbusMapEntry(ModbusMapEntry source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Identity and owner are copied only here; CopyStateFrom deliberately leaves both alone so
        // it can refresh an existing row in place.
        Id = source.Id;
        ServerId = source.ServerId;
        CopyStateFrom(source);
    }

    /// <summary>Copies the source's values except its <see cref="Id"/> and <see cref="ServerId"/>.</summary>
    public void CopyStateFrom(ModbusMapEntry source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Every stored field must be listed here, or copies and detached edits silently drop it.
        Area = source.Area;
        Register = source.Register;
        DataType = source.DataType;
        Length = source.Length;
        MostSignificantByte = source.MostSignificantByte;
        MostSignificantWord = source.MostSignificantWord;
        Writable = source.Writable;
        SourceTagId = source.SourceTagId;
        SourceVariableId = source.SourceVariableId;
        SourceAlarmId = source.SourceAlarmId;
        AlarmValue = source.AlarmValue;
    }
}
