using System.Buffers.Binary;
using System.Globalization;
using App.Validation;
using Lab.Desktop.Application.EdgeRuntime.Common;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace App.Mqtt;

internal sealed class ModbusRequestHandler
{
    /// <summary>
    /// These limits are the counts that keep each request or response inside a single Modbus PDU.
    /// </summary>
    public const int MaxReadRegisters = 125;

    public const int MaxReadBits = 2000;

    public const int MaxWriteRegisters = 123;

    public const int MaxWriteCoils = 1968;

    private const byte ExceptionFlag = 0x80;

    private readonly Func<RegisterPointMap> _map;

    private readonly IModbusGateway _sources;

    private readonly ModbusServerDiagnostics _journal;

    public ModbusRequestHandler(Func<RegisterPointMap> map, IModbusGateway sources, ModbusServerDiagnostics journal)
    {
        _map = map;
        _sources = sources;
        _journal = journal;
    }

    // Who asked, in the words the journal reads.
    public static string DescribeClient(string peer) => "Modbus client " + peer;

    // One request into the PDU that answers it. A request the server cannot carry out becomes an exception response.
    public async ValueTask<byte[]> ProcessPduAsync(byte[] pdu, string peer, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(pdu);
        if (pdu.Length == 0)
        {
            // An empty request has no function byte, so the exception goes out under function 0
            // and reads 0x80 with code 1.
            return ExceptionResponse(0, 1);
        }

        switch (pdu[0])
        {
            case 1:
                return ReadBits(pdu, ModbusRegisterEntity.Coil, peer);

            case 2:
                return ReadBits(pdu, ModbusRegisterEntity.DiscreteInput, peer);

            case 3:
                return ReadRegisters(pdu, ModbusRegisterEntity.HoldingRegister, peer);

            case 4:
                return ReadRegisters(pdu, ModbusRegisterEntity.InputRegister, peer);

            case 5:
                return await WriteSingleCoilAsync(pdu, peer, cancellationToken).ConfigureAwait(false);

            case 6:
                return await WriteSingleRegisterAsync(pdu, peer, cancellationToken).ConfigureAwait(false);

            case 15:
                return await WriteMultipleCoilsAsync(pdu, peer, cancellationToken).ConfigureAwait(false);

            case 16:
                return await WriteMultipleRegistersAsync(pdu, peer, cancellationToken).ConfigureAwait(false);

            default:
                return Refuse(pdu[0], 1, peer, "function " + pdu[0].ToString(CultureInfo.InvariantCulture),
                    "the server carries out functions 1, 2, 3, 4, 5, 6, 15 and 16 only");
        }
    }

    // A read of 1 to 125 sixteen bit registers. One byte count, then the values, big endian. A register that cannot be served does not flatter the master with a zero: it is an exception, and the reason says why.
    private byte[] ReadRegisters(byte[] pdu, ModbusRegisterEntity entity, string peer)
    {
        var function = pdu[0];
        // A read request is always function, start and count, five bytes in all. Any other length
        // is refused with code 3.
        if (pdu.Length != 5)
        {
            return Refuse(function, 3, peer, Describe(function, entity),
                "the request is not 5 bytes long");
        }

        var start = ReadUInt16(pdu, 1);
        var n = ReadUInt16(pdu, 3);
        var subject = Describe(function, entity, start, n);
        if (n is < 1 or > MaxReadRegisters)
        {
            return Refuse(function, 3, peer, subject, $"a read asks for 1 to {MaxReadRegisters} registers");
        }

        // The check is done in int, so it cannot wrap. Example: start 65500 with 100 registers
        // ends at 65599 and is refused with code 2.
        if (start + n - 1 > 0xffff)
        {
            return Refuse(function, 2, peer, subject, "the registers run past 65535");
        }

        // The map is fetched once per request, so every address in a single request is resolved
        // against the same map.
        var map = _map();
        var data = new byte[n * 2];
        RegisterPoint runFirst = null;
        var runWords = Array.Empty<byte>();
        for (var i = 0; i < n; i++)
        {
            var address = start + i;
            // A place can span several registers, so it is looked up and encoded once and later
            // addresses inside it reuse those words; a new lookup happens only once the address
            // passes the place's last register.
            if (runFirst is null || address > runFirst.Last)
            {
                runFirst = map.FindByRegister(entity, address);
                if (runFirst is null)
                {
                    return Refuse(function, 2, peer, subject, $"{entity} {address} is not in the register map");
                }

                var run = EncodeServed(runFirst, out var reason);
                if (run is null)
                {
                    return Refuse(function, 4, peer, subject,
                        $"{runFirst.Place} has no value to serve: {reason}");
                }

                runWords = run;
            }

            // The offset into the place's words is counted from the place's own start, not the
            // request's. Example: a place at 100 to 101 and a read starting at 101 copies bytes 2
            // and 3 of the place's words.
            Buffer.BlockCopy(runWords, (address - runFirst.Start) * 2, data, i * 2, 2);
        }

        // Only a read that served every address is journaled as a success.
        _journal.LogRecovery(peer, subject);
        // The byte count fits in one byte because 125 registers come to 250 bytes.
        return [function, (byte)data.Length, .. data];
    }

