namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

using libplctag;
using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// A view of an Allen-Bradley tag that can also be written.
/// </summary>
internal interface IRockwellTag : IRockwellInspectionTag
{
    Task WriteAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Whether the controller stands behind the value that was read.
    ///
    /// The native layer raises no failure for a tag a session could not reach, and reports the buffer it could not fill as though the
    /// controller had answered about it. A tag that has been read reports an initialised status and at least one byte of data, so
    /// whatever it returns should be discarded until this is true again.
    /// </summary>
    bool HoldsData { get; }

    byte[] GetRawTypeBytes();

    bool GetBit(int offset);

    sbyte GetInt8(int offset);

    short GetInt16(int offset);

    int GetInt32(int offset);

    long GetInt64(int offset);

    /// <summary>
    /// This redeclares the getter from IRockwellInspectionTag. The single public method in
    /// LibPlcRockwellTag implements both.
    /// </summary>
    byte GetUInt8(int offset);

    ushort GetUInt16(int offset);

    uint GetUInt32(int offset);

    ulong GetUInt64(int offset);

    float GetFloat32(int offset);

    double GetFloat64(int offset);

    void SetBit(int offset, bool value);

    void SetInt8(int offset, sbyte value);

    void SetInt16(int offset, short value);

    void SetInt32(int offset, int value);

    void SetInt64(int offset, long value);

    void SetUInt8(int offset, byte value);

    void SetUInt16(int offset, ushort value);

    void SetUInt32(int offset, uint value);

    void SetUInt64(int offset, ulong value);

    void SetFloat32(int offset, float value);

    void SetFloat64(int offset, double value);
}

/// <summary>
/// Each instance owns one native tag, which is released on Dispose. The Set methods change only the
/// local buffer, and nothing reaches the controller until WriteAsync runs.
/// </summary>
internal sealed class LibPlcRockwellTag : IRockwellTag
{
    private readonly Tag _tag;

    public LibPlcRockwellTag(RockwellRoute route, string name)
    {
        // The empty call runs the static constructor of PlcTagNativeLibrary before the Tag is
        // created, so extraction is off before the native library first loads.
        PlcTagNativeLibrary.UseShippedLibrary();

        _tag = new Tag
        {
            Name = name,
            Gateway = route.Gateway,
            Path = RockwellPlcAttributes.PathOf(route),
            PlcType = RockwellPlcAttributes.PlcTypeOf(route),
            Protocol = Protocol.ab_eip,
            Timeout = TimeSpan.FromSeconds(10),
        };
    }

    public Task ReadAsync(CancellationToken cancellationToken) => _tag.ReadAsync(cancellationToken);

    public Task WriteAsync(CancellationToken cancellationToken) => _tag.WriteAsync(cancellationToken);

    public int GetSize() => _tag.GetSize();

    /// <summary>
    /// Both checks are needed. A tag that is initialised but has a zero-size buffer still holds
    /// nothing.
    /// </summary>
    public bool HoldsData => _tag.IsInitialized && _tag.GetSize() > 0;

    /// <summary>
    /// This reads through the native handle by reflection. It throws InvalidOperationException when
    /// the handle cannot be reached.
    /// </summary>
    public byte[] GetRawTypeBytes() => LibPlcTagByteArrayAttribute.Read(_tag, "raw_tag_type_bytes");

    public bool GetBit(int offset) => _tag.GetBit(offset);

    public sbyte GetInt8(int offset) => _tag.GetInt8(offset);

    public short GetInt16(int offset) => _tag.GetInt16(offset);

    public int GetInt32(int offset) => _tag.GetInt32(offset);

    public long GetInt64(int offset) => _tag.GetInt64(offset);

    public byte GetUInt8(int offset) => _tag.GetUInt8(offset);

    public ushort GetUInt16(int offset) => _tag.GetUInt16(offset);

    public uint GetUInt32(int offset) => _tag.GetUInt32(offset);

    public ulong GetUInt64(int offset) => _tag.GetUInt64(offset);

    public string GetString(int offset) => _tag.GetString(offset);

    public int GetStringTotalLength(int offset) => _tag.GetStringTotalLength(offset);

    /// <summary>
    /// Float getters are checked because the sentinel is also a legal value. Status is queried only
    /// when the value equals the sentinel. Integer getters pass through unchecked.
    /// </summary>
    public float GetFloat32(int offset) => LibPlcTagFloatAnswer.Checked(_tag.GetFloat32(offset), _tag.GetStatus);

    public double GetFloat64(int offset) => LibPlcTagFloatAnswer.Checked(_tag.GetFloat64(offset), _tag.GetStatus);

    public void SetBit(int offset, bool value) => _tag.SetBit(offset, value);

    public void SetInt8(int offset, sbyte value) => _tag.SetInt8(offset, value);

    public void SetInt16(int offset, short value) => _tag.SetInt16(offset, value);

    public void SetInt32(int offset, int value) => _tag.SetInt32(offset, value);

    public void SetInt64(int offset, long value) => _tag.SetInt64(offset, value);

    public void SetUInt8(int offset, byte value) => _tag.SetUInt8(offset, value);

    public void SetUInt16(int offset, ushort value) => _tag.SetUInt16(offset, value);

    public void SetUInt32(int offset, uint value) => _tag.SetUInt32(offset, value);

    public void SetUInt64(int offset, ulong value) => _tag.SetUInt64(offset, value);

    public void SetFloat32(int offset, float value) => _tag.SetFloat32(offset, value);

    public void SetFloat64(int offset, double value) => _tag.SetFloat64(offset, value);

    public void Dispose() => _tag.Dispose();
}
