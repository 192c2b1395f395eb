/*
 * Converts between raw bytes and the typed forms a user edits or stores: escaped text,
 * whitespace-separated hex, percent-escaped URI text, and plain one-character-per-byte text. Each
 * Format method writes only markup the matching parser accepts, which is what lets TryConvert
 * parse in one notation and format in the other. Every parser fails with an empty array on
 * malformed input. TryParseText, TryParseHex and TryFromUriText also return false once the result
 * exceeds MaxLength, but they still hand out the full array in that case.
 */
using System.Globalization;
using System.Text;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>Byte text for bytes not known to have an encoding. Parsing is strict and never guesses: an
/// incomplete escape or pair or an unrecognized escape fails, so an intended `\n` line end cannot
/// accidentally send a trailing `n`.</summary>
public static class GenericBytes
{
    /// <summary>
    /// Byte limit checked by TryParseText, TryParseHex and TryFromUriText. TryEncode does not apply
    /// it.
    /// </summary>
    public const int MaxLength = 1024;

    private const string UriReserved = "%&=#?{}+ ";

    public static bool TryParse(string typed, GenericNotation notation, out byte[] bytes)
    {
        // A null entry is parsed as empty text, which succeeds with zero bytes in either notation.
        return notation == GenericNotation.Hex
            ? TryParseHex(typed ?? string.Empty, out bytes)
            : TryParseText(typed ?? string.Empty, out bytes);
    }

    public static string Format(ReadOnlySpan<byte> bytes, GenericNotation notation)
    {
        return notation == GenericNotation.Hex ? FormatHex(bytes) : FormatText(bytes);
    }

    /// <summary>Understands every markup its own formatting writes. An unreadable entry changes nothing, so
    /// a value being typed or one from another layout is never destroyed.</summary>
    public static bool TryConvert(string typed, GenericNotation from, GenericNotation to, out string converted)
    {
        // An empty entry, or a conversion to the same notation, comes back unchanged without being
        // validated.
        if (string.IsNullOrEmpty(typed) || from == to)
        {
            converted = typed ?? string.Empty;
            return true;
        }

        if (!TryParse(typed, from, out var bytes))
        {
            converted = typed;
            return false;
        }

        // For example, "A\r\n" converted from Text to Hex becomes "41 0D 0A".
        converted = Format(bytes, to);
        return true;
    }

    public static string ToUriText(ReadOnlySpan<byte> bytes)
    {
        var text = new StringBuilder(bytes.Length);
        foreach (var value in bytes)
        {
            AppendUriByte(text, value);
        }

        return text.ToString();
    }

    public static bool TryFromUriText(string text, out byte[] bytes)
    {
        var source = text ?? string.Empty;
        var raw = new List<byte>(source.Length);
        for (var i = 0; i < source.Length; i++)
        {
            var c = source[i];
            if (c == '%')
            {
                // The check needs two characters after '%', so a "%4" at the end fails, and so
                // does "%G1".
                if (i + 2 >= source.Length || !TryHexByte(source.AsSpan(i + 1, 2), out var escaped))
                {
                    bytes = Array.Empty<byte>();
                    return false;
                }

                raw.Add(escaped);
                // Steps past both hex digits; the loop's own increment then moves to the next
                // character.
                i += 2;
            }
            else
            {
                // Any other character up to U+00FF is taken as its own byte, including reserved
                // characters left unescaped. This reader therefore accepts more than ToUriText
                // writes.
                if (c > 0xFF)
                {
                    bytes = Array.Empty<byte>();
                    return false;
                }

                raw.Add((byte)c);
            }
        }

        bytes = raw.ToArray();
        return bytes.Length <= MaxLength;
    }

    public static string Describe(ReadOnlySpan<byte> bytes, int maxCharacters = 80)
    {
        var text = FormatText(bytes);
        // The limit counts escaped characters, so the result is at most maxCharacters plus the
        // ellipsis.
        return text.Length <= maxCharacters ? text : text[..maxCharacters] + "…";
    }