    // A read of 1 to 2000 coils or discrete inputs, packed eight to a byte. A bit that cannot be served is an exception, and the reason says why.
    private byte[] ReadBits(byte[] pdu, ModbusRegisterEntity entity, string peer)
    {
        var function = pdu[0];
        if (pdu.Length != 5)
        {
            return Refuse(function, 3, peer, Describe(function, entity),
                "the request is not 5 bytes long");
        }

        var start = ReadUInt16(pdu, 1);
        var n = ReadUInt16(pdu, 3);
        var subject = Describe(function, entity, start, n);
        if (n is < 1 or > MaxReadBits)
        {
            return Refuse(function, 3, peer, subject, $"a read asks for 1 to {MaxReadBits} bits");
        }

        if (start + n - 1 > 0xffff)
        {
            return Refuse(function, 2, peer, subject, "the bits run past 65535");
        }

        var map = _map();
        var bits = new bool[n];
        for (var i = 0; i < n; i++)
        {
            var address = start + i;
            var place = map.FindByRegister(entity, address);
            if (place is null)
            {
                return Refuse(function, 2, peer, subject, $"{entity} {address} is not in the register map");
            }

            var reading = _sources.ReadServedValue(place);
            // A coil or discrete input is served only when its reading is good and holds a bool.
            // Any other value is refused with code 4.
            if (!reading.Good || reading.Value is not bool bit)
            {
                return Refuse(function, 4, peer, subject, $"{place.Place} has no value to serve: {reading.Gap}");
            }

            bits[i] = bit;
        }

        var bytes = ModbusValueCodec.CoilsToWireBytes(bits);
        _journal.LogRecovery(peer, subject);
        // 2000 bits pack into 250 bytes, which also fits the one-byte count.
        return [function, (byte)bytes.Length, .. bytes];
    }

    // The words one mapped value comes to, or the reason it has none.
    private byte[]? EncodeServed(RegisterPoint place, out ModbusServedGap gap)
    {
        // The gap comes from the converted reading, so a codec mismatch is reported in place of
        // the source's own gap.
        var reading = Encode(place, _sources.ReadServedValue(place), out var served);
        gap = served.Gap;
        return reading;
    }

    // The reading as it would be served: unchanged, or missing when its value does not fit the place's codec.
    internal static ModbusServedReading ConvertReading(RegisterPoint place, ModbusServedReading reading)
    {
        Encode(place, reading, out var served);
        return served;
    }

