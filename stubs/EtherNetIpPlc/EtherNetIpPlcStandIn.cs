// Device stand-in: a controller on 127.0.0.1 (EtherNet/IP's TCP port 44818, where the Rockwell and Omron NJ/NX drivers
// dial) answering RegisterSession and SendRRData with unconnected CIP requests, sent straight or through an Unconnected
// Send whatever its route: Read Tag (0x4C) and Write Tag (0x4D) of symbolic tags held in memory (atomic tags, their
// array elements, the members of a structure), the symbol listing (Get Instance Attribute List 0x55 on class 0x6B)
// and structure templates (class 0x6C) a Logix or NJ/NX controller gives, and Execute PCCC (0x4B on class 0x67) with
// the typed reads and writes of SLC 500 / MicroLogix (0xA2, 0xAA, 0xAB) and PLC-5 (0x68, 0x67) on its data files.
// An unknown tag answers CIP status 0x04; a data file or element it does not hold answers PCCC status 0xF0 / 0x06.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EtherNetIpPlc;

/// <summary>A member of a structure: its name, CIP type code, byte offset, and for a BOOL the bit in that byte.</summary>
public sealed record StructureMember(string Name, byte Type, uint Offset, ushort Bit = 0);

public sealed class EtherNetIpPlcStandIn : IAsyncDisposable
{
    public const int EtherNetIpPort = 44818;

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _serving;
    private readonly object _gate = new();
    private readonly Dictionary<string, (ushort Type, byte[] Bytes)> _tags = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<ushort, (string Name, int Size, StructureMember[] Members)> _templates = new();
    private readonly Dictionary<int, (char Type, byte[] Bytes)> _files = new();

