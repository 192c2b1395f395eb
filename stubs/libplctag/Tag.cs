// Stand-in for libplctag (the .NET wrapper of the libplctag C library): the Tag class, a small working replacement
// over EtherNet/IP (see EipSession). A Logix, Micro800 or Omron NJ/NX tag is read and written by its symbolic name
// (Read Tag 0x4C / Write Tag 0x4D); "@tags" (or "Program:X.@tags") is the controller's listing, read with Get Instance
// Attribute List (0x55) on the Symbol class (0x6B); "@udt/<id>" is a structure's template (class 0x6C). An SLC 500,
// MicroLogix or PLC-5 tag names a data-table address and is read and written by PCCC (Execute PCCC 0x4B on the PCCC
// object 0x67). A failure raises LibPlcTagException carrying the status, as the library does. A name ending in a bit
// (Counter.5, B3:0/2) reads its word, and its bit is the one GetBit and SetBit take whatever offset they are given.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using libplctag.NativeImport;

namespace libplctag;

public sealed class Tag : IDisposable
{
    // The native tag the raw attributes are asked of (plctag), by its handle.
    private readonly NativeTag _tag = new();
    private byte[] _buffer = [];
    private int? _bit;
    private bool _disposed;

    public string Name { get; set; } = string.Empty;

    public string Gateway { get; set; } = string.Empty;

    public string? Path { get; set; }

    public PlcType? PlcType { get; set; }

    public Protocol? Protocol { get; set; }

    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>Whether the tag has been created on a controller: a read or write of it has been answered.</summary>
    public bool IsInitialized { get; private set; }

    public Task ReadAsync(CancellationToken cancellationToken = default) => RunAsync(ReadCoreAsync, cancellationToken);

    public Task WriteAsync(CancellationToken cancellationToken = default) => RunAsync(WriteCoreAsync, cancellationToken);

    public Status GetStatus() => _tag.Status;

    public int GetSize() => _buffer.Length;

    public bool GetBit(int offset)
    {
        offset = _bit ?? offset;
        Span<byte> bytes = At(offset / 8, 1);
        return (bytes[0] & (1 << (offset % 8))) != 0;
    }

    public void SetBit(int offset, bool value)
    {
        offset = _bit ?? offset;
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
        _tag.Dispose();
    }

    private bool IsPccc => PlcType is libplctag.PlcType.Slc500 or libplctag.PlcType.MicroLogix or libplctag.PlcType.Plc5;

    private async Task RunAsync(Func<CancellationToken, Task> operation, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        window.CancelAfter(Timeout);
        Status status;
        try
        {
            await operation(window.Token).ConfigureAwait(false);
            IsInitialized = true;
            _tag.Status = Status.Ok;
            return;
        }
        catch (CipFailure failure)
        {
            status = failure.Status;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            status = Status.ErrorTimeout;
        }
        catch (Exception exception) when (exception is IOException or SocketException or EndOfStreamException)
        {
            status = Status.ErrorBadConnection;
        }

        _tag.Status = status;
        throw new LibPlcTagException(status);
    }