    // The words a reading comes to through the place's codec. A bit place or a reading without a value has none; a value the codec refuses turns the reading into a mismatch.
    private static byte[]? Encode(RegisterPoint place, ModbusServedReading reading, out ModbusServedReading served)
    {
        served = reading;
        // A register read of a place marked as a bit gets no words, so it is answered with
        // exception 4 instead of a value.
        if (!reading.Good || place.IsBit)
        {
            return null;
        }

        try
        {
            return ModbusValueCodec.Encode(place.Codec, (ushort)place.Count, reading.Value);
        }
        catch (ArgumentException)
        {
            served = ModbusServedReading.Missing(ModbusServedGap.NotRepresentable);
            return null;
        }
    }

    // A write of one 16 bit register. The answer is the request, sent back.
    private Task<byte[]> WriteSingleRegisterAsync(byte[] pdu, string peer, CancellationToken cancellationToken)
    {
        var function = pdu[0];
        if (pdu.Length != 5)
        {
            return Task.FromResult(Refuse(function, 3, peer, Describe(function, ModbusRegisterEntity.HoldingRegister),
                "the request is not 5 bytes long"));
        }

        var address = ReadUInt16(pdu, 1);
        // Bytes 3 and 4 carry the value. The answer is a copy of the whole request, so a later
        // change to pdu does not alter it.
        return WriteRegistersAsync(function, address, 1, pdu[3..5], [.. pdu], peer, cancellationToken);
    }

    // A write of one to 123 sixteen bit registers. The answer is function, start address and the count of the registers written.
    private Task<byte[]> WriteMultipleRegistersAsync(byte[] pdu, string peer, CancellationToken cancellationToken)
    {
        var function = pdu[0];
        // The six header bytes are function, start, count and byte count. The payload length is
        // checked against them next.
        if (pdu.Length < 6)
        {
            return Task.FromResult(Refuse(function, 3, peer, Describe(function, ModbusRegisterEntity.HoldingRegister),
                "the request is shorter than its header"));
        }

        var start = ReadUInt16(pdu, 1);
        var count = ReadUInt16(pdu, 3);
        var byteCount = pdu[5];
        var subject = Describe(function, ModbusRegisterEntity.HoldingRegister, start, count);
        // At 123 registers the payload is 246 bytes, so the byte count and the whole request stay
        // within the limits of a byte-sized count.
        if (count is < 1 or > MaxWriteRegisters || byteCount != count * 2 || pdu.Length != 6 + byteCount)
        {
            return Task.FromResult(Refuse(function, 3, peer, subject, $"a write carries 1 to {MaxWriteRegisters} registers, two bytes each"));
        }

        // The answer repeats function, start and count, which are the first five bytes of the
        // request.
        return WriteRegistersAsync(function, start, count, pdu.AsMemory(6, byteCount), [.. pdu.AsSpan(0, 5)], peer, cancellationToken);
    }

    // Every register the request names is looked up first, and a write that named one the server does not carry out is refused whole: the answer says which it was, and no value went anywhere. A register being read-only is refused the same way.
    private async Task<byte[]> WriteRegistersAsync(byte function, int start, int count, ReadOnlyMemory<byte> data, byte[] answer, string peer, CancellationToken cancellationToken)
    {
        var subject = Describe(function, ModbusRegisterEntity.HoldingRegister, start, count);
        if (start + count - 1 > 0xffff)
        {
            return Refuse(function, 2, peer, subject, "the registers run past 65535");
        }

        var map = _map();
        var writes = new List<(RegisterPoint place, object value)>();
        for (var address = start; address < start + count;)
        {
            var place = map.FindByRegister(ModbusRegisterEntity.HoldingRegister, address);
            if (place is null)
            {
                return Refuse(function, 2, peer, subject, $"HoldingRegister {address} is not in the register map");
            }

            if (!place.Writable)
            {
                return Refuse(function, 2, peer, subject, $"{place.Place} is read only");
            }

            // A place is written whole or not at all. Example: a place at 10 to 11 refuses a write
            // starting at 11, and refuses a write of 9 to 10, whose end cuts it short.
            if (place.Start != address || place.Last > start + count - 1)
            {
                return Refuse(function, 2, peer, subject, $"a write covers the whole of {place.Place}, registers {place.Start} to {place.Last}");
            }

            // The place's bytes sit at its start minus the request's start, two bytes per
            // register. Example: start 10 and a place at 12 reads from byte 4.
            var bytes = data.Slice((place.Start - start) * 2, place.Count * 2).ToArray();
            writes.Add((place, ModbusValueCodec.Decode(place.Codec, (ushort)place.Count, bytes)));
            // The loop steps by whole places, not by single registers, so each multi-register
            // place is decoded once.
            address = place.Last + 1;
        }

        return await WriteAllAsync(function, writes, answer, peer, subject, cancellationToken).ConfigureAwait(false);
    }

