// Stand-in for S7CommPlusDriver: the values a read delivers and a write sends, the address of a variable and what
// a browse lists about one.
namespace S7CommPlusDriver;

/// <summary>A value on the wire.</summary>
public abstract class PValue
{
    /// <summary>The value this wire value holds.</summary>
    internal abstract object Boxed { get; }
}

/// <summary>A wire value of one of the plain types a tag takes.</summary>
internal sealed class PValueOf<T>(T value) : PValue
    where T : notnull
{
    internal override object Boxed => value;
}

public class ValueUSInt(byte value) : PValue
{
    internal override object Boxed => value;

    public byte GetValue() => value;
}

public class ValueUSIntArray(byte[] value) : PValue
{
    internal override object Boxed => value;

    public byte[] GetValue() => value;
}

public class ValueUIntArray(ushort[] value) : PValue
{
    internal override object Boxed => value;

    public ushort[] GetValue() => value;
}

/// <summary>The address of a variable: its access sequence, as a browse gives it.</summary>
public class ItemAddress(string variableAccessString)
{
    public string VariableAccessString { get; } = variableAccessString;
}

/// <summary>One variable a browse lists.</summary>
public class VarInfo
{
    public string Name = string.Empty;
    public string AccessSequence = string.Empty;
    public uint Softdatatype;
    public bool HmiVisible;
    public bool HmiAccessible;
    public bool HmiReadonly;
}
