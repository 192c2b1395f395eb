using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The values a FINS memory area holds, by the tag's type: a BOOL is one bit; INT and UINT one
/// word; DINT, UDINT and REAL two words and LINT, ULINT and LREAL four, the lowest word first, as
/// a CJ-series keeps them; a STRING two characters a word, the first in the high byte. Each word
/// travels high byte first.
/// </summary>
internal static class FinsValueCodec
{
    private static readonly string[] FinsTypes = ["BOOL", "INT", "UINT", "DINT", "UDINT", "LINT", "ULINT", "REAL", "LREAL", "STRING"];

    internal static bool IsFinsType(string? type) => FinsTypes.Contains(type, StringComparer.Ordinal);

    internal static string NotAFinsType(string? type) => string.Format(CultureInfo.InvariantCulture,
        "a tag of type {0} is not one a FINS memory area holds, which are {1}.", type, string.Join(", ", FinsTypes));

    /// <summary>The items a read or write covers: bits for a BOOL, words otherwise.</summary>
    internal static int Items(string type, int characters) => type switch
    {
        "BOOL" or "INT" or "UINT" => 1,
        "DINT" or "UDINT" or "REAL" => 2,
        "LINT" or "ULINT" or "LREAL" => 4,
        "STRING" => (Math.Max(1, characters) + 1) / 2,
        _ => 1,
    };

    /// <summary>The bytes an answer carries for the items: one a bit, two a word.</summary>
    internal static int Bytes(string type, int characters) => type == "BOOL" ? 1 : Items(type, characters) * 2;

    internal static object? Decode(string type, byte[] data, int characters) => type switch
    {
        "BOOL" => data[0] != 0,
        "INT" => BinaryPrimitives.ReadInt16BigEndian(data),
        "UINT" => BinaryPrimitives.ReadUInt16BigEndian(data),
        "DINT" => (int)Words(data, 2),
        "UDINT" => (uint)Words(data, 2),
        "LINT" => (long)Words(data, 4),
        "ULINT" => Words(data, 4),
        "REAL" => BitConverter.Int32BitsToSingle((int)Words(data, 2)),
        "LREAL" => BitConverter.Int64BitsToDouble((long)Words(data, 4)),
        "STRING" => Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, Math.Max(1, characters))).TrimEnd('\0'),
        _ => null,
    };

    /// <summary>The bytes a write sends, or why the value does not fit the type.</summary>
    internal static bool TryEncode(string type, object value, int characters, out byte[] encoded, out string reason)
    {
        IFormatProvider culture = CultureInfo.InvariantCulture;
        encoded = [];
        reason = string.Empty;
        try
        {
            switch (type)
            {
                case "BOOL": encoded = [Convert.ToBoolean(value, culture) ? (byte)1 : (byte)0]; break;
                case "INT": encoded = new byte[2]; BinaryPrimitives.WriteInt16BigEndian(encoded, Convert.ToInt16(value, culture)); break;
                case "UINT": encoded = new byte[2]; BinaryPrimitives.WriteUInt16BigEndian(encoded, Convert.ToUInt16(value, culture)); break;
                case "DINT": encoded = ToWords((uint)Convert.ToInt32(value, culture), 2); break;
                case "UDINT": encoded = ToWords(Convert.ToUInt32(value, culture), 2); break;
                case "LINT": encoded = ToWords((ulong)Convert.ToInt64(value, culture), 4); break;
                case "ULINT": encoded = ToWords(Convert.ToUInt64(value, culture), 4); break;
                case "REAL": encoded = ToWords((uint)BitConverter.SingleToInt32Bits(Convert.ToSingle(value, culture)), 2); break;
                case "LREAL": encoded = ToWords((ulong)BitConverter.DoubleToInt64Bits(Convert.ToDouble(value, culture)), 4); break;
                case "STRING":
                    byte[] text = Encoding.ASCII.GetBytes(Convert.ToString(value, culture) ?? string.Empty);
                    int room = Items(type, characters) * 2;
                    if (text.Length > Math.Max(1, characters))
                    {
                        reason = string.Format(culture, "the text is {0} characters and the tag holds {1}.", text.Length, Math.Max(1, characters));
                        return false;
                    }
                    encoded = new byte[room];
                    text.CopyTo(encoded, 0);
                    break;
                default:
                    reason = NotAFinsType(type);
                    return false;
            }
            return true;
        }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
        {
            reason = string.Format(culture, "{0} is not a value a {1} holds.", value, type);
            return false;
        }
    }

    // Words lowest first, each high byte first.
    private static ulong Words(byte[] data, int words)
    {
        ulong value = 0;
        for (int i = words - 1; i >= 0; i--)
        {
            value = (value << 16) | BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i * 2));
        }
        return value;
    }

    private static byte[] ToWords(ulong value, int words)
    {
        var bytes = new byte[words * 2];
        for (int i = 0; i < words; i++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(i * 2), (ushort)(value >> (16 * i)));
        }
        return bytes;
    }
}
