/*
 * Chooses how a tag's value is cut out of a received message and applies that choice. The value
 * can be the whole text, a fixed 1-based character range, the nth field between separators, or the
 * single capture group of a regular expression. Fault checks raw settings, AppendHref writes them
 * as key=value parts, and Read turns those parts back into an immutable instance. TryExtract then
 * applies the instance to each message text. Compile gives every pattern the same options and
 * match timeout, and Shown renders text for failure reasons.
 */
using Lab.Desktop.Domain.Components.Communication.Primitives;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

public sealed class GenericValueExtraction
{
    /// <summary>
    /// Applies to each match call on a pattern built by Compile, which bounds the time one message
    /// can spend in a pattern.
    /// </summary>
    public static readonly TimeSpan PatternTimeout = TimeSpan.FromMilliseconds(250);
    private const RegexOptions PatternOptions = RegexOptions.CultureInvariant;

    private GenericValueExtraction()
    {
    }

    public GenericExtraction Extraction { get; private init; }
    public int Start { get; private init; }
    public int Length { get; private init; }
    public string Separator { get; private init; } = string.Empty;
    public int Field { get; private init; }
    public Regex? Pattern { get; private init; }

    /// <summary>
    /// Holds the default Extraction, zeroed numbers, an empty separator and no pattern.
    /// </summary>
    public static GenericValueExtraction WholeText { get; } = new();

    /// <summary>
    /// Returns null when the settings are usable; WholeMessage needs no settings and always passes.
    /// </summary>
    public static GenericTagFault? Fault(GenericNotation notation, int? fixedCharacters,
                                         GenericExtraction extraction,
                                         int? start, int? length, string separator, int? field, string pattern)
    {
        switch (extraction)
        {
            case GenericExtraction.FixedPosition:
                if (start is null || start.Value < 1) return GenericTagFault.StartOutOfRange;

                if (length is null || length.Value < 1) return GenericTagFault.LengthOutOfRange;

                // Checked only for fixed-length messages. The last character read is start +
                // length - 1, summed as long so large values cannot wrap. Start 5 and length 4 end
                // at character 8, which fails for a 7-character message.
                if (fixedCharacters is int characters && (long)start.Value + length.Value - 1 > characters)
                    return GenericTagFault.PositionOutsideMessage;

                break;

            case GenericExtraction.Separator:
                if (string.IsNullOrEmpty(separator)) return GenericTagFault.SeparatorRequired;

                // The separator must parse to at least one byte in the device notation.
                if (!GenericBytes.TryParse(separator, notation, out byte[] bytes) || bytes.Length == 0)
                    return GenericTagFault.SeparatorUnreadable;

                if (field is null || field.Value < 1) return GenericTagFault.FieldOutOfRange;

                break;

            case GenericExtraction.RegularExpression:
                if (string.IsNullOrEmpty(pattern)) return GenericTagFault.PatternRequired;

                Regex? compiled = Compile(pattern);

                if (compiled is null) return GenericTagFault.PatternInvalid;

                // GetGroupNumbers includes group 0, the whole match, so a length of 2 means
                // exactly one capture group, numbered or named. 'T=(\d+)' passes, while 'T=\d+'
                // and '(\d+)-(\d+)' fail.
                if (compiled.GetGroupNumbers().Length is not 2) return GenericTagFault.PatternNeedsOneGroup;

                break;
        }

        return null;
    }

    /// <summary>
    /// WholeMessage writes nothing, and Read reads an absent extract part back as WholeMessage.
    /// </summary>
    public static void AppendHref(List<string> parts, GenericNotation notation, GenericExtraction extraction,
                                  int? start, int? length, string separator, int? field, string pattern)
    {
        ArgumentNullException.ThrowIfNull(parts);

        switch (extraction)
        {
            case GenericExtraction.FixedPosition:
                parts.Add("extract=position");
                // A missing start or length is written as 0.
                parts.Add("start=" + Number(start));
                parts.Add("length=" + Number(length));

                break;

            case GenericExtraction.Separator:
                parts.Add("extract=field");

                // An unreadable separator is left out, but the field number is always written.
                if (!string.IsNullOrEmpty(separator) && GenericBytes.TryParse(separator, notation, out byte[] bytes) && bytes.Length > 0)
                    parts.Add("separator=" + GenericBytes.ToUriText(bytes));

                parts.Add("field=" + Number(field));

                break;

            case GenericExtraction.RegularExpression:
                parts.Add("extract=regex");

                if (!string.IsNullOrEmpty(pattern))
                    parts.Add("pattern=" + GenericWriteTemplate.EscapeText(pattern));

                break;

            default:
                break;
        }
    }

    /// <summary>
    /// Start, length, separator and field are read whatever the extraction kind, and each absent
    /// number becomes 0.
    /// </summary>
    public static GenericValueExtraction Read(IReadOnlyDictionary<string, string> values, string owner)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(owner);

        GenericExtraction extraction = values.TryGetValue("extract", out string? text)
            ? text switch
            {
                "position" => GenericExtraction.FixedPosition,
                "field" => GenericExtraction.Separator,
                "regex" => GenericExtraction.RegularExpression,
                "whole" => GenericExtraction.WholeMessage,
                _ => throw new FormatException($"'{text}' is not a way to take a value."),
            }
            : GenericExtraction.WholeMessage;

