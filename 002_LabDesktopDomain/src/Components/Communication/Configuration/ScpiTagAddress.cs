namespace Lab.Desktop.Domain.Components.Communication.Configuration;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>
/// The address of a tag of a SCPI device: its query, the field of the answer taken and its
/// write command, kept as the parts <c>ask=</c>, <c>field=</c> and <c>write=</c> joined by <c>&amp;</c>.
/// </summary>
/// <remarks>
/// <para>Query and command are coded with <see cref="ScpiText.ToAddressPart"/> and decoded
/// with <see cref="ScpiText.FromAddressPart"/>.</para>
/// <para>Neither query nor command may hold a control character: the command is one
/// instrument program message, and a line feed at its end is what starts the next one.</para>
/// </remarks>
public sealed class ScpiTagAddress
{
    /// <summary>The highest field <see cref="Field"/> may name.</summary>
    public const int MaximumField = 1000;

    /// <summary>The query the tag states, as typed; empty on a write-only tag.</summary>
    public string Query { get; private init; } = string.Empty;

    private ScpiTagAddress()
    {
    }

    /// <summary>The 1-based field of the answer taken for this tag.</summary>
    public int? Field { get; private init; }

    /// <summary>The command sent to write this tag, with its <c>{value…}</c> placeholder; <c>null</c> when none is stated.</summary>
    public string? WriteCommand { get; private init; }

    /// <summary>
    /// Checks what a user typed into a SCPI tag; <see cref="ScpiTagFault.None"/> when it is sound.
    /// </summary>
    public static ScpiTagFault Check(Device device, Tag tag)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(tag);
        return Check(tag.OpcUaType, tag.AccessType, tag.Address, tag.ScpiField, tag.ScpiWriteCommand);
    }

    /// <summary>
    /// Checks the query, field and write command of a SCPI tag.
    /// </summary>
    /// <param name="query">The question of a tag that is read.</param>
    /// <param name="field">The field of a sequence answer taken for it.</param>
    /// <param name="writeCommand">The command sent to write it.</param>
    public static ScpiTagFault Check(OpcUaDataType type, TagAccessType access, string? query, int? field, string? writeCommand)
    {
        // A write-only tag is read never, so its query and field are not checked at all.
        if (access != TagAccessType.WriteOnly)
        {
            var text = query?.Trim() ?? string.Empty;
            if (text.Length == 0)
                return ScpiTagFault.QueryRequired;

            // The query is checked trimmed, as BuildHref stores it, against the same length and
            // character rule as a written command.
            if (text.Length > ScpiText.MaximumCommandLength || !ScpiText.IsInstrumentText(text))
                return ScpiTagFault.QueryInvalid;

            // A null field passes: the whole answer is taken.
            if (field is < 1 or > MaximumField)
                return ScpiTagFault.FieldOutOfRange;
        }

        // A read-write tag runs both checks, and a query fault is reported before any write fault.
        if (access != TagAccessType.ReadOnly)
        {
            // The data type matters here only for the write command: a command without placeholder
            // is allowed only on a Boolean tag.
            var fault = ScpiWriteCommand.Check(writeCommand, type);
            if (fault != ScpiTagFault.None)
                return fault;
        }

        return ScpiTagFault.None;
    }

    /// <summary>
    /// Builds the address parts of a SCPI tag from its query, field and write command.
    /// </summary>
    /// <param name="device">The device the tag belongs to; required but not yet needed.</param>
    /// <param name="tag">The tag; its question, field and write command are taken from it.</param>
    public static string BuildHref(Device device, Tag tag)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(tag);

        var parts = new List<string>();
        // Query and command are trimmed before coding, matching what Check validated.
        var query = tag.Address?.Trim() ?? string.Empty;
        // A write-only tag stores no ask= part even if an address is typed, and an empty query
        // stores neither ask= nor field=.
        if (tag.AccessType != TagAccessType.WriteOnly && query.Length > 0)
        {
            parts.Add("ask=" + ScpiText.ToAddressPart(query));
            // A field is written only with a query; without one it would have nothing to number.
            if (tag.ScpiField is { } field)
                parts.Add("field=" + field.ToString(CultureInfo.InvariantCulture));
        }

        var write = tag.ScpiWriteCommand?.Trim() ?? string.Empty;
        if (tag.AccessType != TagAccessType.ReadOnly && write.Length > 0)
            parts.Add("write=" + ScpiText.ToAddressPart(write));

        // Empty when neither part applies; Parse reads an empty address back as no query, no field
        // and no command.
        return string.Join('&', parts);
    }

    /// <summary>
    /// Reads the address parts of a SCPI tag as <see cref="BuildHref"/> writes them.
    /// </summary>
    /// <param name="href">The address stored, which may be empty.</param>
    /// <exception cref="FormatException"><paramref name="href"/> is not a SCPI tag address.</exception>
    public static ScpiTagAddress Parse(string href)
    {
        var entries = new Dictionary<string, string>(StringComparer.Ordinal);
        // Empty tokens are skipped, so "ask=X&&field=2" reads like "ask=X&field=2".
        foreach (var token in (href?.Trim() ?? string.Empty).Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = token.IndexOf('=', StringComparison.Ordinal);
            // A token with no '=' or with '=' first has no name, which is rejected rather than
            // ignored.
            if (separator <= 0)
                throw new FormatException($"'{token}' is not a part of a SCPI tag address; expected ask=, field= or write=.");

            // A repeated name keeps its last value; unknown names are stored but never read.
            entries[token[..separator]] = token[(separator + 1)..];
        }

        int? field = null;
        if (entries.TryGetValue("field", out var raw))
        {
            // NumberStyles.None rejects signs, spaces and separators, so only plain digits such as
            // "3" pass.
            if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
                || number is < 1 or > MaximumField)
                throw new FormatException($"'{raw}' is not a field of an answer, counted from 1.");

            field = number;
        }

        return new ScpiTagAddress
        {
            Query = entries.TryGetValue("ask", out var question) ? ScpiText.FromAddressPart(question) : string.Empty,
            Field = field,
            WriteCommand = entries.TryGetValue("write", out var command) ? ScpiText.FromAddressPart(command) : null
        };
    }
}