    /// <summary>Unmarked text taken from a bytes file as one byte per character. U+00FF becomes 0xFF here;
    /// the UTF-8 being displayed encodes it as two bytes, so the unmarked form must be offered separately.</summary>
    public static bool TryEncode(string text, out byte[] bytes)
    {
        // Each character from U+0000 to U+00FF becomes the byte of the same value. Decode is the
        // inverse, because Latin-1 maps each byte to the character with the same code.
        bytes = new byte[text.Length];
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] > 0xFF)
            {
                bytes = Array.Empty<byte>();
                return false;
            }

            bytes[i] = (byte)text[i];
        }

        return true;
    }

    public static string Decode(ReadOnlySpan<byte> bytes) => Encoding.Latin1.GetString(bytes);

    /// <summary>Text with the escapes `\r`, `\n`, `\t`, `\\` and `\xHH`; any other character stands for its
    /// own byte and must fit in one.</summary>
    private static bool TryParseText(string typed, out byte[] bytes)
    {
        var raw = new List<byte>(typed.Length);
        for (var i = 0; i < typed.Length; i++)
        {
            var c = typed[i];
            if (c != '\\')
            {
                if (c > 0xFF)
                {
                    bytes = Array.Empty<byte>();
                    return false;
                }

                raw.Add((byte)c);
                continue;
            }

            // A lone backslash at the very end fails rather than being kept as a byte.
            if (i + 1 >= typed.Length)
            {
                bytes = Array.Empty<byte>();
                return false;
            }

            // The pre-increment consumes the escape letter. Letters are case-sensitive apart from
            // x and X, so "\N" fails.
            switch (typed[++i])
            {
                case 'r':
                    raw.Add(0x0D);
                    break;
                case 'n':
                    raw.Add(0x0A);
                    break;
                case 't':
                    raw.Add(0x09);
                    break;
                case '\\':
                    raw.Add(0x5C);
                    break;
                case 'x':
                case 'X':
                    // Exactly two hex digits must follow: "\x41" gives 0x41, while "\x4" at the
                    // end fails.
                    if (i + 2 >= typed.Length || !TryHexByte(typed.AsSpan(i + 1, 2), out var escaped))
                    {
                        bytes = Array.Empty<byte>();
                        return false;
                    }

                    raw.Add(escaped);
                    i += 2;
                    break;
                default:
                    bytes = Array.Empty<byte>();
                    return false;
            }
        }

        bytes = raw.ToArray();
        return bytes.Length <= MaxLength;
    }

    /// <summary>Printable ASCII is shown as itself except the escape character itself;
    /// everything else as an escape or `\xHH`.</summary>
    private static string FormatText(ReadOnlySpan<byte> bytes)
    {
        var text = new StringBuilder(bytes.Length);
        foreach (var value in bytes)
        {
            switch (value)
            {
                case 0x0D:
                    text.Append("\\r");
                    break;
                case 0x0A:
                    text.Append("\\n");
                    break;
                case 0x09:
                    text.Append("\\t");
                    break;
                case 0x5C:
                    text.Append("\\\\");
                    break;
                default:
                    // Bytes 0x20 to 0x7E other than the backslash are written as themselves.
                    // Because of that, TryParseText reads any output of this method back to the
                    // same bytes.
                    if (value >= 0x20 && value <= 0x7E)
                    {
                        text.Append((char)value);
                    }
                    else
                    {
                        // For example, 0x00 becomes "\x00" and 0xFF becomes "\xFF", always with
                        // uppercase digits.
                        text.Append("\\x").Append(value.ToString("X2", CultureInfo.InvariantCulture));
                    }

                    break;
            }
        }

        return text.ToString();
    }

    /// <summary>Whitespace-separated groups of hex pairs, each group optionally prefixed with `0x`.</summary>
    private static bool TryParseHex(string typed, out byte[] bytes)
    {
        var raw = new List<byte>(typed.Length / 2);
        // Splitting on spaces, tabs and line breaks lets pairs span several lines. Input that is
        // empty or only whitespace yields zero bytes and succeeds.
        foreach (var token in typed.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Only one "0x" prefix is removed per token, so "0x0A0B" gives 0A 0B, and a bare "0x"
            // fails because no digits remain.
            var digits = token.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? token[2..] : token;
            // An odd digit count such as "ABC" fails rather than guessing where a nibble belongs.
            if (digits.Length == 0 || digits.Length % 2 != 0)
            {
                bytes = Array.Empty<byte>();
                return false;
            }

            for (var i = 0; i < digits.Length; i += 2)
            {
                if (!TryHexByte(digits.AsSpan(i, 2), out var value))
                {
                    bytes = Array.Empty<byte>();
                    return false;
                }

                raw.Add(value);
            }
        }

        bytes = raw.ToArray();
        return bytes.Length <= MaxLength;
    }

    private static string FormatHex(ReadOnlySpan<byte> bytes)
    {
        // Writes uppercase pairs separated by single spaces, for example {0x0D, 0x0A} becomes "0D
        // 0A", which TryParseHex reads back.
        var text = new StringBuilder(bytes.Length * 3);
        foreach (var value in bytes)
        {
            if (text.Length > 0)
            {
                text.Append(' ');
            }

            text.Append(value.ToString("X2", CultureInfo.InvariantCulture));
        }

        return text.ToString();
    }

    internal static void AppendUriByte(StringBuilder text, byte value)
    {
        // Printable ASCII that is not reserved is kept as itself. Space, control bytes, 0x7F and
        // above, and the reserved characters become %HH, for example a space becomes "%20".
        if (value >= 0x21 && value <= 0x7E && UriReserved.IndexOf((char)value) < 0)
        {
            text.Append((char)value);
            return;
        }

        text.Append('%').Append(value.ToString("X2", CultureInfo.InvariantCulture));
    }

    internal static bool TryHexByte(ReadOnlySpan<char> digits, out byte value)
    {
        value = 0;
        // Requires exactly two hex digits in either case: "0A" gives 10 and "fF" gives 255. Any
        // other length or character gives false with value 0.
        return digits.Length == 2 &&
               Uri.IsHexDigit(digits[0]) &&
               Uri.IsHexDigit(digits[1]) &&
               byte.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
    }
}
