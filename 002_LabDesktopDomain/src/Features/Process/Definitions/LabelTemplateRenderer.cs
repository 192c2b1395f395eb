/*
 * Finds `{{NAME}}` markers in raw template bytes and renders a template by swapping each marker
 * for its encoded value. Both public methods scan with FindNextOpening and parse each match with
 * ReadMarker, which throws a refusal for any malformed marker. Render first requires the supplied
 * names to match the template's marker set exactly. It then copies the bytes between markers
 * unchanged and encodes only the values, so the rest of the template keeps its bytes whatever
 * encoding is chosen. Nothing is returned until every marker has been parsed and every value
 * checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Definitions;

public static class LabelTemplateRenderer
{
    private const byte OpeningBrace = (byte)'{';
    private const byte ClosingBrace = (byte)'}';
    /// <summary>
    /// A name may be at most 64 bytes long, counted between the braces.
    /// </summary>
    private const int MaximumMarkerNameLength = 64;

    /// <summary>
    /// Returns each distinct marker name once, in order of first appearance, compared ordinally. A
    /// template with no `{{` returns an empty list, and any malformed marker throws.
    /// </summary>
    public static IReadOnlyList<string> ExtractMarkers(ReadOnlyMemory<byte> template)
    {
        var bytes = template.Span;
        List<string> markers = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        var cursor = 0;

        while (true)
        {
            var opening = FindNextOpening(bytes, cursor);

            if (opening < 0)
            {
                return markers;
            }

            // ReadMarker moves cursor past the closing `}}`, so the next search starts after this
            // marker.
            var marker = ReadMarker(bytes, opening, out cursor);

            if (seen.Add(marker))
            {
                markers.Add(marker);
            }
        }
    }

    /// <summary>
    /// Example: template `A{{NAME}}B` with NAME = "x". The marker opens at offset 1 and ends at 9,
    /// so the output is "A", then "x" encoded, then "B".
    /// </summary>
    public static byte[] Render(
        ReadOnlyMemory<byte> template,
        IReadOnlyDictionary<string, string> values,
        LabelTemplateEncoding encoding)
    {
        ArgumentNullException.ThrowIfNull(values);
        var markers = ExtractMarkers(template);
        var markerSet = markers.ToHashSet(StringComparer.Ordinal);
        // Values are re-keyed with ordinal comparison, so lookups agree with the ordinal marker
        // set whatever comparer the caller's dictionary uses.
        Dictionary<string, string> supplied = new(StringComparer.Ordinal);

        foreach (var (name, value) in values)
        {
            if (!supplied.TryAdd(name, value))
            {
                throw new ArgumentException(
                    $"Marker value '{name}' was supplied more than once.",
                    nameof(values));
            }
        }

        // Example: markers {A, B} and values {A, C} give missing "B" and surplus "C", and both
        // lists go into one refusal.
        var missing = markers.Where(marker => !supplied.ContainsKey(marker)).ToArray();
        var surplus = supplied.Keys.Where(key => !markerSet.Contains(key)).ToArray();

        if (missing.Length > 0 || surplus.Length > 0)
        {
            throw new ProcessInputRefusalException(
                ProcedureRefusal.For(
                    ProcedureRefusalReason.LabelMarkerSetMismatch,
                    NameList(missing),
                    NameList(surplus)),
                nameof(values));
        }

        var output = LabelTemplateEncodings.Resolve(encoding);
        var bytes = template.Span;
        using MemoryStream rendered = new(template.Length);
        var copied = 0;
        var cursor = 0;

        while (true)
        {
            var opening = FindNextOpening(bytes, cursor);

            if (opening < 0)
            {
                break;
            }

            var marker = ReadMarker(bytes, opening, out var markerEnd);
            // Copies the literal bytes from the end of the previous marker up to this one, without
            // re-encoding them.
            rendered.Write(bytes[copied..opening]);
            var value = supplied[marker];
            // Values may not contain control characters (even tab or newline), `^` or `~`; this is
            // checked before encoding.
            var unwritable = LabelTemplateText.FindUnwritableCharacter(value);

            if (unwritable is not null)
            {
                throw new ProcessInputRefusalException(
                    ProcedureRefusal.For(
                        ProcedureRefusalReason.LabelValueNotPrintable,
                        marker,
                        unwritable),
                    nameof(values));
            }

            try
            {
                // The strict encoding throws for any character it cannot represent, such as
                // non-Latin text under ASCII.
                rendered.Write(output.GetBytes(value));
            }
            catch (EncoderFallbackException exception)
            {
                throw new ProcessInputRefusalException(
                    ProcedureRefusal.For(
                        ProcedureRefusalReason.LabelValueNotEncodable,
                        marker,
                        LabelTemplateEncodings.Describe(encoding)),
                    nameof(values),
                    exception);
            }

            // copied and cursor both move past `}}`, so the marker bytes are never written to the
            // output.
            copied = markerEnd;
            cursor = markerEnd;
        }

        // Writes whatever follows the last marker, or the whole template if it has none.
        rendered.Write(bytes[copied..]);

        return rendered.ToArray();
    }

    /// <summary>
    /// "-" stands for an empty list, so the refusal always has text in both slots.
    /// </summary>
    private static string NameList(IReadOnlyCollection<string> names)
    {
        return names.Count == 0 ? "-" : string.Join(", ", names);
    }

    /// <summary>
    /// Stops one byte before the end so index + 1 stays in range. A single `{`, or a `{` as the
    /// last byte, is left as literal data.
    /// </summary>
    private static int FindNextOpening(ReadOnlySpan<byte> bytes, int start)
    {
        for (var index = start; index < bytes.Length - 1; index++)
        {
            if (bytes[index] == OpeningBrace && bytes[index + 1] == OpeningBrace)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// On success, endOffset is the offset just after the closing `}}`. Errors report
    /// openingOffset, the position of the first `{`.
    /// </summary>
    private static string ReadMarker(ReadOnlySpan<byte> bytes, int openingOffset, out int endOffset)
    {
        var nameStart = openingOffset + 2;

        // The first name byte must be A–Z, so `{{` at the very end, `{{a}}` or `{{{` are refused.
        if (nameStart >= bytes.Length || !IsUppercaseAscii(bytes[nameStart]))
        {
            throw new ProcessInputRefusalException(
                ProcedureRefusal.For(ProcedureRefusalReason.LabelMarkerNameStart, openingOffset),
                "template");
        }

        for (var cursor = nameStart + 1; cursor < bytes.Length; cursor++)
        {
            if (bytes[cursor] == ClosingBrace)
            {
                // A single `}` inside the name, not followed by another `}`, is refused as a bad
                // end rather than read as literal text.
                if (cursor + 1 < bytes.Length && bytes[cursor + 1] == ClosingBrace)
                {
                    var length = cursor - nameStart;

                    if (length > MaximumMarkerNameLength)
                    {
                        throw new ProcessInputRefusalException(
                            ProcedureRefusal.For(ProcedureRefusalReason.LabelMarkerNameTooLong, openingOffset),
                            "template");
                    }

                    endOffset = cursor + 2;

                    // The name bytes have all passed the A–Z, 0–9 and _ checks, so ASCII decoding
                    // gives exactly those characters.
                    return Encoding.ASCII.GetString(bytes.Slice(nameStart, length));
                }

                throw new ProcessInputRefusalException(
                    ProcedureRefusal.For(ProcedureRefusalReason.LabelMarkerBadEnd, openingOffset),
                    "template");
            }

            // Refuses as soon as the 65th name byte is not a closing brace, so the scan never runs
            // far past the limit.
            if (cursor - nameStart >= MaximumMarkerNameLength)
            {
                throw new ProcessInputRefusalException(
                    ProcedureRefusal.For(ProcedureRefusalReason.LabelMarkerNameTooLong, openingOffset),
                    "template");
            }

            if (!IsMarkerNameContinuation(bytes[cursor]))
            {
                throw new ProcessInputRefusalException(
                    ProcedureRefusal.For(ProcedureRefusalReason.LabelMarkerNameCharacters, openingOffset),
                    "template");
            }
        }

        // Reached when the bytes run out before a `}}`, as in `{{NAME` or `{{NAME}`.
        throw new ProcessInputRefusalException(
            ProcedureRefusal.For(ProcedureRefusalReason.LabelMarkerNotClosed, openingOffset),
            "template");
    }

    private static bool IsUppercaseAscii(byte value)
    {
        return value is >= (byte)'A' and <= (byte)'Z';
    }

    private static bool IsMarkerNameContinuation(byte value)
    {
        // Continuation bytes may be A–Z, 0–9 or underscore; digits and underscore cannot start a
        // name.
        return IsUppercaseAscii(value) || value is >= (byte)'0' and <= (byte)'9' or (byte)'_';
    }
}