        Regex? pattern = null;

        if (extraction is GenericExtraction.RegularExpression)
        {
            string? typed = values.TryGetValue("pattern", out string? p) ? p : null;

            // A missing pattern, one that does not compile after unescaping, and one without
            // exactly one capture group all throw the same FormatException.
            pattern = typed is null ? null : Compile(Uri.UnescapeDataString(typed));

            if (pattern is null || pattern.GetGroupNumbers().Length is not 2)
                throw new FormatException($"The pattern of a {owner} needs exactly one capture group.");
        }

        return new GenericValueExtraction
        {
            Extraction = extraction,
            Start = Integer(values, "start"),
            Length = Integer(values, "length"),
            Separator = values.TryGetValue("separator", out string? separator) ? GenericBytes.Decode(Bytes(separator)) : string.Empty,
            Field = Integer(values, "field"),
            Pattern = pattern,
        };
    }

    /// <summary>
    /// On success reason stays null, so callers should read it only when false is returned.
    /// </summary>
    public bool TryExtract(string text, string noun, out string value, out string reason)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(noun);

        value = string.Empty;
        reason = null!;

        switch (Extraction)
        {
            case GenericExtraction.FixedPosition:
                // Start is 1-based. For 'ABCDEFG', Start 3 and Length 2 give 'CD'. Start 7 and
                // Length 2 would need character 8, so that case fails with a reason.
                if (Start < 1 || Start - 1 + Length > text.Length)
                {
                    reason = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"The {noun} '{Shown(text)}' has {text.Length} characters, and the value is read from character {Start} to {Start + Length - 1}.");

                    return false;
                }

                value = text.Substring(Start - 1, Length);

                return true;

            case GenericExtraction.Separator:
                // Fields count from 1: '12;34;56' split on ';' with Field 2 gives '34'. Adjacent
                // separators produce empty fields, and those still count.
                string[] fields = text.Split(Separator);

                if (Field < 1 || Field > fields.Length)
                {
                    reason = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"The {noun} '{Shown(text)}' has {fields.Length} field(s) separated by '{Shown(Separator)}', and the value is field {Field}.");

                    return false;
                }

                value = fields[Field - 1];

                return true;

            case GenericExtraction.RegularExpression:
                Match match;

                try
                {
                    match = Pattern!.Match(text);
                }
                catch (RegexMatchTimeoutException)
                {
                    reason = $"The pattern took too long on the {noun} '{Shown(text)}'.";

                    return false;
                }

                // Pattern is set only by Read, which requires exactly one capture group, so
                // GetGroupNumbers()[1] is that group, named or not. When the whole match fails,
                // this group is unsuccessful too.
                Group captured = match.Groups[Pattern.GetGroupNumbers()[1]];

                if (!match.Success || !captured.Success)
                {
                    reason = $"The {noun} '{Shown(text)}' does not match the pattern '{Pattern}'.";

                    return false;
                }

                value = captured.Value;

                return true;

            // WholeMessage, and any other value, hands the text back unchanged.
            default:
                value = text;

                return true;
        }
    }

    /// <summary>
    /// Returns null for empty text or for syntax the Regex constructor rejects, so callers test for
    /// null instead of catching.
    /// </summary>
    public static Regex? Compile(string pattern)
    {
        if (string.IsNullOrEmpty(pattern)) return null;

        try
        {
            return new Regex(pattern, PatternOptions, PatternTimeout);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Renders text for reasons through GenericBytes.Describe with 80 as its limit. If TryEncode
    /// fails, characters above 255 become '?' and encoding is retried. If that also fails, an empty
    /// byte array is described.
    /// </summary>
    internal static string Shown(string text)
    {
        if (GenericBytes.TryEncode(text, out byte[] utf8))
            return GenericBytes.Describe(utf8, 80);

        byte[] latin1 = GenericBytes.TryEncode(new string(text.Select(c => c > 255 ? '?' : c).ToArray()), out byte[] bytes)
            ? bytes
            : Array.Empty<byte>();

        return GenericBytes.Describe(latin1, 80);
    }

    /// <summary>
    /// Null is written as '0'. The invariant culture keeps the digits independent of the machine's
    /// locale.
    /// </summary>
    private static string Number(int? value) => (value ?? 0).ToString(CultureInfo.InvariantCulture);

    private static byte[] Bytes(string text)
    {
        return GenericBytes.TryFromUriText(text, out byte[] bytes)
            ? bytes
            : throw new FormatException($"'{text}' is not bytes.");
    }

    /// <summary>
    /// NumberStyles.None allows digits only, so a sign, spaces or a value past int.MaxValue throws.
    /// </summary>
    private static int Integer(IReadOnlyDictionary<string, string> values, string key)
    {
        if (values.TryGetValue(key, out string? number))
        {
            if (!int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed))
                throw new FormatException($"'{number}' is not a number for {key}.");

            return parsed;
        }

        return 0;
    }
}