    // A write of one coil, 0xFF00 for on and 0x0000 for off. The answer is the request, sent back.
    private Task<byte[]> WriteSingleCoilAsync(byte[] pdu, string peer, CancellationToken cancellationToken)
    {
        var function = pdu[0];
        if (pdu.Length != 5)
        {
            return Task.FromResult(Refuse(function, 3, peer, Describe(function, ModbusRegisterEntity.Coil),
                "the request is not 5 bytes long"));
        }

        var start = ReadUInt16(pdu, 1);
        var count = ReadUInt16(pdu, 3);
        var subject = Describe(function, ModbusRegisterEntity.Coil, start, 1);
        // Bytes 3 and 4 carry the coil value. Only 0xFF00 and 0x0000 pass, and any other value is
        // refused with code 3 before the map is consulted.
        if (count is not (0 or 0xff00))
        {
            return Task.FromResult(Refuse(function, 3, peer, subject, "a coil is written 0xFF00 (on) or 0x0000 (off)"));
        }

        return WriteCoilsAsync(function, start, [count == 0xff00], [.. pdu], peer, cancellationToken);
    }

    // A write of 1 to 1968 coils, packed eight to a byte. The answer is function, start address and the count of the coils written.
    private Task<byte[]> WriteMultipleCoilsAsync(byte[] pdu, string peer, CancellationToken cancellationToken)
    {
        var function = pdu[0];
        if (pdu.Length < 6)
        {
            return Task.FromResult(Refuse(function, 3, peer, Describe(function, ModbusRegisterEntity.Coil),
                "the request is shorter than its header"));
        }

        var start = ReadUInt16(pdu, 1);
        var count = ReadUInt16(pdu, 3);
        var byteCount = pdu[5];
        var subject = Describe(function, ModbusRegisterEntity.Coil, start, count);
        // The byte count must be the count rounded up to whole bytes. Example: 10 coils need (10 +
        // 7) / 8 = 2 bytes, and 1968 coils need 246.
        if (count is < 1 or > MaxWriteCoils || byteCount != (count + 7) / 8 || pdu.Length != 6 + byteCount)
        {
            return Task.FromResult(Refuse(function, 3, peer, subject,
                $"a write carries 1 to {MaxWriteCoils} coils, packed eight to a byte"));
        }

        var coils = new bool[count];
        for (var i = 0; i < count; i++)
        {
            // Coil start plus i sits in bit i modulo 8 of data byte i divided by 8.
            coils[i] = (pdu[6 + (i / 8)] & (1 << (i % 8))) != 0;
        }

        // The answer repeats function, start and count, which are the first five bytes of the
        // request.
        return WriteCoilsAsync(function, start, coils, [.. pdu.AsSpan(0, 5)], peer, cancellationToken);
    }

