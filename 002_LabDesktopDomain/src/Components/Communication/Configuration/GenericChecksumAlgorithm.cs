/*
 * Computes, encodes and checks checksums for framed device messages. Compute yields the integer
 * value for a kind. Write turns it into wire bytes, either raw binary or uppercase ASCII hex, and
 * TryRead reverses that encoding. Matches joins TryRead and Compute to validate a received frame.
 * Width gives the byte count both sides use, so a caller can slice out the written field first.
 * Kind None means no checksum: width 0, empty output, and Matches always true.
 */
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>The pure checksum math for generic device communication.</summary>
public static class GenericChecksumAlgorithm
{
    public static bool IsSixteenBit(GenericChecksumKind kind) => kind is GenericChecksumKind.Crc16Modbus or GenericChecksumKind.Crc16Ccitt;

    /// <summary>
    /// Example: a CRC kind in HexText is 2 × 2 = 4 characters, while Sum in binary is 1 byte.
    /// </summary>
    public static int Width(GenericChecksumKind kind, GenericChecksumFormat format) =>
        kind == GenericChecksumKind.None ? 0 : (IsSixteenBit(kind) ? 2 : 1) * (format == GenericChecksumFormat.HexText ? 2 : 1);

    /// <summary>Computes the checksum over the covered bytes.</summary>
    public static int Compute(GenericChecksumKind kind, ReadOnlySpan<byte> covered) => kind switch
    {
        GenericChecksumKind.Sum => Sum(covered) & 0xFF,
        GenericChecksumKind.SumTwosComplement => -Sum(covered) & 0xFF,
        GenericChecksumKind.SumTwosComplement7Bit => -Sum(covered) & 0x7F,
        GenericChecksumKind.Xor => covered.ToArray().Aggregate(0, (current, current1) => current ^ current1),
        GenericChecksumKind.Crc16Modbus => Crc16Modbus(covered),
        GenericChecksumKind.Crc16Ccitt => Crc16Ccitt(covered),
        _ => 0
    };

    /// <summary>Reads the checksum value carried by the bytes written on the wire.</summary>
    public static bool TryRead(GenericChecksumKind kind, GenericChecksumFormat format, ReadOnlySpan<byte> written, out int value)
    {
        value = 0;
        // The field must be exactly Width long, so a truncated or padded field is rejected. None
        // also returns false here, which is why Matches tests None before calling this.
        if (written.Length != Width(kind, format) || kind == GenericChecksumKind.None) return false;

        if (format == GenericChecksumFormat.HexText)
        {
            Span<char> characters = stackalloc char[written.Length];
            // Each byte becomes one character, so the field must hold ASCII hex digits.
            for (var index = 0; index < written.Length; index++) characters[index] = (char)written[index];
            // AllowHexSpecifier accepts either letter case and no "0x" prefix; for example, the
            // bytes "1F" give 31.
            if (!int.TryParse(characters, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out value))
                return false;
        }
        else if (IsSixteenBit(kind))
        {
            // CRC-16/MODBUS is stored least-significant byte first; CRC-16/CCITT most-significant first.
            value = kind == GenericChecksumKind.Crc16Modbus ? written[0] | (written[1] << 8) : (written[0] << 8) | written[1];
        }
        else value = written[0];

        // The 7-bit sum only spans 0 to 0x7F, so the read value is masked the same way; a binary
        // 0x85 reads as 5.
        if (kind == GenericChecksumKind.SumTwosComplement7Bit) value &= 0x7F;
        return true;
    }

    /// <summary>Whether the bytes written on the wire carry the checksum of the covered bytes.</summary>
    public static bool Matches(GenericChecksumKind kind, GenericChecksumFormat format, ReadOnlySpan<byte> covered, ReadOnlySpan<byte> written) =>
        kind == GenericChecksumKind.None || (TryRead(kind, format, written, out var value) && value == Compute(kind, covered));

    /// <summary>Writes the checksum for the covered bytes in the declared format.</summary>
    public static byte[] Write(GenericChecksumKind kind, GenericChecksumFormat format, ReadOnlySpan<byte> covered)
    {
        if (kind == GenericChecksumKind.None) return [];
        var value = Compute(kind, covered);
        if (format == GenericChecksumFormat.HexText)
        {
            // X2 and X4 pad to a fixed width, so the output length always equals Width; for
            // example, Sum 10 writes "0A".
            return value.ToString(IsSixteenBit(kind) ? "X4" : "X2", System.Globalization.CultureInfo.InvariantCulture).Select(character => (byte)character).ToArray();
        }

        // The byte order mirrors TryRead: MODBUS puts the low byte first and CCITT puts the high
        // byte first.
        return IsSixteenBit(kind)
            ? kind == GenericChecksumKind.Crc16Modbus ? [(byte)(value & 0xFF), (byte)(value >> 8)] : [(byte)(value >> 8), (byte)(value & 0xFF)]
            : new[] { (byte)value };
    }

    private static int Sum(ReadOnlySpan<byte> covered)
    {
        var sum = 0;
        // The sum is returned unmasked and Compute masks it; for example, bytes 1 and 2 sum to 3,
        // and -3 & 0xFF gives 0xFD.
        foreach (var data in covered) sum += data;

        return sum;
    }

    /// <summary>CRC-16/MODBUS: reflected polynomial 0xA001, initial value 0xFFFF.</summary>
    private static int Crc16Modbus(ReadOnlySpan<byte> covered)
    {
        var crc = 0xFFFF;
        foreach (var data in covered)
        {
            // In the reflected form, each byte enters the low end and bits shift out to the right.
            crc ^= data;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
        }

        return crc;
    }

    /// <summary>CRC-16/IBM-3740: polynomial 0x1021, initial value 0xFFFF.</summary>
    private static int Crc16Ccitt(ReadOnlySpan<byte> covered)
    {
        var crc = 0xFFFF;
        foreach (var data in covered)
        {
            // Each byte enters the high eight bits, and every shift is masked so the value stays
            // within 16 bits inside the wider int.
            crc ^= data << 8;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
        }

        return crc;
    }
}
