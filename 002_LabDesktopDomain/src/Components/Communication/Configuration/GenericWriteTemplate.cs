using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// A write template: the tag's bytes around the place one written value goes, written in the
/// tag's notation as <c>{value}</c> or <c>{value:F7}</c>.
/// </summary>
public sealed partial class GenericWriteTemplate
{
    /// <summary>
    /// The number of placeholders in the template; a tag whose template does not hold exactly
    /// one can be refused at save.
    /// </summary>
    public int PlaceholderCount => _segments.Count(segment => segment.IsValue);

    private readonly IReadOnlyList<Segment> _segments;

    private GenericWriteTemplate(IReadOnlyList<Segment> segments)
    {
        _segments = segments;
    }

    /// <summary>One piece of a template: literal bytes, or the value going there.</summary>
    private sealed record Segment(bool IsValue, byte[] Literal, string? Format)
    {
        public static Segment Bytes(byte[] literal) => new(false, literal, null);

        /// <summary>
        /// An empty format is stored as null, so "{value:}" renders and saves exactly like
        /// "{value}".
        /// </summary>
        public static Segment Value(string? format) => new(true, Array.Empty<byte>(), string.IsNullOrEmpty(format) ? null : format);
    }

    /// <summary>
    /// The characters escaped in a placeholder's format when it is written to the tag's address.
    /// </summary>
    private const string AddressReserved = "%&=#?{}+";

    /// <summary>
    /// Reads a typed template: literal bytes in the tag's notation around placeholders, each the
    /// literal <c>value</c>, optionally followed by a colon and a number format:
    /// <c>{value}</c> and <c>{value:F7}</c>.
    /// </summary>
    /// <returns>The fault the typed text earns, or <see cref="GenericTagFault.None"/>.</returns>
    public static GenericTagFault TryParse(string typed, GenericNotation notation, out GenericWriteTemplate? template)
    {
        template = null;
        var text = typed ?? string.Empty;
        var segments = new List<Segment>();
        var literalStart = 0;
        // Each match closes the literal that runs up to it, so bytes between two placeholders
        // become a segment of their own and their order is kept.
        foreach (Match placeholder in Placeholder().Matches(text))
        {
            if (!TryLiteral(text[literalStart..placeholder.Index], notation, segments))
            {
                return GenericTagFault.WriteTemplateUnreadable;
            }
            var format = placeholder.Groups[1].Success ? placeholder.Groups[1].Value : null;
            // The format is tried on sample numbers at parse time, so a format that would throw is
            // refused at save instead of failing when a value is sent.
            if (format != null && !FormatsANumber(format))
            {
                return GenericTagFault.WriteFormatInvalid;
            }
            segments.Add(Segment.Value(format));
            literalStart = placeholder.Index + placeholder.Length;
        }
        // The text after the last placeholder, or the whole text when there is none, is added
        // last, so a template with no placeholder is one literal segment.
        if (!TryLiteral(text[literalStart..], notation, segments))
        {
            return GenericTagFault.WriteTemplateUnreadable;
        }
        template = new GenericWriteTemplate(segments);
        return GenericTagFault.None;
    }

    /// <summary>
    /// The template the tag's address holds, the address's own escaping turned back into bytes;
    /// <see cref="TryParse"/> reads the typed form.
    /// </summary>
    /// <exception cref="FormatException">The address does not hold a write template.</exception>
    public static GenericWriteTemplate FromAddressText(string text)
    {
        var segments = new List<Segment>();
        var literal = new StringBuilder();
        void AddLiteral()
        {
            if (literal.Length == 0)
            {
                return;
            }
            if (!GenericBytes.TryFromUriText(literal.ToString(), out var bytes))
            {
                throw new FormatException($"'{literal}' is not bytes.");
            }
            segments.Add(Segment.Bytes(bytes));
            literal.Clear();
        }
        for (var index = 0; index < text.Length; index++)
        {
            if (text[index] != '{')
            {
                literal.Append(text[index]);
                continue;
            }
            var close = text.IndexOf('}', index);
            // The search for '}' starts at the '{' itself, and the text after it must begin with
            // "value"; any other brace makes the address unreadable rather than being taken as a
            // literal.
            if (close < 0 || !text.AsSpan(index + 1).StartsWith("value", StringComparison.Ordinal))
            {
                throw new FormatException($"'{text}' is not a write template.");
            }
            AddLiteral();
            var inner = text[(index + 1)..close];
            // The format after "value:" was escaped by EscapeText when written, so it is unescaped
            // here; a text such as "{valueX}" keeps no format.
            var format = inner.Length > "value".Length && inner["value".Length] == ':'
                ? Uri.UnescapeDataString(inner["value".Length..][1..])
                : null;
            segments.Add(Segment.Value(format));
            // Jumping to the closing brace skips the placeholder's body, so the loop goes on with
            // the literal after it.
            index = close;
        }
        AddLiteral();
        return new GenericWriteTemplate(segments);
    }

    /// <summary>The template in the tag's address: the literal bytes escaped, the placeholders as written.</summary>
    public string ToAddressText()
    {
        var address = new StringBuilder();
        foreach (var segment in _segments)
        {
            if (!segment.IsValue)
            {
                address.Append(GenericBytes.ToUriText(segment.Literal));
                continue;
            }
            address.Append("{value");
            if (segment.Format is { } format)
            {
                // The format is escaped because its characters could collide with the address's
                // own syntax, for example '}' ending the placeholder early or '%' starting an
                // escape.
                address.Append(':').Append(EscapeText(format));
            }
            address.Append('}');
        }
        return address.ToString();
    }

