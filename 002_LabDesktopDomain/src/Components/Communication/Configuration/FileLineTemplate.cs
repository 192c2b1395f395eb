/*
 * Parses a typed line template once into an ordered list of literal, value and date-time parts,
 * then renders one line per appended write. TryParse walks the text character by character:
 * doubled braces become literal braces, and each placeholder ends any pending literal text and
 * adds its own part. A placeholder's format is accepted only if trial formatting succeeds.
 * TryRender joins the parts, hands value formatting to GenericWriteTemplate.ValueText and formats
 * the date and time in the invariant culture. It rejects any result that holds a line break.
 */
using System.Globalization;
using System.Text;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// The line an appended write adds to a file: literal text around <c>{value}</c>,
/// <c>{value:FORMAT}</c>, <c>{datetime}</c> and <c>{datetime:FORMAT}</c>; <c>{{</c> and <c>}}</c>
/// are braces of the line.
/// </summary>
public sealed class FileLineTemplate
{
    /// <summary>The date and time written by a bare <c>{datetime}</c>.</summary>
    public const string DefaultDateTimeFormat = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// Parts are in template order, and adjacent literal characters are merged into one part, so no
    /// empty literal is ever stored; an empty template has no parts and renders an empty line.
    /// </summary>
    private readonly IReadOnlyList<Part> _parts;

    private FileLineTemplate(IReadOnlyList<Part> parts) => _parts = parts;

    private enum PartKind { Literal, Value, DateTime }

    /// <summary>
    /// Text holds the literal text, or the placeholder's format, which is empty when the
    /// placeholder has none.
    /// </summary>
    private sealed record Part(PartKind Kind, string Text);

    /// <summary>How many times the line prints the value.</summary>
    public int ValueCount => _parts.Count(part => part.Kind == PartKind.Value);

    /// <summary>
    /// Returns None and sets parsed only on success; on any fault parsed is left null. A null input
    /// parses like an empty one.
    /// </summary>
    public static FileTagFault TryParse(string? typed, out FileLineTemplate parsed)
    {
        parsed = null!;
        var text = typed ?? string.Empty;
        if (text.AsSpan().IndexOfAny('\r', '\n') >= 0)
            return FileTagFault.TemplateHasLineBreak;

        var parts = new List<Part>();
        var literal = new StringBuilder();
        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            if (character == '}')
            {
                // A single closing brace is a fault: "a}b" is rejected, while "a}}b" prints "a}b".
                if (index + 1 < text.Length && text[index + 1] == '}') { literal.Append('}'); index++; continue; }
                return FileTagFault.TemplateInvalid;
            }
            if (character != '{') { literal.Append(character); continue; }
            if (index + 1 < text.Length && text[index + 1] == '{') { literal.Append('{'); index++; continue; }

            // The placeholder ends at the first closing brace, so a format can never contain one;
            // "{value:0.00}" gives name "value" and format "0.00".
            var close = text.IndexOf('}', index + 1);
            if (close < 0)
                return FileTagFault.TemplateInvalid;
            var inner = text[(index + 1)..close];
            var colon = inner.IndexOf(':');
            var name = colon < 0 ? inner : inner[..colon];
            var format = colon < 0 ? null : inner[(colon + 1)..];
            // "{value:}" is rejected, as is a format holding an opening brace, such as
            // "{value:{x}".
            if (format is { Length: 0 } || format?.Contains('{') == true)
                return FileTagFault.TemplateInvalid;
            PartKind kind;
            if (name == "value") kind = PartKind.Value;
            else if (name == "datetime") kind = PartKind.DateTime;
            else return FileTagFault.TemplateInvalid;
            // A format is tried against a sample of the part's kind.
            if (format is not null && !Formats(kind, format))
                return FileTagFault.TemplateInvalid;

            if (literal.Length > 0) { parts.Add(new Part(PartKind.Literal, literal.ToString())); literal.Clear(); }
            parts.Add(new Part(kind, format ?? string.Empty));
            // Setting the index to the closing brace lets the loop's increment step past it.
            index = close;
        }
        if (literal.Length > 0) parts.Add(new Part(PartKind.Literal, literal.ToString()));
        parsed = new FileLineTemplate(parts);
        return FileTagFault.None;
    }

    /// <summary>
    /// The line for the value at <paramref name="now"/> (the station's local time); false, with a
    /// reason, when the printed value holds a line break.
    /// </summary>
    public bool TryRender(object value, bool decimalComma, DateTime now, out string line, out string reason)
    {
        ArgumentNullException.ThrowIfNull(value);
        var builder = new StringBuilder();
        foreach (var part in _parts)
        {
            builder.Append(part.Kind switch
            {
                PartKind.Literal => part.Text,
                PartKind.Value => GenericWriteTemplate.ValueText(value, part.Text.Length == 0 ? null : part.Text, decimalComma),
                _ => now.ToString(part.Text.Length == 0 ? DefaultDateTimeFormat : part.Text, CultureInfo.InvariantCulture),
            });
        }
        line = builder.ToString();
        // TryParse already rejects line breaks in the template, so a break found here can only
        // come from the value's printed text.
        if (line.AsSpan().IndexOfAny('\r', '\n') >= 0)
        {
            line = null!;
            reason = "The value holds a line break, and an appended line is one line.";
            return false;
        }
        reason = null!;
        return true;
    }

    /// <summary>
    /// Returns false only when the sample throws FormatException; any other exception propagates to
    /// TryParse's caller.
    /// </summary>
    private static bool Formats(PartKind kind, string format)
    {
        try
        {
            _ = kind == PartKind.DateTime
                ? new DateTime(2000, 1, 2, 3, 4, 5).ToString(format, CultureInfo.InvariantCulture)
                : 1234.5678d.ToString(format, CultureInfo.InvariantCulture);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
