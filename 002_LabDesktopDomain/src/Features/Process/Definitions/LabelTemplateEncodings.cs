/*
 * Maps each label-template encoding to a shared strict Encoding instance and to a display name for
 * refusal messages. Every instance throws instead of substituting characters, so callers can catch
 * the fallback exceptions and report bytes or text the encoding cannot represent.
 */
using System;
using System.Text;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Definitions;

internal static class LabelTemplateEncodings
{
    /// <summary>
    /// No byte-order mark is emitted, and invalid bytes or unencodable characters throw rather than
    /// becoming replacement characters.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
    private static readonly Encoding Latin1 = Encoding.GetEncoding(
        "ISO-8859-1",
        EncoderFallback.ExceptionFallback,
        DecoderFallback.ExceptionFallback);
    private static readonly Encoding Ascii = Encoding.GetEncoding(
        "US-ASCII",
        EncoderFallback.ExceptionFallback,
        DecoderFallback.ExceptionFallback);

    public static Encoding Resolve(LabelTemplateEncoding encoding)
    {
        return encoding switch
        {
            LabelTemplateEncoding.Utf8 => Utf8,
            LabelTemplateEncoding.Latin1 => Latin1,
            LabelTemplateEncoding.Ascii => Ascii,
            _ => throw new ArgumentOutOfRangeException(nameof(encoding), encoding, "Unknown label-template encoding.")
        };
    }

    /// <summary>
    /// Unknown enum values fall back to their ToString text instead of throwing, because this only
    /// feeds messages and may run after Resolve has already accepted the value.
    /// </summary>
    public static string Describe(LabelTemplateEncoding encoding)
    {
        return encoding switch
        {
            LabelTemplateEncoding.Utf8 => "UTF-8",
            LabelTemplateEncoding.Latin1 => "Latin-1",
            LabelTemplateEncoding.Ascii => "ASCII",
            _ => encoding.ToString()
        };
    }
}
