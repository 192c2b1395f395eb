// Stand-in for S7CommPlusDriver: the typed tags of its client API, which turn a read's wire value into a typed
// value and a typed value into the wire value a write sends.
using static S7CommPlusDriver.Softdatatype;

namespace S7CommPlusDriver.ClientApi;

public abstract class PlcTag
{
    /// <summary>The quality of a value read as the CPU gave it.</summary>
    private const short QualityGood = 192;

    /// <summary>The quality of a tag whose read failed or that was never read.</summary>
    private const short QualityBad = 0;

    protected PlcTag(string name, ItemAddress address, uint softdatatype)
    {
        Name = name;
        Address = address;
        Softdatatype = softdatatype;
    }

    public string Name { get; }

    public ItemAddress Address { get; }

    public uint Softdatatype { get; }

    public short Quality = QualityBad;

    /// <summary>Takes a read's wire value, or its error; a wire value of another type throws.</summary>
    public abstract void ProcessReadResult(object obj, ulong error);

    /// <summary>The wire value a write of the tag's value sends.</summary>
    public abstract PValue GetWriteValue();

    /// <summary>The value a read delivered, with the quality set; the current value when the read failed.</summary>
    protected T Take<T>(object obj, ulong error, T current)
    {
        if (error != 0)
        {
            Quality = QualityBad;
            return current;
        }

        if (obj is PValue { Boxed: T value })
        {
            Quality = QualityGood;
            return value;
        }

        throw new InvalidCastException($"The wire value {obj?.GetType().Name ?? "null"} is not a {typeof(T).Name} for tag {Name}.");
    }

    protected static PValue Wire<T>(T value) where T : notnull => new PValueOf<T>(value);
}

public class PlcTagBool(string name, ItemAddress address, uint softdatatype) : PlcTag(name, address, softdatatype)
{
    public bool Value { get; set; }

    public override void ProcessReadResult(object obj, ulong error) => Value = Take(obj, error, Value);

    public override PValue GetWriteValue() => Wire(Value);
}

public class PlcTagByte(string name, ItemAddress address, uint softdatatype) : PlcTag(name, address, softdatatype)
{
    public byte Value { get; set; }

    public override void ProcessReadResult(object obj, ulong error) => Value = Take(obj, error, Value);

    public override PValue GetWriteValue() => Wire(Value);
}

public class PlcTagWord(string name, ItemAddress address, uint softdatatype) : PlcTag(name, address, softdatatype)
{
    public ushort Value { get; set; }

    public override void ProcessReadResult(object obj, ulong error) => Value = Take(obj, error, Value);

    public override PValue GetWriteValue() => Wire(Value);
}

public class PlcTagDWord(string name, ItemAddress address, uint softdatatype) : PlcTag(name, address, softdatatype)
{
    public uint Value { get; set; }

    public override void ProcessReadResult(object obj, ulong error) => Value = Take(obj, error, Value);

    public override PValue GetWriteValue() => Wire(Value);
}

public class PlcTagLWord(string name, ItemAddress address, uint softdatatype) : PlcTag(name, address, softdatatype)
{
    public ulong Value { get; set; }

    public override void ProcessReadResult(object obj, ulong error) => Value = Take(obj, error, Value);

    public override PValue GetWriteValue() => Wire(Value);
}

public class PlcTagSInt(string name, ItemAddress address, uint softdatatype) : PlcTag(name, address, softdatatype)
{
    public sbyte Value { get; set; }

    public override void ProcessReadResult(object obj, ulong error) => Value = Take(obj, error, Value);

    public override PValue GetWriteValue() => Wire(Value);
}

public class PlcTagInt(string name, ItemAddress address, uint softdatatype) : PlcTag(name, address, softdatatype)
{
    public short Value { get; set; }

    public override void ProcessReadResult(object obj, ulong error) => Value = Take(obj, error, Value);

    public override PValue GetWriteValue() => Wire(Value);
}

public class PlcTagDInt(string name, ItemAddress address, uint softdatatype) : PlcTag(name, address, softdatatype)
{
    public int Value { get; set; }

    public override void ProcessReadResult(object obj, ulong error) => Value = Take(obj, error, Value);

    public override PValue GetWriteValue() => Wire(Value);
}

public class PlcTagLInt(string name, ItemAddress address, uint softdatatype) : PlcTag(name, address, softdatatype)
{
    public long Value { get; set; }

    public override void ProcessReadResult(object obj, ulong error) => Value = Take(obj, error, Value);

    public override PValue GetWriteValue() => Wire(Value);
}

public class PlcTagUSInt(string name, ItemAddress address, uint softdatatype) : PlcTag(name, address, softdatatype)
{
    public byte Value { get; set; }

    public override void ProcessReadResult(object obj, ulong error) => Value = Take(obj, error, Value);

