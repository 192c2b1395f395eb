using System.Text;
using System.Text.RegularExpressions;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>File text has no declared metadata, so leaving it to a platform guess applies the receiving
/// platform's habits to someone else's file. The separator follows the words, because the same engine
/// can write one numeric stream with commas and another with tabs. The bytes still decide the text
/// encoding.</summary>
public static partial class FileTextDetection
{
    /// <summary>64 KiB. Large enough for a few worksheet rows, small enough not to stretch.</summary>
    public const int SampleBytes = 64 * 1024;

    public const int SampleLines = 20;
    private static readonly char[] SeparatorPreference = ['\t', ';', ','];

    /// <summary>Without a BOM, one invalid UTF-8 byte can only mean a legacy single-byte text.</summary>
    public static Encoding Windows1252 { get; } =
        CodePagesEncodingProvider.Instance.GetEncoding(1252) ?? Encoding.Latin1;

    /// <summary>UTF-8 that writes no BOM.</summary>
    public static Encoding Utf8 { get; } = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// Explicit choices always win over detection; only the Auto-style values fall through to
    /// inspecting the sample.
    /// </summary>
    public static FileTextReading Detect(
        ReadOnlySpan<byte> head,
        bool isWholeFile,
        FileContentFormat format,
        FileTextEncoding encoding,
        FileFieldSeparator separator,
        FileDecimalSeparator decimalSeparator,
        FileLineEnd lineEnd,
        int headerRow)
    {
        // The preamble length is skipped before decoding so a BOM never turns into a stray
        // character at the start of the first field.
        var (fileEncoding, preamble) = EncodingOf(head, isWholeFile, encoding);
        var text = fileEncoding.GetString(head[preamble..]);
        var lines = Lines(text, isWholeFile);

        // Detection prefers CRLF whenever any CRLF appears, so a mixed file is treated as CRLF;
        // text with no line break at all also gets CRLF.
        var eol = lineEnd switch
        {
            FileLineEnd.CrLf => "\r\n",
            FileLineEnd.Lf => "\n",
            _ => text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : text.Contains('\n') ? "\n" : "\r\n",
        };

        // Only delimited formats guess a separator; every other format falls back to a comma.
        var field = separator switch
        {
            FileFieldSeparator.Semicolon => ';',
            FileFieldSeparator.Comma => ',',
            FileFieldSeparator.Tab => '\t',
            _ => format == FileContentFormat.Delimited ? SeparatorOf(lines) : ',',
        };

        // JSON always uses a point, so it is never scanned for decimal commas.
        var decimalComma = decimalSeparator switch
        {
            FileDecimalSeparator.Point => false,
            FileDecimalSeparator.Comma => true,
            _ => format == FileContentFormat.Delimited
                ? CommaInFields(lines, field, headerRow)
                : format == FileContentFormat.Json ? false : CommaInText(text),
        };

        return new FileTextReading(fileEncoding, preamble, field, decimalComma, eol);
    }