    // A run of coils, every one looked up first: a coil that is not mapped or is read only, or an out of range address, and the whole write is refused with one answer.
    private async Task<byte[]> WriteCoilsAsync(byte function, int start, bool[] coils, byte[] answer, string peer, CancellationToken cancellationToken)
    {
        var subject = Describe(function, ModbusRegisterEntity.Coil, start, coils.Length);
        if (start + coils.Length - 1 > 0xffff)
        {
            return Refuse(function, 2, peer, subject, "the coils run past 65535");
        }

        var map = _map();
        var writes = new List<(RegisterPoint place, object value)>(coils.Length);
        for (var i = 0; i < coils.Length; i++)
        {
            var address = start + i;
            var place = map.FindByRegister(ModbusRegisterEntity.Coil, address);
            if (place is null)
            {
                return Refuse(function, 2, peer, subject, $"Coil {address} is not in the register map");
            }

            if (!place.Writable)
            {
                return Refuse(function, 2, peer, subject, $"{place.Place} is read only");
            }

            writes.Add((place, coils[i]));
        }

        return await WriteAllAsync(function, writes, answer, peer, subject, cancellationToken).ConfigureAwait(false);
    }

    // Those writes, all handed to their sources at once, then awaited in order. The first outcome that maps to an exception becomes the answer; when none does, the prepared answer goes back.
    private async Task<byte[]> WriteAllAsync(byte function, IReadOnlyList<(RegisterPoint place, object value)> writes, byte[] answer, string peer, string subject, CancellationToken cancellationToken)
    {
        var description = DescribeClient(peer);
        // Every write is handed over before any is awaited, so the writes run together. When an
        // early outcome refuses, the later writes have already gone out and their outcomes are not
        // awaited.
        var outcomes = new Task<LogicWriteOutcome>[writes.Count];
        for (var i = 0; i < writes.Count; i++)
        {
            outcomes[i] = _sources.WriteAsync(writes[i].place, writes[i].value, description, cancellationToken);
        }

        for (var i = 0; i < outcomes.Length; i++)
        {
            // WaitAsync lets cancellation end the wait even when a source ignores the token.
            var outcome = await outcomes[i].WaitAsync(cancellationToken).ConfigureAwait(false);
            if (MapLogicStatus(outcome) is { } exception)
            {
                // The answer comes from the first failing write in request order, not from
                // whichever fails first in time.
                return Refuse(function, exception, peer, subject, $"{writes[i].place.Place}: {outcome.Status}");
            }
        }

        _journal.LogRecovery(peer, subject);
        return answer;
    }

    // The exception a write's outcome comes to: none for a written value, an illegal address or value where the map or the value was wrong, busy where a later write took its place, and a device failure for everything else.
    internal static byte? MapLogicStatus(LogicWriteOutcome outcome) => outcome.Status switch
    {
        LogicWriteStatus.Written => null,
        LogicWriteStatus.UnknownTag => 2,
        LogicWriteStatus.InvalidValue => 3,
        LogicWriteStatus.Superseded => 6,
        _ => 4,
    };

    // The exception response to a request, with the reason kept in the journal.
    private byte[] Refuse(byte function, byte code, string peer, string subject, string reason)
    {
        _journal.RecordRefusal(peer, subject, $"exception {code.ToString("D2", CultureInfo.InvariantCulture)}, {reason}");
        return ExceptionResponse(function, code);
    }

    /// <summary>
    /// The high bit marks an exception. Example: function 3 is answered as 0x83.
    /// </summary>
    private static byte[] ExceptionResponse(byte function, byte code) => [(byte)(function | ExceptionFlag), code];

    private static int ReadUInt16(byte[] bytes, int offset) => BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(offset, 2));

    private static string Describe(byte function, ModbusRegisterEntity entity) => $"function {function.ToString(CultureInfo.InvariantCulture)} on {entity}";

    private static string Describe(byte function, ModbusRegisterEntity entity, int start, int count) => count == 1
        ? $"function {function.ToString(CultureInfo.InvariantCulture)} on {entity} {start.ToString(CultureInfo.InvariantCulture)}"
        : $"function {function.ToString(CultureInfo.InvariantCulture)} on {entity} {start.ToString(CultureInfo.InvariantCulture)} to {(start + count - 1).ToString(CultureInfo.InvariantCulture)}";
}