    /// <summary>
    /// The template spelled in the tag's notation, which is what the editor opens with: the
    /// literal bytes in the notation and the placeholders as written.
    /// </summary>
    public string ToTyped(GenericNotation notation)
    {
        var parts = new List<string>();
        foreach (var segment in _segments)
        {
            parts.Add(segment.IsValue
                ? segment.Format is { } format ? "{value:" + format + "}" : "{value}"
                : GenericBytes.Format(segment.Literal, notation));
        }
        // Hex pieces are joined with a space so that a literal's digits and the next placeholder
        // do not run together; other notations join with nothing.
        return string.Join(notation == GenericNotation.Hex ? " " : string.Empty, parts);
    }

    /// <summary>
    /// The device's bytes for the value: the literal pieces as they are, and each placeholder
    /// rendered the way its format says, in the invariant culture, never the machine's culture.
    /// </summary>
    /// <returns>False, with a reason, for a value whose text is not single-byte characters and cannot be sent.</returns>
    public bool TryRender(object value, bool decimalComma, out byte[] bytes, out string refusal)
    {
        ArgumentNullException.ThrowIfNull(value);
        var sent = new List<byte>();
        foreach (var segment in _segments)
        {
            if (!segment.IsValue)
            {
                sent.AddRange(segment.Literal);
                continue;
            }
            // The text is produced for each placeholder, so a template with two placeholders sends
            // the value twice, each in its own format.
            var text = ValueText(value, segment.Format, decimalComma);
            if (!GenericBytes.TryEncode(text, out var piece))
            {
                bytes = Array.Empty<byte>();
                refusal = $"The value '{text}' holds a character that is not a single byte, so it cannot be sent.";
                return false;
            }
            sent.AddRange(piece);
        }
        bytes = sent.ToArray();
        // Null is given only together with true; a caller reads the refusal only when the result
        // is false.
        refusal = null;
        return true;
    }

    /// <summary>
    /// The culture-free text of a value: a <see cref="bool"/> is one and zero, and a number takes
    /// the format the placeholder named, or its plain invariant text, with
    /// <paramref name="decimalComma"/> turning the point into a comma on a floating value only.
    /// </summary>
    public static string ValueText(object value, string? format, bool decimalComma)
    {
        var text = value switch
        {
            bool flag => flag ? "1" : "0",
            string plain => plain,
            IFormattable number when format != null => number.ToString(format, CultureInfo.InvariantCulture),
            IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
        };
        // Only floating values take the comma, so with decimalComma an int renders as "1234" while
        // a double 1.5 renders as "1,5".
        return decimalComma && value is float or double or decimal ? text.Replace('.', ',') : text;
    }

    /// <summary>
    /// Adds the literal piece between placeholders, read in the tag's notation; an empty piece,
    /// or a blank one in hex, adds nothing.
    /// </summary>
    private static bool TryLiteral(string typed, GenericNotation notation, List<Segment> segments)
    {
        // In hex a blank piece, such as the spaces around a placeholder, adds nothing; in other
        // notations those spaces are literal bytes.
        if (typed.Length == 0 || (notation == GenericNotation.Hex && string.IsNullOrWhiteSpace(typed)))
        {
            return true;
        }
        if (!GenericBytes.TryParse(typed, notation, out var bytes))
        {
            return false;
        }
        segments.Add(Segment.Bytes(bytes));
        return true;
    }

    private static bool FormatsANumber(string format)
    {
        try
        {
            // Both a floating and an integral sample are formatted, so a format must suit both
            // kinds of value a tag may write.
            _ = 1234.5.ToString(format, CultureInfo.InvariantCulture);
            _ = 1234.ToString(format, CultureInfo.InvariantCulture);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// The format string with every character outside printable ASCII, and every reserved one,
    /// escaped as its UTF-8 bytes in percent form; the rest stand for themselves.
    /// </summary>
    internal static string EscapeText(string text)
    {
        var escaped = new StringBuilder(text.Length);
        Span<byte> utf8 = stackalloc byte[4];
        foreach (var rune in text.EnumerateRunes())
        {
            // Only printable ASCII outside the reserved set stands for itself; a space (0x20)
            // becomes %20 and "é" becomes %C3%A9.
            if (rune.Value is >= 0x21 and <= 0x7E && AddressReserved.IndexOf((char)rune.Value) < 0)
            {
                _ = escaped.Append((char)rune.Value);
                continue;
            }
            foreach (var octet in utf8[..rune.EncodeToUtf8(utf8)])
            {
                _ = escaped.Append('%').Append(octet.ToString("X2", CultureInfo.InvariantCulture));
            }
        }
        return escaped.ToString();
    }

    /// <summary>
    /// The format may not hold braces, so "{value:{x}}" is not matched and its braces are read as
    /// literal text in the tag's notation.
    /// </summary>
    [GeneratedRegex(@"\{value(?::([^{}]*))?\}", RegexOptions.CultureInvariant)]
    private static partial Regex Placeholder();
}
