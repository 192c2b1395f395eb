/*
 * Converts Modbus point values between CLR values and the raw bytes of registers and coils. Decode
 * and Encode first check the tag's declared type and quantity through RequireValidTag, ValidateTag
 * and DescribeQuantity, then read or write 16-bit registers in the tag's byte order, joining two
 * registers for Integer and Float in the tag's word order. Bit-addressed points go through
 * DecodeBit and RequireBoolean instead. RegistersToWireBytes, WireBytesToRegisters and
 * CoilsToWireBytes move whole register or coil arrays to and from bytes. Refusals are thrown as
 * ArgumentException carrying a WriteRefusal reason, so callers can report why a value was not
 * accepted.
 */
using System.Buffers.Binary;
using System.Text;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Models;

namespace Lab.Desktop.Application.EdgeRuntime.Common;

public static class ModbusValueCodec
{
    /// <summary>
    /// Writes use the strict encoder, so text that UTF-8 cannot carry, such as a lone surrogate,
    /// throws instead of going out altered.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    /// <summary>
    /// Reads use the lenient encoder, which substitutes replacement characters for malformed bytes,
    /// so a device's bad text still decodes.
    /// </summary>
    private static readonly UTF8Encoding ReadableUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: false);

    /// <summary>
    /// Boolean is true when any byte is non-zero, so 00 01 and 01 00 both read true whatever the
    /// byte order; Short reinterprets the bits, so 0xFFFF reads as -1.
    /// </summary>
    public static object? Decode(AssetTag tag, ushort quantity, byte[] wireBytes)
    {
        ArgumentNullException.ThrowIfNull(tag);
        ArgumentNullException.ThrowIfNull(wireBytes);
        RequireValidTag(tag, quantity, bitAddressed: false);
        // The byte count must match the validated quantity exactly: a Float with quantity 2 needs
        // 4 bytes, and 3 or 5 bytes throw.
        RequireWireLength(tag, quantity, wireBytes.Length);
        return tag.Type switch
        {
            "Boolean" => wireBytes.Any(value => value != 0),
            "Short" => unchecked((short)ReadRegister(tag, wireBytes, 0)),
            "UnsignedShort" => ReadRegister(tag, wireBytes, 0),
            "Integer" => unchecked((int)ReadRegisterPair(tag, wireBytes)),
            "Float" => BitConverter.UInt32BitsToSingle(ReadRegisterPair(tag, wireBytes)),
            "String" => DecodeString(wireBytes),
            _ => throw UnsupportedType(tag),
        };
    }

    /// <summary>
    /// Each arm matches only the exact CLR type, so an int given for a Short tag is not narrowed;
    /// it falls through to the WrongClrType arm.
    /// </summary>
    public static byte[] Encode(AssetTag tag, ushort quantity, object value)
    {
        ArgumentNullException.ThrowIfNull(tag);
        ArgumentNullException.ThrowIfNull(value);
        RequireValidTag(tag, quantity, bitAddressed: false);
        return tag.Type switch
        {
            "Boolean" when value is bool boolean => WriteRegister(tag, boolean ? (ushort)1 : (ushort)0),
            "Short" when value is short int16 => WriteRegister(tag, unchecked((ushort)int16)),
            "UnsignedShort" when value is ushort uint16 => WriteRegister(tag, uint16),
            "Integer" when value is int int32 => WriteRegisterPair(tag, unchecked((uint)int32)),
            "Float" when value is float single => WriteRegisterPair(tag, BitConverter.SingleToUInt32Bits(single)),
            "String" when value is string text => EncodeString(tag, quantity, text),
            _ when tag.Type is "Boolean" or "Short" or "UnsignedShort" or "Integer" or "Float" or "String"
                => throw WrongClrType(tag, value),
            _ => throw UnsupportedType(tag),
        };
    }

    public static bool DecodeBit(AssetTag tag, ushort quantity, byte[] packedBytes)
    {
        ArgumentNullException.ThrowIfNull(tag);
        ArgumentNullException.ThrowIfNull(packedBytes);
        RequireValidTag(tag, quantity, bitAddressed: true);
        // A bit-addressed point must declare Boolean, and validation already held a Boolean to
        // quantity 1, so this comes to one byte whose lowest bit is the value.
        var requiredBytes = (quantity + 7) / 8;
        if (packedBytes.Length != requiredBytes)
            throw new ArgumentException(
                $"Modbus bit value for tag '{tag.Name}' requires {requiredBytes} wire byte(s), but {packedBytes.Length} were read.",
                nameof(packedBytes));

        return (packedBytes[0] & 0x01) != 0;
    }

    /// <summary>
    /// Accepts only a bool for a bit-addressed point; nothing else is converted, and the tag is
    /// validated before the value is looked at.
    /// </summary>
    public static bool RequireBoolean(AssetTag tag, ushort quantity, object value)
    {
        ArgumentNullException.ThrowIfNull(tag);
        ArgumentNullException.ThrowIfNull(value);
        RequireValidTag(tag, quantity, bitAddressed: true);
        return value is bool boolean
            ? boolean
            : throw WrongClrType(tag, value);
    }

    /// <summary>Why a point cannot be carried as declared, or null when it
    /// can: a bit-addressed point must declare a Boolean, and the quantity
    /// must fit the declared type.</summary>
    public static string? ValidateTag(AssetTag tag, ushort quantity, bool bitAddressed)
    {
        ArgumentNullException.ThrowIfNull(tag);

        // The bit-addressed check comes first; an unknown type reaches DescribeQuantity, which
        // throws rather than returning a reason.
        return bitAddressed && tag.Type != "Boolean"
            ? $"a bit-addressed point carries a Boolean, and this one declares '{tag.Type ?? "(null)"}'."
            : DescribeQuantity(tag, quantity);
    }

    /// <summary>
    /// Both array helpers always use big-endian, the Modbus wire order, regardless of the tag's own
    /// byte order; the checked multiplication throws on overflow instead of sizing a wrong array.
    /// </summary>
    public static byte[] RegistersToWireBytes(ushort[] registers)
    {
        ArgumentNullException.ThrowIfNull(registers);
        var result = new byte[checked(registers.Length * 2)];
        for (var index = 0; index < registers.Length; index++)
            BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(index * 2, 2), registers[index]);
        return result;
    }

    public static ushort[] WireBytesToRegisters(byte[] wireBytes)
    {
        ArgumentNullException.ThrowIfNull(wireBytes);
        if (wireBytes.Length % 2 != 0)
            throw new ArgumentException("Modbus register bytes must contain a complete number of 16-bit registers.", nameof(wireBytes));

        var result = new ushort[wireBytes.Length / 2];
        for (var index = 0; index < result.Length; index++)
            result[index] = BinaryPrimitives.ReadUInt16BigEndian(wireBytes.AsSpan(index * 2, 2));
        return result;
    }

    /// <summary>
    /// Coil i goes to byte i/8, bit i%8, lowest bit first: [true, false, true] packs to 0x05, and
    /// 10 coils need 2 bytes.
    /// </summary>
    public static byte[] CoilsToWireBytes(bool[] coils)
    {
        ArgumentNullException.ThrowIfNull(coils);
        var result = new byte[(coils.Length + 7) / 8];
        for (var index = 0; index < coils.Length; index++)
            if (coils[index]) result[index / 8] |= (byte)(1 << (index % 8));
        return result;
    }

    /// <summary>
    /// With registers 0x1234 then 0x5678, most-significant-word-first gives 0x12345678, and the
    /// other order gives 0x56781234.
    /// </summary>
    private static uint ReadRegisterPair(AssetTag tag, byte[] wireBytes)
    {
        var first = ReadRegister(tag, wireBytes, 0);
        var second = ReadRegister(tag, wireBytes, 1);
        return tag.IsMostSignificantWordFirst
            ? ((uint)first << 16) | second
            : ((uint)second << 16) | first;
    }

    /// <summary>
    /// Mirrors ReadRegisterPair, so encoding a value and decoding it back with the same tag gives
    /// the same bits.
    /// </summary>
    private static byte[] WriteRegisterPair(AssetTag tag, uint value)
    {
        var high = (ushort)(value >> 16);
        var low = unchecked((ushort)value);
        var wireBytes = new byte[4];
        WriteRegister(tag, wireBytes, 0, tag.IsMostSignificantWordFirst ? high : low);
        WriteRegister(tag, wireBytes, 1, tag.IsMostSignificantWordFirst ? low : high);
        return wireBytes;
    }

    private static byte[] WriteRegister(AssetTag tag, ushort value)
    {
        var wireBytes = new byte[2];
        WriteRegister(tag, wireBytes, 0, value);
        return wireBytes;
    }

    /// <summary>
    /// The tag's IsBigEndian sets the byte order inside each register: bytes 12 34 read as 0x1234
    /// big-endian and 0x3412 little-endian.
    /// </summary>
    private static ushort ReadRegister(AssetTag tag, byte[] wireBytes, int index)
    {
        var wire = wireBytes.AsSpan(index * 2, 2);
        return tag.IsBigEndian
            ? BinaryPrimitives.ReadUInt16BigEndian(wire)
            : BinaryPrimitives.ReadUInt16LittleEndian(wire);
    }

    private static void WriteRegister(AssetTag tag, byte[] wireBytes, int index, ushort value)
    {
        var wire = wireBytes.AsSpan(index * 2, 2);
        if (tag.IsBigEndian) BinaryPrimitives.WriteUInt16BigEndian(wire, value);
        else BinaryPrimitives.WriteUInt16LittleEndian(wire, value);
    }

    /// <summary>
    /// Text ends at the first zero byte, which drops the zero padding EncodeString leaves after
    /// shorter text.
    /// </summary>
    private static string DecodeString(byte[] wireBytes)
    {
        var nul = Array.IndexOf(wireBytes, (byte)0);
        var count = nul < 0 ? wireBytes.Length : nul;
        return ReadableUtf8.GetString(wireBytes, 0, count);
    }

    /// <summary>
    /// Capacity is two bytes per register, so quantity 3 holds 6 bytes; "é" counts as 2, and any
    /// unused tail stays zero.
    /// </summary>
    private static byte[] EncodeString(AssetTag tag, ushort quantity, string value)
    {
        var capacity = quantity * 2;
        var required = StrictUtf8.GetByteCount(value);
        if (required > capacity)
            throw ThrownWriteRefusal.Carrying<ArgumentException>(
                new ArgumentException(
                    $"UTF-8 value for Modbus tag '{tag.Name}' requires {required} byte(s), but quantity {quantity} provides {capacity}.",
                    nameof(value)),
                WriteRefusal.For(WriteRefusalReason.TextTooManyBytes, capacity));

        var wireBytes = new byte[capacity];
        StrictUtf8.GetBytes(value.AsSpan(), wireBytes);
        return wireBytes;
    }

    private static string? DescribeQuantity(AssetTag tag, ushort quantity)
    {
        // Boolean, Short and UnsignedShort take exactly one register, Integer and Float exactly
        // two, and String any quantity of one or more, so a String with quantity 0 is refused.
        var extent = tag.Type switch
        {
            "Boolean" or "Short" or "UnsignedShort" => quantity == 1,
            "Integer" or "Float" => quantity == 2,
            "String" => quantity >= 1,
            _ => throw UnsupportedType(tag),
        };
        if (extent) return null;

        var required = tag.Type switch
        {
            "String" => "1 register or more",
            "Boolean" or "Short" or "UnsignedShort" => "exactly 1 register",
            _ => "exactly 2 registers",
        };
        return $"the type {tag.Type} takes {required}, and this point asks for {quantity}.";
    }

    /// <summary>
    /// Bad type and quantity combinations are raised as ValueNotAccepted, the same reason used for
    /// unsupported types and wrong CLR types.
    /// </summary>
    private static void RequireValidTag(AssetTag tag, ushort quantity, bool bitAddressed)
    {
        if (ValidateTag(tag, quantity, bitAddressed) is { } refusal)
            throw ThrownWriteRefusal.Carrying<ArgumentException>(
                new ArgumentException($"Modbus tag '{tag.Name}' cannot be carried as declared: {refusal}", nameof(tag)),
                WriteRefusal.For(WriteRefusalReason.ValueNotAccepted));
    }

    private static void RequireWireLength(AssetTag tag, ushort quantity, int actualLength)
    {
        var expectedLength = quantity * 2;
        if (actualLength != expectedLength)
            throw new ArgumentException(
                $"Modbus type '{tag.Type}' for tag '{tag.Name}' requires exactly {expectedLength} wire byte(s), but {actualLength} were read.",
                nameof(actualLength));
    }

    private static Exception UnsupportedType(AssetTag tag)
        => ThrownWriteRefusal.Carrying<ArgumentException>(
            new ArgumentException(
                $"Modbus type '{tag.Type ?? "(null)"}' for tag '{tag.Name}' is not supported. Expected one of: Boolean, Short, UnsignedShort, Integer, Float, String."),
            WriteRefusal.For(WriteRefusalReason.ValueNotAccepted));

    private static Exception WrongClrType(AssetTag tag, object value)
        => ThrownWriteRefusal.Carrying<ArgumentException>(
            new ArgumentException(
                $"Modbus type '{tag.Type}' for tag '{tag.Name}' requires a CLR {ExpectedClrType(tag.Type)}, but received {value.GetType().Name}.",
                nameof(value)),
            WriteRefusal.For(WriteRefusalReason.ValueNotAccepted));

    private static string ExpectedClrType(string? type) => type switch
    {
        "Boolean" => "Boolean",
        "Short" => "Int16",
        "UnsignedShort" => "UInt16",
        "Integer" => "Int32",
        "Float" => "Single",
        "String" => "String",
        _ => "supported value",
    };
}