    private async Task ReadCoreAsync(CancellationToken cancellationToken)
    {
        if (IsPccc)
        {
            PcccAddress address = PcccAddress.Parse(Name) ?? throw new CipFailure(Status.ErrorBadParam);
            byte[] reply = await PcccAsync(address.Read(PlcType == libplctag.PlcType.Plc5), cancellationToken).ConfigureAwait(false);
            _buffer = PlcType == libplctag.PlcType.Plc5 ? PcccAddress.Plc5Data(reply) : reply;
            _bit = address.Bit;
            _tag.TypeBytes = address.CipType;
            return;
        }

        if (Name == "@tags" || Name.EndsWith(".@tags", StringComparison.Ordinal))
        {
            _buffer = await ListingAsync(Name[..^"@tags".Length].TrimEnd('.'), cancellationToken).ConfigureAwait(false);
            return;
        }

        if (Name.StartsWith("@udt/", StringComparison.Ordinal))
        {
            _buffer = await TemplateAsync(ushort.Parse(Name[5..], System.Globalization.CultureInfo.InvariantCulture), cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        (byte[] path, _bit) = Symbolic(Name);
        byte[] data = (await RequestAsync(0x4C, path, [0x01, 0x00], cancellationToken).ConfigureAwait(false)).DataOrThrow();
        // The reply's type: two bytes for an atomic type, four (0xA0 0x02 and the structure handle) for a structure.
        int typeLength = data.Length > 0 && data[0] == 0xA0 ? 4 : 2;
        _tag.TypeBytes = data[..typeLength];
        _buffer = data[typeLength..];
    }

    private async Task WriteCoreAsync(CancellationToken cancellationToken)
    {
        if (IsPccc)
        {
            PcccAddress address = PcccAddress.Parse(Name) ?? throw new CipFailure(Status.ErrorBadParam);
            await PcccAsync(address.Write(PlcType == libplctag.PlcType.Plc5, _buffer), cancellationToken).ConfigureAwait(false);
            return;
        }

        if (Name.StartsWith('@') || Name.Contains(".@", StringComparison.Ordinal) || _tag.TypeBytes.Length == 0)
        {
            // A listing or template cannot be written, and a tag never read has no type to write with.
            throw new CipFailure(Status.ErrorNotAllowed);
        }

        (byte[] path, _) = Symbolic(Name);
        (await RequestAsync(0x4D, path, [.. _tag.TypeBytes, 0x01, 0x00, .. _buffer], cancellationToken).ConfigureAwait(false)).DataOrThrow();
    }

    /// <summary>
    /// The listing in the library's layout: per symbol its instance id (4), type (2), element size (2), three array
    /// dimensions (12), the name's length (2) and the name, fetched page by page while the controller answers
    /// "partial transfer".
    /// </summary>
    private async Task<byte[]> ListingAsync(string scope, CancellationToken cancellationToken)
    {
        var listing = new List<byte>();
        byte[] program = scope.Length == 0 ? [] : Symbolic(scope).Path;
        uint instance = 0;
        while (true)
        {
            CipReply reply = await RequestAsync(0x55, [.. program, 0x20, 0x6B, 0x25, 0x00, (byte)instance, (byte)(instance >> 8)],
                // Four attributes: the name (1), the type (2), the element size (7), the array dimensions (8).
                [0x04, 0x00, 0x01, 0x00, 0x02, 0x00, 0x07, 0x00, 0x08, 0x00], cancellationToken).ConfigureAwait(false);
            byte[] data = reply.DataOrThrow(partialIsSuccess: true);
            int at = 0;
            while (at + 4 <= data.Length)
            {
                uint id = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at));
                int nameLength = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 4));
                byte[] name = data[(at + 6)..(at + 6 + nameLength)];
                at += 6 + nameLength;
                listing.AddRange(data.AsSpan(at - 6 - nameLength, 4).ToArray());
                listing.AddRange(data.AsSpan(at, 16).ToArray());
                listing.AddRange([(byte)nameLength, (byte)(nameLength >> 8), .. name]);
                at += 16;
                instance = id + 1;
            }

