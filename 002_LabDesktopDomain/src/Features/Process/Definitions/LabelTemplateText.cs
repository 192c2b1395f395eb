/*
 * Turns template command bytes into editable text and writes edited text back into bytes. Read
 * accepts the bytes only if they decode strictly, re-encode to the same bytes, use one consistent
 * line ending and contain no control characters other than tab and newlines. Otherwise it returns
 * an opaque result with a refusal instead of throwing. The text it hands out always uses LF, and
 * the detected newline style is returned so Write can put CRLF back. Write normalizes any line
 * endings to LF, rejects control characters, applies the chosen newline and encodes strictly,
 * throwing refusals with 1-based line numbers.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Definitions;

/// <summary>
/// IsText tells which factory built the result. Editable results carry text and newline style, and
/// opaque ones carry only a Refusal.
/// </summary>
public readonly record struct LabelTemplateTextResult(
    bool IsText,
    string Text,
    LabelTemplateNewline Newline,
    ProcedureRefusal? Refusal)
{
    public static LabelTemplateTextResult Editable(string text, LabelTemplateNewline newline)
    {
        return new LabelTemplateTextResult(true, text, newline, null);
    }

    /// <summary>
    /// The empty text and Lf newline are placeholders; callers should check IsText before using
    /// them.
    /// </summary>
    public static LabelTemplateTextResult Opaque(ProcedureRefusal refusal)
    {
        return new LabelTemplateTextResult(false, string.Empty, LabelTemplateNewline.Lf, refusal);
    }
}

public static class LabelTemplateText
{
    private const char CarriageReturn = '\r';
    private const char LineFeed = '\n';
    private const char Tab = '\t';
    private const char CommandIntroducer = '^';
    private const char TildeIntroducer = '~';

    public static LabelTemplateTextResult Read(
        ReadOnlyMemory<byte> commands,
        LabelTemplateEncoding encoding)
    {
        // Empty command bytes count as editable empty text with LF endings, and no encoding is
        // tried.
        if (commands.Length == 0)
        {
            return LabelTemplateTextResult.Editable(string.Empty, LabelTemplateNewline.Lf);
        }

        var resolved = LabelTemplateEncodings.Resolve(encoding);
        var description = LabelTemplateEncodings.Describe(encoding);
        string decoded;

        try
        {
            decoded = resolved.GetString(commands.Span);
        }
        catch (DecoderFallbackException exception)
        {
            // Reports the first undecodable byte as hex, plus its position, for the refusal
            // message.
            var content = exception.BytesUnknown is { Length: > 0 } bytes
                ? "0x" + bytes[0].ToString("X2", CultureInfo.InvariantCulture)
                : "0x??";

            return LabelTemplateTextResult.Opaque(
                ProcedureRefusal.For(
                    ProcedureRefusalReason.LabelBytesNotText,
                    content,
                    exception.Index,
                    description));
        }

        byte[] roundTripped;

        try
        {
            roundTripped = resolved.GetBytes(decoded);
        }
        catch (EncoderFallbackException)
        {
            return LabelTemplateTextResult.Opaque(
                ProcedureRefusal.For(
                    ProcedureRefusalReason.LabelBytesNotWritableBack,
                    description));
        }

        // Even after a clean decode, the text is refused unless encoding it again gives the exact
        // original bytes. This guarantees that saving unchanged text reproduces the template byte
        // for byte.
        if (!roundTripped.AsSpan().SequenceEqual(commands.Span))
        {
            return LabelTemplateTextResult.Opaque(
                ProcedureRefusal.For(ProcedureRefusalReason.LabelBytesNotRoundTripping, description));
        }

        // Runs before the control-character check, because CR and LF are allowed there and the
        // newline style must be settled first.
        var newlineRefusal = ReadNewline(decoded, out var newline);

        if (newlineRefusal is not null)
        {
            return LabelTemplateTextResult.Opaque(newlineRefusal);
        }

        var controlIndex = FindControlCharacter(decoded);

        if (controlIndex is { } index)
        {
            return LabelTemplateTextResult.Opaque(DescribeControlCharacter(decoded, index));
        }

        // Only CRLF text is rewritten; LF text already uses the form the editor sees.
        var normalized = newline == LabelTemplateNewline.CrLf
            ? decoded.Replace("\r\n", "\n", StringComparison.Ordinal)
            : decoded;

        return LabelTemplateTextResult.Editable(normalized, newline);
    }

    public static byte[] Write(string text, LabelTemplateEncoding encoding, LabelTemplateNewline newline)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Normalizes to LF first, so the control check and the CRLF expansion see one consistent
        // form whatever endings the editor produced.
        var normalized = NormalizeToLineFeed(text);

        // Tab and LF pass this check, and no CR is left after normalization.
        if (FindControlCharacter(normalized) is { } index)
        {
            throw new ProcessInputRefusalException(DescribeControlCharacter(normalized, index), nameof(text));
        }

        // Expands only after validation; the line number from LineOf still holds afterwards, since
        // it counts LF characters.
        if (newline == LabelTemplateNewline.CrLf)
        {
            normalized = normalized.Replace("\n", "\r\n", StringComparison.Ordinal);
        }

        try
        {
            return LabelTemplateEncodings.Resolve(encoding).GetBytes(normalized);
        }
        catch (EncoderFallbackException exception)
        {
            // A nonzero high surrogate means the unencodable character is a surrogate pair, so
            // both halves are joined to show the whole character.
            var unknown = exception.CharUnknownHigh == '\0'
                ? exception.CharUnknown.ToString()
                : exception.CharUnknownHigh + exception.CharUnknownLow.ToString();

            throw new ProcessInputRefusalException(
                ProcedureRefusal.For(
                    ProcedureRefusalReason.LabelTextNotRepresentable,
                    LineOf(normalized, exception.Index),
                    unknown,
                    LabelTemplateEncodings.Describe(encoding)),
                nameof(text),
                exception);
        }
    }

    /// <summary>
    /// Counts CR, LF and CR-LF pairs; every LF is counted, including those inside pairs. With no CR
    /// the result is Lf, which covers text with no line breaks at all. It is CrLf only when every
    /// CR and every LF belongs to a pair.
    /// </summary>
    private static ProcedureRefusal? ReadNewline(string text, out LabelTemplateNewline newline)
    {
        newline = LabelTemplateNewline.Lf;
        var carriageReturns = 0;
        var lineFeeds = 0;
        var pairs = 0;

        for (var index = 0; index < text.Length; index++)
        {
            if (text[index] == CarriageReturn)
            {
                carriageReturns++;

                if (index + 1 < text.Length && text[index + 1] == LineFeed)
                {
                    pairs++;
                }
            }
            else if (text[index] == LineFeed)
            {
                lineFeeds++;
            }
        }

        if (carriageReturns == 0)
        {
            return null;
        }

        if (carriageReturns == pairs && lineFeeds == pairs)
        {
            newline = LabelTemplateNewline.CrLf;

            return null;
        }

        // Example: "a\rb" has one CR and no pairs, so it is a bare CR. "a\r\nb\nc" has every CR
        // paired but two LFs against one pair, so the endings are mixed. An unpaired CR wins when
        // both happen.
        return ProcedureRefusal.For(carriageReturns > pairs
            ? ProcedureRefusalReason.LabelTextBareCarriageReturn
            : ProcedureRefusalReason.LabelTextLineEndingsMixed);
    }

    /// <summary>
    /// Returns the first offending character for a rendered value, or null if there is none.
    /// Control characters come back as U+XXXX, so "\t" gives "U+0009"; `^` and `~` come back as
    /// themselves.
    /// </summary>
    public static string? FindUnwritableCharacter(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        foreach (var character in value)
        {
            if (char.IsControl(character))
            {
                return "U+" + ((int)character).ToString("X4", CultureInfo.InvariantCulture);
            }

            if (character is CommandIntroducer or TildeIntroducer)
            {
                return character.ToString();
            }
        }

        return null;
    }

    private static int? FindControlCharacter(string text)
    {
        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];

            // char.IsControl also matches DEL and U+0080–U+009F, so those are refused along with
            // the C0 range, except tab, LF and CR.
            if (character is not (Tab or LineFeed or CarriageReturn) && char.IsControl(character))
            {
                return index;
            }
        }

        return null;
    }

    private static ProcedureRefusal DescribeControlCharacter(string text, int index)
    {
        return ProcedureRefusal.For(
            ProcedureRefusalReason.LabelTextControlCharacter,
            LineOf(text, index),
            "U+" + ((int)text[index]).ToString("X4", CultureInfo.InvariantCulture));
    }

    private static int LineOf(string text, int index)
    {
        var line = 1;
        var limit = Math.Min(index, text.Length);

        for (var cursor = 0; cursor < limit; cursor++)
        {
            if (text[cursor] == LineFeed)
            {
                line++;
            }
        }

        return line;
    }

    private static string NormalizeToLineFeed(string text)
    {
        // CRLF is collapsed first and any CR left is then turned into LF, so "a\r\nb\rc" becomes
        // "a\nb\nc".
        return !text.Contains(CarriageReturn)
            ? text
            : text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace(CarriageReturn, LineFeed);
    }
}