    public override PValue GetWriteValue() => Wire(Value);
}

public class PlcTagUInt(string name, ItemAddress address, uint softdatatype) : PlcTag(name, address, softdatatype)
{
    public ushort Value { get; set; }

    public override void ProcessReadResult(object obj, ulong error) => Value = Take(obj, error, Value);

    public override PValue GetWriteValue() => Wire(Value);
}

public class PlcTagUDInt(string name, ItemAddress address, uint softdatatype) : PlcTag(name, address, softdatatype)
{
    public uint Value { get; set; }

    public override void ProcessReadResult(object obj, ulong error) => Value = Take(obj, error, Value);

    public override PValue GetWriteValue() => Wire(Value);
}

public class PlcTagULInt(string name, ItemAddress address, uint softdatatype) : PlcTag(name, address, softdatatype)
{
    public ulong Value { get; set; }

    public override void ProcessReadResult(object obj, ulong error) => Value = Take(obj, error, Value);

    public override PValue GetWriteValue() => Wire(Value);
}

public class PlcTagReal(string name, ItemAddress address, uint softdatatype) : PlcTag(name, address, softdatatype)
{
    public float Value { get; set; }

    public override void ProcessReadResult(object obj, ulong error) => Value = Take(obj, error, Value);

    public override PValue GetWriteValue() => Wire(Value);
}

public class PlcTagLReal(string name, ItemAddress address, uint softdatatype) : PlcTag(name, address, softdatatype)
{
    public double Value { get; set; }

    public override void ProcessReadResult(object obj, ulong error) => Value = Take(obj, error, Value);

    public override PValue GetWriteValue() => Wire(Value);
}

public class PlcTagWChar(string name, ItemAddress address, uint softdatatype) : PlcTag(name, address, softdatatype)
{
    public char Value { get; set; }

    public override void ProcessReadResult(object obj, ulong error) => Value = Take(obj, error, Value);

    public override PValue GetWriteValue() => Wire(Value);
}

public class PlcTagDate(string name, ItemAddress address, uint softdatatype) : PlcTag(name, address, softdatatype)
{
    public DateTime Value { get; set; }

    public override void ProcessReadResult(object obj, ulong error) => Value = Take(obj, error, Value);

    public override PValue GetWriteValue() => Wire(Value);
}

public class PlcTagTime(string name, ItemAddress address, uint softdatatype) : PlcTag(name, address, softdatatype)
{
    public int Value { get; set; }

    public override void ProcessReadResult(object obj, ulong error) => Value = Take(obj, error, Value);

    public override PValue GetWriteValue() => Wire(Value);
}

public class PlcTagLTime(string name, ItemAddress address, uint softdatatype) : PlcTag(name, address, softdatatype)
{
    public long Value { get; set; }

    public override void ProcessReadResult(object obj, ulong error) => Value = Take(obj, error, Value);

    public override PValue GetWriteValue() => Wire(Value);
}

public class PlcTagTimeOfDay(string name, ItemAddress address, uint softdatatype) : PlcTag(name, address, softdatatype)
{
    public uint Value { get; set; }

    public override void ProcessReadResult(object obj, ulong error) => Value = Take(obj, error, Value);

    public override PValue GetWriteValue() => Wire(Value);
}

public class PlcTagLTOD(string name, ItemAddress address, uint softdatatype) : PlcTag(name, address, softdatatype)
{
    public ulong Value { get; set; }

    public override void ProcessReadResult(object obj, ulong error) => Value = Take(obj, error, Value);

    public override PValue GetWriteValue() => Wire(Value);
}

public class PlcTagDateAndTime(string name, ItemAddress address, uint softdatatype) : PlcTag(name, address, softdatatype)
{
    public DateTime Value { get; set; }

    public override void ProcessReadResult(object obj, ulong error) => Value = Take(obj, error, Value);

    public override PValue GetWriteValue() => Wire(Value);
}

public class PlcTagLDT(string name, ItemAddress address, uint softdatatype) : PlcTag(name, address, softdatatype)
{
    public ulong Value { get; set; }

    public override void ProcessReadResult(object obj, ulong error) => Value = Take(obj, error, Value);

    public override PValue GetWriteValue() => Wire(Value);
}

/// <summary>A DTL: the date and time to the second, and the nanoseconds of that second.</summary>
public class PlcTagDTL(string name, ItemAddress address, uint softdatatype) : PlcTag(name, address, softdatatype)
{
    public DateTime Value { get; set; }

    public uint ValueNanosecond { get; set; }

    /// <summary>The interface timestamp of the structure the value came in.</summary>
    public ulong DTLInterfaceTimestamp;

