// Stand-in for libplctag (the .NET wrapper of the libplctag C library): the Tag class.
// No native library and no EtherNet/IP stack stand behind it: every read or write of a tag fails with
// Status.ErrorBadConnection, as the library reports a controller it cannot reach. The tag's buffer stays
// empty, so the getters and setters answer Status.ErrorOutOfBounds as they do for an offset past its end.
using System.Buffers.Binary;
using System.Text;

namespace libplctag;

public sealed class Tag : IDisposable
{
    private byte[] _buffer = [];
    private Status _status = Status.Ok;
    private bool _disposed;

    public string Name { get; set; } = string.Empty;

    public string Gateway { get; set; } = string.Empty;

    public string? Path { get; set; }

    public PlcType? PlcType { get; set; }

    public Protocol? Protocol { get; set; }

    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>Whether the tag has been created on a controller; never, without a connection.</summary>
    public bool IsInitialized { get; private set; }

    public Task ReadAsync(CancellationToken cancellationToken = default) => ConnectAsync(cancellationToken);

    public Task WriteAsync(CancellationToken cancellationToken = default) => ConnectAsync(cancellationToken);

    public Status GetStatus() => _status;

    public int GetSize() => _buffer.Length;

    public bool GetBit(int offset)
    {
        Span<byte> bytes = At(offset / 8, 1);
        return (bytes[0] & (1 << (offset % 8))) != 0;
    }

    public void SetBit(int offset, bool value)
    {
        Span<byte> bytes = At(offset / 8, 1);
        bytes[0] = value ? (byte)(bytes[0] | (1 << (offset % 8))) : (byte)(bytes[0] & ~(1 << (offset % 8)));
    }

    public sbyte GetInt8(int offset) => (sbyte)At(offset, 1)[0];

    public void SetInt8(int offset, sbyte value) => At(offset, 1)[0] = (byte)value;

    public byte GetUInt8(int offset) => At(offset, 1)[0];

    public void SetUInt8(int offset, byte value) => At(offset, 1)[0] = value;

    public short GetInt16(int offset) => BinaryPrimitives.ReadInt16LittleEndian(At(offset, 2));

    public void SetInt16(int offset, short value) => BinaryPrimitives.WriteInt16LittleEndian(At(offset, 2), value);

    public ushort GetUInt16(int offset) => BinaryPrimitives.ReadUInt16LittleEndian(At(offset, 2));

    public void SetUInt16(int offset, ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(At(offset, 2), value);

    public int GetInt32(int offset) => BinaryPrimitives.ReadInt32LittleEndian(At(offset, 4));

    public void SetInt32(int offset, int value) => BinaryPrimitives.WriteInt32LittleEndian(At(offset, 4), value);

    public uint GetUInt32(int offset) => BinaryPrimitives.ReadUInt32LittleEndian(At(offset, 4));

    public void SetUInt32(int offset, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(At(offset, 4), value);

    public long GetInt64(int offset) => BinaryPrimitives.ReadInt64LittleEndian(At(offset, 8));

    public void SetInt64(int offset, long value) => BinaryPrimitives.WriteInt64LittleEndian(At(offset, 8), value);

    public ulong GetUInt64(int offset) => BinaryPrimitives.ReadUInt64LittleEndian(At(offset, 8));

    public void SetUInt64(int offset, ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(At(offset, 8), value);

    public float GetFloat32(int offset) => BinaryPrimitives.ReadSingleLittleEndian(At(offset, 4));

    public void SetFloat32(int offset, float value) => BinaryPrimitives.WriteSingleLittleEndian(At(offset, 4), value);

    public double GetFloat64(int offset) => BinaryPrimitives.ReadDoubleLittleEndian(At(offset, 8));

    public void SetFloat64(int offset, double value) => BinaryPrimitives.WriteDoubleLittleEndian(At(offset, 8), value);

    /// <summary>A Logix string: a 4-byte length, then that many characters.</summary>
    public string GetString(int offset)
    {
        int length = GetInt32(offset);
        return Encoding.ASCII.GetString(At(offset + 4, length));
    }

    /// <summary>The bytes the string at the offset takes in the buffer: its length field and its characters.</summary>
    public int GetStringTotalLength(int offset) => 4 + GetInt32(offset);

    public void Dispose()
    {
        _disposed = true;
        _buffer = [];
        IsInitialized = false;
    }

    private Task ConnectAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        cancellationToken.ThrowIfCancellationRequested();
        // No controller can be reached: there is no native library behind this stand-in.
        _status = Status.ErrorBadConnection;
        return Task.FromException(new LibPlcTagException(_status));
    }

    private Span<byte> At(int offset, int length)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (offset < 0 || length < 0 || offset + length > _buffer.Length)
        {
            _status = Status.ErrorOutOfBounds;
            throw new LibPlcTagException(_status);
        }

        _status = Status.Ok;
        return _buffer.AsSpan(offset, length);
    }
}