    public EtherNetIpPlcStandIn(int port = EtherNetIpPort)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _serving = ServeAsync(_stop.Token);
    }

    /// <summary>Gives an atomic tag (or an array of one, the elements back to back) its CIP type code and bytes.</summary>
    public void SetTag(string name, byte type, byte[] bytes)
    {
        lock (_gate)
        {
            _tags[name] = (type, bytes);
        }
    }

    /// <summary>Gives a structure tag its bytes, and its template the id, type name and members.</summary>
    public void SetStructure(string name, ushort templateId, string typeName, byte[] bytes, params StructureMember[] members)
    {
        lock (_gate)
        {
            _templates[templateId] = (typeName, bytes.Length, members);
            _tags[name] = ((ushort)(0x8000 | templateId), bytes);
        }
    }

    public byte[] Tag(string name)
    {
        lock (_gate)
        {
            return [.. _tags[name].Bytes];
        }
    }

    /// <summary>Gives data file <paramref name="number"/> its type letter (N, B, F, L, T, C, R, S, I, O) and bytes.</summary>
    public void SetDataFile(int number, char type, byte[] bytes)
    {
        lock (_gate)
        {
            _files[number] = (type, bytes);
        }
    }

    public byte[] DataFile(int number)
    {
        lock (_gate)
        {
            return [.. _files[number].Bytes];
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        try
        {
            await _serving.ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Stopped.
        }
    }

    private async Task ServeAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            var client = await _listener.AcceptTcpClientAsync(stop).ConfigureAwait(false);
            // Closed with a reset, so no connection lingers on the port for the next stand-in to meet.
            client.LingerState = new LingerOption(true, 0);
            _ = Task.Run(() => Talk(client, stop), stop);
        }
    }

    private async Task Talk(TcpClient client, CancellationToken stop)
    {
        using var _ = client;
        var stream = client.GetStream();
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var header = new byte[24];
                await stream.ReadExactlyAsync(header, stop).ConfigureAwait(false);
                var data = new byte[BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2))];
                await stream.ReadExactlyAsync(data, stop).ConfigureAwait(false);
                ushort command = BinaryPrimitives.ReadUInt16LittleEndian(header);
                if (command == 0x66)
                {
                    return;
                }

                (uint status, byte[] answer) = command switch
                {
                    0x65 => (0u, data),
                    0x6F => (0u, SendRRData(data)),
                    _ => (0x0001u, []),
                };
                if (command == 0x65)
                {
                    BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), 0x00010203);
                }

                BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(2), (ushort)answer.Length);
                BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), status);
                await stream.WriteAsync((byte[])[.. header, .. answer], stop).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or EndOfStreamException or SocketException)
        {
            // The client hung up.
        }
    }

    /// <summary>The SendRRData reply: a null address item and the unconnected data item answering the request's.</summary>
    private byte[] SendRRData(byte[] data)
    {
        int at = 8;
        byte[] request = [];
        for (int item = 0; item < BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(6)); item++)
        {
            int length = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 2));
            if (BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at)) == 0xB2)
            {
                request = data[(at + 4)..(at + 4 + length)];
            }

            at += 4 + length;
        }

        byte[] reply = Answer(request);
        byte[] items = new byte[16];
        BinaryPrimitives.WriteUInt16LittleEndian(items.AsSpan(6), 2);
        BinaryPrimitives.WriteUInt16LittleEndian(items.AsSpan(12), 0xB2);
        BinaryPrimitives.WriteUInt16LittleEndian(items.AsSpan(14), (ushort)reply.Length);
        return [.. items, .. reply];
    }

    /// <summary>The CIP reply to one request: the service | 0x80, a reserved byte, the status and extended status, the data.</summary>
    private byte[] Answer(byte[] request)
    {
        byte service = request[0];
        byte[] path = request[2..(2 + (request[1] * 2))];
        byte[] data = request[(2 + path.Length)..];
        if (service == 0x52)
        {
            // An Unconnected Send: the embedded request is answered here, whatever the route.
            return Answer(data[4..(4 + BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2)))]);
        }

        var symbols = new List<string>();
        var elements = new List<(int Position, uint Index)>();
        int cipClass = -1;
        uint instance = 0;
        for (int at = 0; at < path.Length;)
        {
            switch (path[at])
            {
                case 0x91:
                    symbols.Add(Encoding.ASCII.GetString(path, at + 2, path[at + 1]));
                    at += 2 + path[at + 1] + (path[at + 1] % 2);
                    break;
                case 0x28: elements.Add((symbols.Count, path[at + 1])); at += 2; break;
                case 0x29: elements.Add((symbols.Count, BinaryPrimitives.ReadUInt16LittleEndian(path.AsSpan(at + 2)))); at += 4; break;
                case 0x2A: elements.Add((symbols.Count, BinaryPrimitives.ReadUInt32LittleEndian(path.AsSpan(at + 2)))); at += 6; break;
                case 0x20: cipClass = path[at + 1]; at += 2; break;
                case 0x24: instance = path[at + 1]; at += 2; break;
                case 0x25: instance = BinaryPrimitives.ReadUInt16LittleEndian(path.AsSpan(at + 2)); at += 4; break;
                default: return Reply(service, 0x04);
            }
        }

        lock (_gate)
        {
            return (cipClass, service) switch
            {
                (0x6B, 0x55) => Listing(string.Join('.', symbols), instance, data),
                (0x6C, 0x03) => TemplateAttributes((ushort)instance, data),
                (0x6C, 0x4C) => TemplateBytes((ushort)instance, data),
                (0x67, 0x4B) => Pccc(data),
                (-1, 0x4C or 0x4D) when symbols.Count > 0 => ReadOrWrite(service, symbols, elements, data),
                (-1, _) when symbols.Count > 0 => Reply(service, 0x08),
                _ => Reply(service, 0x05),
            };
        }
    }

    private static byte[] Reply(byte service, byte status, byte[]? data = null, ushort? extended = null) =>
        extended is { } word
            ? [(byte)(service | 0x80), 0x00, status, 0x01, (byte)word, (byte)(word >> 8), .. data ?? []]
            : [(byte)(service | 0x80), 0x00, status, 0x00, .. data ?? []];

    /// <summary>Read Tag or Write Tag of a tag, an element of an array or a member of a structure.</summary>
    private byte[] ReadOrWrite(byte service, List<string> symbols, List<(int Position, uint Index)> elements, byte[] data)
    {
        // The longest leading run of names that names a tag (a program's tags carry its name), then members and indexes.
        int used = 0;
        (ushort Type, byte[] Bytes) tag = (0, []);
        for (int count = 1; count <= symbols.Count; count++)
        {
            if (_tags.TryGetValue(string.Join('.', symbols.Take(count)), out var found))
            {
                (tag, used) = (found, count);
            }
        }

        if (used == 0)
        {
            return Reply(service, 0x04);
        }

        ushort type = tag.Type;
        int offset = 0, length = tag.Bytes.Length, bit = -1;
        foreach (object step in Steps(symbols, elements, used))
        {
            if (step is uint index)
            {
                int size = (type & 0x8000) != 0 ? _templates[(ushort)(type & 0x0FFF)].Size : SizeOf((byte)type);
                if (size == 0 || (index + 1) * size > length)
                {
                    return Reply(service, 0xFF, extended: 0x2105);
                }

                (offset, length) = (offset + ((int)index * size), size);
                continue;
            }

            StructureMember? member = (type & 0x8000) == 0 ? null
                : _templates[(ushort)(type & 0x0FFF)].Members.FirstOrDefault(m => string.Equals(m.Name, (string)step, StringComparison.OrdinalIgnoreCase));
            if (member is null)
            {
                return Reply(service, 0x04);
            }

            (type, offset, length) = (member.Type, offset + (int)member.Offset, SizeOf(member.Type));
            bit = member.Type == 0xC1 ? member.Bit : -1;
        }

        byte[] typeBytes = (type & 0x8000) != 0 ? [0xA0, 0x02, (byte)type, (byte)((type >> 8) & 0x0F)] : [(byte)type, 0x00];
        if (service == 0x4C)
        {
            byte[] value = bit >= 0 ? [(byte)((tag.Bytes[offset] >> bit) & 1)] : tag.Bytes[offset..(offset + length)];
            return Reply(service, 0x00, [.. typeBytes, .. value]);
        }

        int typeLength = data[0] == 0xA0 ? 4 : 2;
        byte[] values = data[(typeLength + 2)..];
        if (!data.AsSpan(0, typeLength).SequenceEqual(typeBytes))
        {
            return Reply(service, 0xFF, extended: 0x2107);
        }

        if (values.Length != length)
        {
            return Reply(service, values.Length < length ? (byte)0x13 : (byte)0x15);
        }

        if (bit >= 0)
        {
            tag.Bytes[offset] = (byte)(values[0] != 0 ? tag.Bytes[offset] | (1 << bit) : tag.Bytes[offset] & ~(1 << bit));
        }
        else
        {
            values.CopyTo(tag.Bytes, offset);
        }

        return Reply(service, 0x00);
    }

    /// <summary>The path past the tag's name: each member's name, and each index after the part it follows.</summary>
    private static IEnumerable<object> Steps(List<string> symbols, List<(int Position, uint Index)> elements, int used)
    {
        for (int position = used; position <= symbols.Count; position++)
        {
            if (position > used)
            {
                yield return symbols[position - 1];
            }

            foreach ((int at, uint index) in elements)
            {
                if (at == position)
                {
                    yield return index;
                }
            }
        }
    }

    /// <summary>Get Instance Attribute List on the Symbol class: each tag of the scope from the instance asked for on.</summary>
    private byte[] Listing(string scope, uint first, byte[] data)
    {
        string prefix = scope.Length == 0 ? string.Empty : scope + ".";
        var reply = new List<byte>();
        uint id = 0;
        foreach ((string name, (ushort type, byte[] bytes)) in _tags)
        {
            id++;
            string local = name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? name[prefix.Length..] : string.Empty;
            if (id < first || local.Length == 0 || local.Contains('.'))
            {
                continue;
            }

            int size = (type & 0x8000) != 0 ? _templates[(ushort)(type & 0x0FFF)].Size : SizeOf((byte)type);
            int count = size == 0 ? 1 : bytes.Length / size;
            reply.AddRange(BitConverter.GetBytes(id));
            for (int at = 2; at + 2 <= 2 + (2 * data[0]); at += 2)
            {
                switch (data[at])
                {
                    case 1: reply.AddRange([(byte)local.Length, 0x00, .. Encoding.ASCII.GetBytes(local)]); break;
                    case 2: reply.AddRange(BitConverter.GetBytes((ushort)(count > 1 ? type | 0x2000 : type))); break;
                    case 7: reply.AddRange(BitConverter.GetBytes((ushort)size)); break;
                    case 8: reply.AddRange([.. BitConverter.GetBytes(count > 1 ? count : 0), .. new byte[8]]); break;
                }
            }
        }

        return Reply(0x55, 0x00, [.. reply]);
    }

    /// <summary>Get Attribute List on a template: its handle (1), member count (2), definition size in words (4), size (5).</summary>
    private byte[] TemplateAttributes(ushort id, byte[] data)
    {
        if (!_templates.TryGetValue(id, out var template))
        {
            return Reply(0x03, 0x05);
        }

        int words = (Template(template).Length + 23 + 3) / 4;
        var reply = new List<byte>(data[..2]);
        for (int at = 2; at + 2 <= data.Length; at += 2)
        {
            ushort attribute = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at));
            reply.AddRange([.. BitConverter.GetBytes(attribute), 0x00, 0x00]);
            reply.AddRange(attribute switch
            {
                1 => BitConverter.GetBytes(id),
                2 => BitConverter.GetBytes((ushort)template.Members.Length),
                4 => BitConverter.GetBytes((uint)words),
                _ => BitConverter.GetBytes((uint)template.Size),
            });
        }

        return Reply(0x03, 0x00, [.. reply]);
    }

    /// <summary>Read Template: the member infos (info, type, offset) and the names, from the offset asked for.</summary>
    private byte[] TemplateBytes(ushort id, byte[] data)
    {
        if (!_templates.TryGetValue(id, out var template))
        {
            return Reply(0x4C, 0x05);
        }

        byte[] bytes = Template(template);
        int from = Math.Min((int)BinaryPrimitives.ReadUInt32LittleEndian(data), bytes.Length);
        int count = Math.Min(BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(4)), bytes.Length - from);
        return Reply(0x4C, 0x00, bytes[from..(from + count)]);
    }

    private static byte[] Template((string Name, int Size, StructureMember[] Members) template)
    {
        var bytes = new List<byte>();
        foreach (StructureMember member in template.Members)
        {
            bytes.AddRange([.. BitConverter.GetBytes(member.Bit), member.Type, 0x00, .. BitConverter.GetBytes(member.Offset)]);
        }

        foreach (string name in template.Members.Select(member => member.Name).Prepend(template.Name))
        {
            bytes.AddRange([.. Encoding.ASCII.GetBytes(name), 0x00]);
        }

        return [.. bytes];
    }

    /// <summary>Execute PCCC: the requester id, then the command, status and transaction, the function and its data.</summary>
    private byte[] Pccc(byte[] data)
    {
        int at = data[0];
        byte[] requester = data[..at];
        byte function = data[at + 4];
        int read = at + 5;
        byte[] answer = [];
        byte status = 0x10;
        if (function is 0xA2 or 0xAA or 0xAB)
        {
            int size = data[read++];
            int file = Number(data, ref read);
            read++;
            int element = Number(data, ref read);
            int sub = Number(data, ref read);
            status = Locate(file, element, sub, size, out byte[] bytes, out int offset);
            if (status == 0 && function == 0xA2)
            {
                answer = bytes[offset..(offset + size)];
            }
            else if (status == 0)
            {
                for (int i = 0; i < size; i++)
                {
                    byte mask = function == 0xAB ? data[read + i] : (byte)0xFF;
                    byte value = data[read + (function == 0xAB ? size : 0) + i];
                    bytes[offset + i] = (byte)((bytes[offset + i] & ~mask) | (value & mask));
                }
            }
        }
        else if (function is 0x68 or 0x67)
        {
            read += 4;
            int levels = data[read++];
            int[] address = new int[4];
            for (int level = 0; level < 4; level++)
            {
                address[level] = (levels & (1 << level)) != 0 ? Number(data, ref read) : 0;
            }

            char type = _files.TryGetValue(address[1], out var found) ? found.Type : 'N';
            int size = (levels & 0x08) != 0 || type is 'N' or 'B' or 'S' or 'I' or 'O' ? 2 : type is 'F' or 'L' ? 4 : 6;
            status = Locate(address[1], address[2], address[3], size, out byte[] bytes, out int offset);
            if (status == 0 && function == 0x68)
            {
                answer = [.. type == 'F' ? [0x94, 0x08] : new[] { (byte)(0x40 | size) }, .. bytes[offset..(offset + size)]];
            }
            else if (status == 0)
            {
                // The type/data parameter: a head byte, then the type id's and the size's bytes where the head flags them.
                byte head = data[read];
                read += 1 + ((head & 0x80) != 0 ? (head >> 4) & 0x7 : 0) + ((head & 0x08) != 0 ? head & 0x7 : 0);
                data.AsSpan(read, size).CopyTo(bytes.AsSpan(offset));
            }
        }

        byte[] reply = [.. requester, (byte)(data[at] | 0x40), status, data[at + 2], data[at + 3], .. status == 0xF0 ? [0x06] : Array.Empty<byte>(), .. answer];
        return Reply(0x4B, 0x00, reply);
    }

    /// <summary>Where an element (and its sub-element word) sits in its data file: status 0, or 0xF0 for one not held.</summary>
    private byte Locate(int file, int element, int sub, int size, out byte[] bytes, out int offset)
    {
        bytes = [];
        offset = 0;
        if (!_files.TryGetValue(file, out var found))
        {
            return 0xF0;
        }

        int elementSize = found.Type switch { 'F' or 'L' => 4, 'T' or 'C' or 'R' => 6, _ => 2 };
        (bytes, offset) = (found.Bytes, (element * elementSize) + (sub * 2));
        return offset + size <= bytes.Length ? (byte)0 : (byte)0xF0;
    }

    private static int Number(byte[] data, ref int at)
    {
        if (data[at] != 0xFF)
        {
            return data[at++];
        }

        at += 3;
        return BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at - 2));
    }

    private static int SizeOf(byte type) => type switch
    {
        0xC1 or 0xC2 or 0xC6 => 1,
        0xC3 or 0xC7 => 2,
        0xC4 or 0xC8 or 0xCA or 0xD3 => 4,
        0xC5 or 0xC9 or 0xCB => 8,
        _ => 0,
    };
}