    public override void ProcessReadResult(object obj, ulong error)
    {
        DateTime read = Take(obj, error, Value.AddTicks(ValueNanosecond / 100));
        long fraction = read.Ticks % TimeSpan.TicksPerSecond;
        Value = read.AddTicks(-fraction);
        ValueNanosecond = (uint)(fraction * 100);
    }

    public override PValue GetWriteValue() => Wire(Value.AddTicks(ValueNanosecond / 100));
}

/// <summary>An S5Time: a time base (0 = 10 ms, 1 = 100 ms, 2 = 1 s, 3 = 10 s) and a count of 0 to 999, in one word.</summary>
public class PlcTagS5Time(string name, ItemAddress address, uint softdatatype) : PlcTag(name, address, softdatatype)
{
    public ushort TimeBase { get; set; }

    public ushort TimeValue { get; set; }

    public override void ProcessReadResult(object obj, ulong error)
    {
        ushort word = Take(obj, error, Word());
        TimeBase = (ushort)((word >> 12) & 0x3);
        TimeValue = (ushort)(((word >> 8) & 0xF) * 100 + ((word >> 4) & 0xF) * 10 + (word & 0xF));
    }

    public override PValue GetWriteValue() => Wire(Word());

    /// <summary>The base in bits 12-13 and the count as three BCD digits below it.</summary>
    private ushort Word()
    {
        int count = Math.Min((int)TimeValue, 999);
        return (ushort)((TimeBase & 0x3) << 12 | (count / 100) << 8 | (count / 10 % 10) << 4 | count % 10);
    }
}

public static class PlcTags
{
    /// <summary>The typed tag of a softdatatype, or null for a type without one (and for arrays, which this build does not type).</summary>
    public static PlcTag? TagFactory(string name, ItemAddress address, uint softdatatype, bool Is1Dim = false)
    {
        if (Is1Dim)
        {
            return null;
        }

        return softdatatype switch
        {
            S7COMMP_SOFTDATATYPE_BOOL or S7COMMP_SOFTDATATYPE_BBOOL => new PlcTagBool(name, address, softdatatype),
            S7COMMP_SOFTDATATYPE_BYTE => new PlcTagByte(name, address, softdatatype),
            S7COMMP_SOFTDATATYPE_WORD => new PlcTagWord(name, address, softdatatype),
            S7COMMP_SOFTDATATYPE_DWORD => new PlcTagDWord(name, address, softdatatype),
            S7COMMP_SOFTDATATYPE_LWORD => new PlcTagLWord(name, address, softdatatype),
            S7COMMP_SOFTDATATYPE_SINT => new PlcTagSInt(name, address, softdatatype),
            S7COMMP_SOFTDATATYPE_INT => new PlcTagInt(name, address, softdatatype),
            S7COMMP_SOFTDATATYPE_DINT => new PlcTagDInt(name, address, softdatatype),
            S7COMMP_SOFTDATATYPE_LINT => new PlcTagLInt(name, address, softdatatype),
            S7COMMP_SOFTDATATYPE_USINT => new PlcTagUSInt(name, address, softdatatype),
            S7COMMP_SOFTDATATYPE_UINT => new PlcTagUInt(name, address, softdatatype),
            S7COMMP_SOFTDATATYPE_UDINT => new PlcTagUDInt(name, address, softdatatype),
            S7COMMP_SOFTDATATYPE_ULINT => new PlcTagULInt(name, address, softdatatype),
            S7COMMP_SOFTDATATYPE_REAL => new PlcTagReal(name, address, softdatatype),
            S7COMMP_SOFTDATATYPE_LREAL => new PlcTagLReal(name, address, softdatatype),
            S7COMMP_SOFTDATATYPE_WCHAR => new PlcTagWChar(name, address, softdatatype),
            S7COMMP_SOFTDATATYPE_DATE => new PlcTagDate(name, address, softdatatype),
            S7COMMP_SOFTDATATYPE_TIME => new PlcTagTime(name, address, softdatatype),
            S7COMMP_SOFTDATATYPE_LTIME => new PlcTagLTime(name, address, softdatatype),
            S7COMMP_SOFTDATATYPE_TIMEOFDAY => new PlcTagTimeOfDay(name, address, softdatatype),
            S7COMMP_SOFTDATATYPE_LTOD => new PlcTagLTOD(name, address, softdatatype),
            S7COMMP_SOFTDATATYPE_DATEANDTIME => new PlcTagDateAndTime(name, address, softdatatype),
            S7COMMP_SOFTDATATYPE_LDT => new PlcTagLDT(name, address, softdatatype),
            S7COMMP_SOFTDATATYPE_DTL => new PlcTagDTL(name, address, softdatatype),
            S7COMMP_SOFTDATATYPE_S5TIME => new PlcTagS5Time(name, address, softdatatype),
            _ => null,
        };
    }
}