    /// <summary>A BOM decides first, then the explicit choice, then the content. A well-formed sample truncated
    /// by this engine's own cap is used as a sample; that break is still UTF-8.</summary>
    public static (Encoding Encoding, int PreambleLength) EncodingOf(
        ReadOnlySpan<byte> head, bool isWholeFile, FileTextEncoding choice)
    {
        // The UTF-8 BOM is checked first; UTF-16 BOMs are two bytes and none of them is a prefix
        // of another.
        if (head.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
        {
            return (Utf8, 3);
        }

        if (head.StartsWith(new byte[] { 0xFF, 0xFE }))
        {
            return (Encoding.Unicode, 2);
        }

        if (head.StartsWith(new byte[] { 0xFE, 0xFF }))
        {
            return (Encoding.BigEndianUnicode, 2);
        }

        return choice switch
        {
            FileTextEncoding.Utf8 => (Utf8, 0),
            FileTextEncoding.Windows1252 => (Windows1252, 0),
            _ => (IsValidUtf8(head, !isWholeFile) ? Utf8 : Windows1252, 0),
        };
    }

    /// <summary>
    /// Anything other than an explicit Windows-1252 choice writes UTF-8 without a BOM, including
    /// Auto.
    /// </summary>
    public static Encoding ForNewFile(FileTextEncoding choice) =>
        choice == FileTextEncoding.Windows1252 ? Windows1252 : Utf8;

    /// <summary>.NET knows UTF-8 validity; the allowance forgives only a break at the end after a sample cap.</summary>
    public static bool IsValidUtf8(ReadOnlySpan<byte> bytes, bool allowTruncatedEnd)
    {
        // Walks back over at most three continuation bytes to find the lead byte of the last
        // character.
        if (allowTruncatedEnd)
        {
            for (var tail = 1; tail <= Math.Min(3, bytes.Length); tail++)
            {
                var value = bytes[^tail];
                // Bytes 10xxxxxx are continuations; keep looking further back for the lead byte.
                if ((value & 0xC0) == 0x80)
                {
                    continue;
                }

                // The lead byte gives the sequence length, e.g. 0xE2 starts a 3-byte sequence; if
                // only 2 of its bytes are present, those 2 are dropped.
                var expected = value >= 0xF0 ? 4 : value >= 0xE0 ? 3 : value >= 0xC0 ? 2 : 1;
                if (expected > tail)
                {
                    // Only an incomplete final sequence is cut; a complete or invalid one is left
                    // for the full check to judge.
                    bytes = bytes[..^tail];
                }

                // The first non-continuation byte decides; any earlier invalid bytes still fail
                // validation below.
                break;
            }
        }

        return System.Text.Unicode.Utf8.IsValid(bytes);
    }

    /// <summary>Whether a header row is present. When it is not, the first row is data.</summary>
    public static bool LooksLikeHeader(IReadOnlyList<string> first, IReadOnlyList<string>? second)
    {
        ArgumentNullException.ThrowIfNull(first);
        // Any numeric cell in the first row means it is data, not names.
        if (first.Any(LooksNumeric))
        {
            return false;
        }

        // A single row with no numbers is taken as a header; otherwise the next row must contain a
        // number to confirm it.
        return second is null || second.Any(LooksNumeric);
    }

    /// <summary>
    /// Null is treated as empty, which never matches, so a null field is not numeric.
    /// </summary>
    public static bool LooksNumeric(string field) => NumberField().IsMatch(field ?? string.Empty);

    /// <summary>Without a final line that has no end yet: a converter may be writing now, and its final line
    /// has an end only after the write finishes. An entire file always keeps its last line.</summary>
    private static List<string> Lines(string text, bool isWholeFile)
    {
        var lines = new List<string>();
        var start = 0;

        // Reads at most four times the sample line count, so a huge single-sample read stays
        // bounded.
        while (lines.Count < SampleLines * 4)
        {
            var end = text.IndexOf('\n', start);
            if (end < 0)
            {
                // The unterminated tail is dropped for a partial read, because it may be a line
                // still being written.
                if (isWholeFile && start < text.Length)
                {
                    // Trailing CR is removed so CRLF and LF files give the same line contents.
                    lines.Add(text[start..].TrimEnd('\r'));
                }

                break;
            }

            lines.Add(text[start..end].TrimEnd('\r'));
            start = end + 1;
        }

        return lines;
    }

    private static char SeparatorOf(List<string> lines)
    {
        // Empty lines are skipped so blank separator rows do not spoil the evenness test.
        var sample = lines.Where(line => line.Length > 0).Take(SampleLines).ToList();
        if (sample.Count == 0)
        {
            // With no non-empty lines there is nothing to judge; comma is the default.
            return ',';
        }

        // Order matters: tab is tried before semicolon before comma, so a semicolon file with
        // decimal commas is not read as comma-separated.
        foreach (var candidate in SeparatorPreference)
        {
            if (SplitsEvenly(sample, candidate))
            {
                return candidate;
            }
        }

        // This branch applies only when the first row holds none of the candidates yet a later row
        // holds one.
        if (SeparatorPreference.All(candidate => DelimitedLine.CountSeparators(sample[0], candidate) == 0) &&
            SeparatorPreference.Any(candidate => sample.Exists(line =>
                DelimitedLine.CountSeparators(line, candidate) > 0)))
        {
            // The first row has no separator at all, so separators in later rows are stray text. A candidate
            // that no row contains keeps every row as a single field.
            foreach (var candidate in SeparatorPreference)
            {
                if (sample.TrueForAll(line => DelimitedLine.CountSeparators(line, candidate) == 0))
                {
                    return candidate;
                }
            }
        }

        // Last resort: the candidate seen most often overall, with ties going to the earlier
        // preference and comma when none appear.
        var best = ',';
        var bestCount = 0;
        foreach (var candidate in SeparatorPreference)
        {
            var total = sample.Sum(line => DelimitedLine.CountSeparators(line, candidate));
            if (total > bestCount)
            {
                best = candidate;
                bestCount = total;
            }
        }

        return best;
    }

    /// <summary>At least four of five lines must hold the same, non-zero number of separators.</summary>
    private static bool SplitsEvenly(List<string> lines, char separator)
    {
        var counts = lines.Select(line => DelimitedLine.CountSeparators(line, separator)).ToList();
        // Ties among equally frequent counts are resolved by the first group encountered.
        var dominant = counts.GroupBy(count => count).OrderByDescending(group => group.Count()).First();

        // For example 16 of 20 lines with the same count passes (80 ≥ 80), 15 of 20 fails.
        return dominant.Key > 0 && dominant.Count() * 5 >= counts.Count * 4;
    }

    private static bool CommaInFields(List<string> lines, char separator, int headerRow)
    {
        var comma = 0;
        var point = 0;
        // A negative header row is treated as zero, so no lines are skipped.
        foreach (var line in lines.Skip(Math.Max(0, headerRow)).Take(SampleLines))
        {
            foreach (var field in DelimitedLine.Split(line, separator))
            {
                var match = DecimalField().Match(field);
                if (!match.Success)
                {
                    continue;
                }

                if (match.Groups[1].Value == ",")
                {
                    comma++;
                }
                else
                {
                    point++;
                }
            }
        }

        // Equal counts, including none at all, mean a decimal point.
        return comma > point;
    }

    private static bool CommaInText(string text)
    {
        var point = 0;
        var comma = 0;
        // Free text counts only standalone decimals, so list commas like "1, 2" need digits on
        // both sides to count.
        foreach (Match match in DecimalInText().Matches(text))
        {
            if (match.Groups[1].Value == ",")
            {
                comma++;
            }
            else
            {
                point++;
            }
        }

        return comma > point;
    }

    /// <summary>An integer or decimal number standing alone, with an optional exponent.</summary>
    [GeneratedRegex(@"^\s*[-+]?\s*(?:\d+(?:[.,]\d+)?|[.,]\d+)(?:[eE][-+]?\d+)?\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex NumberField();

    /// <summary>A field must be a decimal number, not just to contain a separator and a number; a quoted
    /// date such as "02/01/25" must not count as a decimal comma.</summary>
    [GeneratedRegex(@"^\s*[-+]?\d*([.,])\d+(?:[eE][-+]?\d+)?\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex DecimalField();

    /// <summary>A number next to another digit, point or comma is not counted, so in "40.8," the comma
    /// directly after a number is punctuation.</summary>
    [GeneratedRegex(@"(?<![\d.,])[-+]?\d+([.,])\d+(?![\d.,])", RegexOptions.CultureInvariant)]
    private static partial Regex DecimalInText();
}
