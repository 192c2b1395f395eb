/*
 * Splits a possibly qualified database object name such as schema.table into validated parts and
 * writes single identifiers back out, quoting them when needed. TryParse walks the trimmed text
 * with one index, reading each part either as a bracket, double-quote or backtick quoted run or as
 * a bare run up to the next dot. It returns false at the first broken rule instead of throwing.
 */
using System.Text;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

public sealed class DatabaseObjectName
{
    public const int MaximumPartLength = 128;

    DatabaseObjectName(IReadOnlyList<DatabaseNamePart> parts)
    {
        Parts = parts;
    }

    public IReadOnlyList<DatabaseNamePart> Parts { get; }

    public DatabaseNamePart Last => Parts[^1];

    /// <summary>
    /// Fails with name null on empty text, a maximumParts below 1, an unclosed quote, an empty,
    /// over-long or control-character part, or too many parts; "dbo.t" passes with maximumParts 2
    /// but not with 1.
    /// </summary>
    public static bool TryParse(string? text, int maximumParts, out DatabaseObjectName? name)
    {
        name = null;
        var source = text?.Trim() ?? string.Empty;
        if (source.Length == 0 || maximumParts < 1)
        {
            return false;
        }

        var parts = new List<DatabaseNamePart>();
        var index = 0;
        while (true)
        {
            while (index < source.Length && source[index] == ' ')
            {
                index++;
            }
            // Reached when a part should start but the text has ended, so a trailing dot as in
            // "a." fails.
            if (index >= source.Length)
            {
                return false;
            }

            DatabaseNamePart part;
            var closing = source[index] switch
            {
                '[' => ']',
                '"' => '"',
                '`' => '`',
                _ => '\0'
            };
            if (closing != '\0')
            {
                var builder = new StringBuilder();
                index++;
                var closed = false;
                while (index < source.Length)
                {
                    var character = source[index];
                    if (character == closing)
                    {
                        // A doubled closing character is a literal one, so "[a]]b]" gives the text
                        // "a]b".
                        if (index + 1 < source.Length && source[index + 1] == closing)
                        {
                            builder.Append(closing);
                            index += 2;
                            continue;
                        }
                        closed = true;
                        index++;
                        break;
                    }
                    builder.Append(character);
                    index++;
                }
                if (!closed)
                {
                    return false;
                }
                part = new DatabaseNamePart(builder.ToString(), IsQuoted: true);
                while (index < source.Length && source[index] == ' ')
                {
                    index++;
                }
            }
            else
            {
                var start = index;
                while (index < source.Length && source[index] != '.')
                {
                    // Quote characters inside a bare part fail, so "a[b]" is not read as half
                    // quoted.
                    if (source[index] is '"' or '[' or ']' or '`')
                    {
                        return false;
                    }
                    index++;
                }
                part = new DatabaseNamePart(source[start..index].Trim(), IsQuoted: false);
            }
            if (part.Text.Length == 0 || part.Text.Length > MaximumPartLength || part.Text.Any(char.IsControl))
            {
                return false;
            }
            parts.Add(part);
            // Checked after adding, so exactly maximumParts parts pass.
            if (parts.Count > maximumParts)
            {
                return false;
            }
            if (index >= source.Length)
            {
                break;
            }
            // After a quoted part only a dot may follow, so "[a]b" fails.
            if (source[index] != '.')
            {
                return false;
            }
            index++;
        }
        name = new DatabaseObjectName(parts);
        return true;
    }

    public static bool IsPlain(string text) =>
        !string.IsNullOrEmpty(text)
        && (char.IsAsciiLetter(text[0]) || text[0] == '_')
        && text.All(character => char.IsAsciiLetterOrDigit(character) || character == '_');

    public static string Write(string text, bool plain)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Non-plain text is wrapped in double quotes with inner ones doubled, so a"b becomes
        // "a""b", which TryParse reads back as a"b.
        return plain ? text : "\"" + text.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    public override string ToString() => string.Join('.', Parts.Select(part => part.Text));
}