            if (reply.General != 0x06)
            {
                return [.. listing];
            }
        }
    }

    /// <summary>
    /// A structure's template in the library's layout: its id (2), definition size in words (4), structure size (4),
    /// member count (2) and handle (2), then the template as Read Template answers it (member infos, then the names).
    /// </summary>
    private async Task<byte[]> TemplateAsync(ushort id, CancellationToken cancellationToken)
    {
        byte[] path = [0x20, 0x6C, 0x25, 0x00, (byte)id, (byte)(id >> 8)];
        byte[] attributes = (await RequestAsync(0x03, path, [0x04, 0x00, 0x04, 0x00, 0x05, 0x00, 0x02, 0x00, 0x01, 0x00], cancellationToken)
            .ConfigureAwait(false)).DataOrThrow();
        uint words = 0, size = 0;
        ushort members = 0, handle = 0;
        for (int at = 2; at + 4 <= attributes.Length;)
        {
            ushort attribute = BinaryPrimitives.ReadUInt16LittleEndian(attributes.AsSpan(at));
            at += 4;
            switch (attribute)
            {
                case 4: words = BinaryPrimitives.ReadUInt32LittleEndian(attributes.AsSpan(at)); at += 4; break;
                case 5: size = BinaryPrimitives.ReadUInt32LittleEndian(attributes.AsSpan(at)); at += 4; break;
                case 2: members = BinaryPrimitives.ReadUInt16LittleEndian(attributes.AsSpan(at)); at += 2; break;
                default: handle = BinaryPrimitives.ReadUInt16LittleEndian(attributes.AsSpan(at)); at += 2; break;
            }
        }

        var template = new List<byte>();
        int total = (int)(words * 4) - 23;
        while (template.Count < total)
        {
            int count = total - template.Count;
            CipReply reply = await RequestAsync(0x4C, path,
                [(byte)template.Count, (byte)(template.Count >> 8), (byte)(template.Count >> 16), (byte)(template.Count >> 24), (byte)count, (byte)(count >> 8)],
                cancellationToken).ConfigureAwait(false);
            template.AddRange(reply.DataOrThrow(partialIsSuccess: true));
            if (reply.General != 0x06)
            {
                break;
            }
        }

        byte[] head = new byte[14];
        BinaryPrimitives.WriteUInt16LittleEndian(head, id);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(2), words);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(6), size);
        BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(10), members);
        BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(12), handle);
        return [.. head, .. template];
    }

    /// <summary>Executes a PCCC command (CMD 0x0F) on the PCCC object and answers the reply's data.</summary>
    private async Task<byte[]> PcccAsync(byte[] command, CancellationToken cancellationToken)
    {
        ushort transaction = (ushort)Random.Shared.Next(1, ushort.MaxValue);
        // The requester: its id length (7), a vendor id and a serial number, then the command, status and transaction.
        byte[] request = [0x07, 0x01, 0x00, 0x4C, 0x41, 0x42, 0x31, 0x0F, 0x00, (byte)transaction, (byte)(transaction >> 8), .. command];
        byte[] reply = (await RequestAsync(0x4B, [0x20, 0x67, 0x24, 0x01], request, cancellationToken).ConfigureAwait(false)).DataOrThrow();
        int at = reply[0];
        if (reply.Length < at + 4)
        {
            throw new CipFailure(Status.ErrorBadReply);
        }

        // A non-zero status (0xF0: the extended status follows) is the controller refusing the address or the command.
        return reply[at + 1] == 0 ? reply[(at + 4)..] : throw new CipFailure(Status.ErrorRemoteErr);
    }

    private Task<CipReply> RequestAsync(byte service, byte[] path, byte[] data, CancellationToken cancellationToken) =>
        EipSession.RequestAsync(Gateway, EipSession.RouteOf(Path), [service, (byte)(path.Length / 2), .. path, .. data], cancellationToken);

    /// <summary>
    /// The symbolic request path of a name: an ANSI extended symbol segment (0x91) per dotted part, an element segment per
    /// index; a last part that is a number is the bit of the word before it, kept apart.
    /// </summary>
    private static (byte[] Path, int? Bit) Symbolic(string name)
    {
        string[] parts = name.Split('.');
        int? bit = null;
        if (parts.Length > 1 && parts[^1].Length > 0 && parts[^1].All(char.IsAsciiDigit))
        {
            bit = int.Parse(parts[^1], System.Globalization.CultureInfo.InvariantCulture);
            parts = parts[..^1];
        }

        var path = new List<byte>();
        foreach (string part in parts)
        {
            int open = part.IndexOf('[');
            byte[] symbol = Encoding.ASCII.GetBytes(open < 0 ? part : part[..open]);
            path.AddRange([0x91, (byte)symbol.Length, .. symbol]);
            if (symbol.Length % 2 != 0)
            {
                path.Add(0);
            }

            if (open < 0)
            {
                continue;
            }

            foreach (string index in part[(open + 1)..part.IndexOf(']')].Split(','))
            {
                uint element = uint.Parse(index, System.Globalization.CultureInfo.InvariantCulture);
                path.AddRange(element <= 0xFF ? [0x28, (byte)element]
                    : element <= 0xFFFF ? [0x29, 0x00, (byte)element, (byte)(element >> 8)]
                    : [0x2A, 0x00, (byte)element, (byte)(element >> 8), (byte)(element >> 16), (byte)(element >> 24)]);
            }
        }

        return ([.. path], bit);
    }

    private Span<byte> At(int offset, int length)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (offset < 0 || length < 0 || offset + length > _buffer.Length)
        {
            _tag.Status = Status.ErrorOutOfBounds;
            throw new LibPlcTagException(_tag.Status);
        }

        _tag.Status = Status.Ok;
        return _buffer.AsSpan(offset, length);
    }
}