/// <summary>
/// The little the instrument program language demands of the program messages this driver exchanges.
/// </summary>
public static class ScpiText
{
    /// <summary>The longest message sent or received: one command, or one answer read on.</summary>
    public const int MaximumCommandLength = 512;

    /// <summary>
    /// Whether <paramref name="text"/> holds only what one program message may carry:
    /// printable ASCII, space included. A control character is the line feed that
    /// concludes a message, so a tag could smuggle the command of whoever reads it next.
    /// </summary>
    public static bool IsInstrumentText(string? text)
    {
        if (text is null)
            return false;

        // Checked per UTF-16 unit, so any surrogate fails as well.
        foreach (var c in text)
        {
            if (c is < (char)0x20 or > (char)0x7E)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Codes program data for an address: <c>#</c>, <c>%</c> and <c>&amp;</c>, and every
    /// character outside printable ASCII, are written as the percent-coded octets of their UTF-8.
    /// </summary>
    /// <param name="inPath">Whether spaces, <c>/</c> and <c>?</c> are coded as well.</param>
    public static string ToAddressPart(string text, bool inPath = false)
    {
        ArgumentNullException.ThrowIfNull(text);

        var builder = new StringBuilder(text.Length);
        // Four bytes hold the longest UTF-8 encoding of one rune.
        Span<byte> octets = stackalloc byte[4];
        // Runes rather than chars, so a surrogate pair codes as its one 4-octet UTF-8 sequence.
        foreach (var rune in text.EnumerateRunes())
        {
            var value = rune.Value;
            // '&' would split the address part and '%' would be read as an escape on decoding;
            // "a&b" becomes "a%26b".
            var reserved = value is '#' or '%' or '&'
                || (inPath && value is ' ' or '/' or '?');
            if (value is >= 0x20 and <= 0x7E && !reserved)
            {
                builder.Append((char)value);
                continue;
            }

            var octetCount = rune.EncodeToUtf8(octets);
            for (var i = 0; i < octetCount; i++)
                builder.Append('%').Append(octets[i].ToString("X2", CultureInfo.InvariantCulture));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Decodes what <see cref="ToAddressPart"/> coded.
    /// </summary>
    public static string FromAddressPart(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Any percent sequence is undone here, including ones ToAddressPart did not write.
        return Uri.UnescapeDataString(text);
    }
}
