/*
 * Turns the generic-driver settings of a tag into a short address text and back, and applies the
 * parsed address to incoming messages. Check validates the raw tag and device settings and returns
 * the first fault it finds. BuildHref writes an 'ask' or 'listen' verb followed by key=value parts
 * joined with '&'. Parse reads that text into an immutable instance whose properties are set only
 * there. At runtime Accepts decides whether a message belongs to the tag, TryExtract takes the
 * value out of its text, and IsAcknowledgement recognises a write reply, while
 * GenericValueExtraction handles the extraction parts at each step.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

public sealed class GenericTagAddress
{
    /// <summary>
    /// Owner names the tag in the FormatException raised by GenericValueExtraction.Read, and Noun
    /// names the received text in the reasons TryExtract returns.
    /// </summary>
    private const string Owner = "generic tag";
    private const string Noun = "message";

    /// <summary>
    /// Instances are created only by Parse, so every property comes from a parsed address.
    /// </summary>
    private GenericTagAddress()
    {
    }

    public GenericTagMode Mode { get; private init; }
    public GenericMessageFilter Filter { get; private init; }
    /// <summary>
    /// These default to empty arrays, so an address with no send, startsWith or ack part never
    /// holds null bytes.
    /// </summary>
    public byte[] Request { get; private init; } = Array.Empty<byte>();
    public byte[] FilterBytes { get; private init; } = Array.Empty<byte>();
    public Regex? FilterPattern { get; private init; }
    public GenericValueExtraction ValueExtraction { get; private init; } = GenericValueExtraction.WholeText;
    public byte[] Acknowledgement { get; private init; } = Array.Empty<byte>();

    /// <summary>
    /// These pass straight through to ValueExtraction, so callers can read the extraction settings
    /// on the address itself.
    /// </summary>
    public GenericExtraction Extraction => ValueExtraction.Extraction;
    public int Start => ValueExtraction.Start;
    public int Length => ValueExtraction.Length;
    public string Separator => ValueExtraction.Separator;
    public int Field => ValueExtraction.Field;
    public Regex? Pattern => ValueExtraction.Pattern;
    public bool DecimalComma { get; private init; }
    public GenericWriteTemplate? WriteTemplate { get; private init; }

    /// <summary>
    /// Identifies the message filter. Addresses with the same filter kind and the same bytes or
    /// pattern text produce the same key, and every address without a filter shares 'any'. The
    /// Matches case relies on Regex.ToString returning the pattern text.
    /// </summary>
    public string ListenKey => Filter switch
    {
        GenericMessageFilter.StartsWith => "startsWith:" + GenericBytes.ToUriText(FilterBytes),
        GenericMessageFilter.Matches => "matches:" + FilterPattern,
        _ => "any",
    };

    public static readonly TimeSpan PatternTimeout = GenericValueExtraction.PatternTimeout;

    /// <summary>
    /// Resolves defaults from the entities before the full check. A tag with no mode counts as
    /// RequestResponse, and a missing filter or extraction takes the enum default. The fixed
    /// message length applies only when the device ends messages by length.
    /// </summary>
    public static GenericTagFault Check(Device device, Tag tag)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(tag);

        return Check(device.GenericTransport, device.GenericNotation, FixedCharactersOf(device),
            tag.OpcUaType, tag.AccessType, tag.GenericMode ?? GenericTagMode.RequestResponse,
            tag.GenericRequest, tag.GenericFilter.GetValueOrDefault(), tag.GenericFilterText,
            tag.GenericExtraction.GetValueOrDefault(), tag.GenericStart, tag.GenericLength,
            tag.GenericSeparator, tag.GenericField, tag.GenericPattern, tag.GenericWriteTemplate,
            tag.GenericAcknowledgement);
    }

    public static GenericTagFault Check(GenericTransport transport, GenericNotation notation,
                                        int? fixedMessageCharacters, OpcUaDataType type, TagAccessType access,
                                        GenericTagMode mode,
                                        string request, GenericMessageFilter filter, string filterText,
                                        GenericExtraction extraction, int? start, int? length, string separator,
                                        int? field, string pattern,
                                        string writeTemplate, string acknowledgement)
    {
        // Read settings are checked unless the tag is write-only, and they are checked first, so a
        // tag that is broken on both sides reports its read fault.
        if (access is not TagAccessType.WriteOnly)
        {
            GenericTagFault? read = ReadFault(transport, notation, fixedMessageCharacters, mode, request, filter,
                filterText, extraction, start, length, separator, field, pattern);

            if (read is not null) return read.Value;
        }

        if (access is not TagAccessType.ReadOnly)
        {
            // A UDP listener only receives, so no write is allowed over it, whatever the template
            // says.
            if (transport is GenericTransport.UdpListen) return GenericTagFault.WriteOverUdp;

            if (string.IsNullOrEmpty(writeTemplate)) return GenericTagFault.WriteTemplateRequired;

            GenericTagFault templateFault = GenericWriteTemplate.TryParse(writeTemplate, notation, out GenericWriteTemplate template);

            if (templateFault is not GenericTagFault.None) return templateFault;

            // A template with no placeholder is accepted only for a Boolean tag; every other type
            // needs a place for the written value.
            if (template.PlaceholderCount == 0 && type is not OpcUaDataType.Boolean) return GenericTagFault.WriteTemplateNeedsValue;

            // The acknowledgement is optional, but when given it must parse in the device's
            // notation.
            if (!string.IsNullOrEmpty(acknowledgement) && !GenericBytes.TryParse(acknowledgement, notation, out _))
                return GenericTagFault.AcknowledgementUnreadable;
        }

        return GenericTagFault.None;
    }

    /// <summary>
    /// Returns null rather than GenericTagFault.None when the read side is valid. The extraction
    /// check is reached only after the request and filter checks pass.
    /// </summary>
    private static GenericTagFault? ReadFault(GenericTransport transport, GenericNotation notation, int? fixedMessageCharacters,
                                              GenericTagMode mode,
                                              string request, GenericMessageFilter filter, string filterText,
                                              GenericExtraction extraction, int? start, int? length, string separator,
                                              int? field, string pattern)
    {
        if (mode is GenericTagMode.RequestResponse)
        {
            if (transport is GenericTransport.UdpListen) return GenericTagFault.RequestOverUdp;

            if (string.IsNullOrEmpty(request)) return GenericTagFault.RequestRequired;

            if (!GenericBytes.TryParse(request, notation, out byte[] requestBytes)) return GenericTagFault.RequestUnreadable;

            // Text that parses but yields no bytes counts the same as a missing request.
            if (requestBytes.Length == 0) return GenericTagFault.RequestRequired;
        }

        // Any, and any other filter value, needs no text; only the two kinds below are checked.
        switch (filter)
        {
            case GenericMessageFilter.StartsWith:
                if (string.IsNullOrEmpty(filterText)) return GenericTagFault.FilterTextRequired;

                if (!GenericBytes.TryParse(filterText, notation, out byte[] bytes) || bytes.Length == 0)
                    return GenericTagFault.FilterTextUnreadable;

                break;

            case GenericMessageFilter.Matches:
                if (string.IsNullOrEmpty(filterText)) return GenericTagFault.FilterTextRequired;

                // Uses the same Compile that Parse uses, so a pattern that passes here also
                // compiles there.
                if (Compile(filterText) is null) return GenericTagFault.FilterPatternInvalid;

                break;
        }

        return GenericValueExtraction.Fault(notation, fixedMessageCharacters, extraction, start, length,
            separator, field, pattern);
    }

    /// <summary>
    /// Returns null unless messages have a fixed length, and a null turns off the
    /// position-inside-message check in GenericValueExtraction.Fault.
    /// </summary>
    private static int? FixedCharactersOf(Device device)
    {
        if (device.GenericMessageEnd is not GenericMessageEnd.FixedLength) return null;

        return GenericEndpoint.FixedMessageCharactersOf(device.GenericMessageLength, device.GenericChecksum,
            device.GenericChecksumFormat, device.GenericChecksumSkipLast);
    }

    /// <summary>
    /// Builds the address without validating it: a setting that is empty or does not parse is left
    /// out, not reported, so faults surface only through Check. For example, a listen tag with no
    /// filter and whole-message extraction yields just 'listen'.
    /// </summary>
    public static string BuildHref(Device device, Tag tag)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(tag);

        GenericNotation notation = device.GenericNotation;
        GenericTagMode mode = tag.GenericMode ?? GenericTagMode.RequestResponse;
        var parts = new List<string>();

        // A listen tag never gets a send part, even if a request is stored.
        if (mode is GenericTagMode.RequestResponse && TryBytes(tag.GenericRequest, notation, out byte[] request))
            parts.Add("send=" + GenericBytes.ToUriText(request));

        switch (tag.GenericFilter.GetValueOrDefault())
        {
            case GenericMessageFilter.StartsWith:
                if (TryBytes(tag.GenericFilterText, notation, out byte[] filterBytes))
                    parts.Add("startsWith=" + GenericBytes.ToUriText(filterBytes));

                break;

            case GenericMessageFilter.Matches:
                // The pattern text is escaped but not compiled, so an invalid pattern is still
                // written and later makes Parse throw.
                if (!string.IsNullOrEmpty(tag.GenericFilterText))
                    parts.Add("matches=" + GenericWriteTemplate.EscapeText(tag.GenericFilterText));

                break;
        }

        GenericValueExtraction.AppendHref(parts, notation, tag.GenericExtraction.GetValueOrDefault(),
            tag.GenericStart, tag.GenericLength, tag.GenericSeparator, tag.GenericField, tag.GenericPattern);

        if (tag.GenericDecimalComma == true) parts.Add("comma=1");

        // Read-only tags get no write part, and a template that fails to parse drops both the
        // write and the ack parts.
        if (tag.AccessType is not TagAccessType.ReadOnly &&
            GenericWriteTemplate.TryParse(tag.GenericWriteTemplate, notation, out GenericWriteTemplate template) is GenericTagFault.None)
        {
            parts.Add("write=" + template.ToAddressText());

            if (TryBytes(tag.GenericAcknowledgement, notation, out byte[] ack))
                parts.Add("ack=" + GenericBytes.ToUriText(ack));
        }

        string verb = mode is GenericTagMode.Listen ? "listen" : "ask";

        return parts.Count is 0 ? verb : verb + "?" + string.Join('&', parts);
    }

    /// <summary>
    /// Leading and trailing whitespace is trimmed, and null or empty text gives an empty verb,
    /// which throws. 'ask' alone gives RequestResponse with no request, filter Any and
    /// whole-message extraction.
    /// </summary>
    public static GenericTagAddress Parse(string? href)
    {
        string text = href?.Trim() ?? string.Empty;
        int question = text.IndexOf('?');
        string verb = question < 0 ? text : text[..question];

        GenericTagMode mode = verb switch
        {
            "ask" => GenericTagMode.RequestResponse,
            "listen" => GenericTagMode.Listen,
            _ => throw new FormatException($"'{verb}' is not how a tag of the generic driver reads; expected ask or listen."),
        };

        var values = new Dictionary<string, string>(StringComparer.Ordinal);

        if (question >= 0)
        {
            // Empty pieces, such as one after a trailing '&', are skipped. A repeated key keeps
            // its last value, and keys this method does not read are ignored.
            foreach (string part in text[(question + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = part.IndexOf('=');

                // A test of equals <= 0 rejects both a part without '=' and a part with an empty
                // key; the value itself may be empty.
                if (equals <= 0) throw new FormatException($"'{part}' is not a part of a generic tag address.");

                values[part[..equals]] = part[(equals + 1)..];
            }
        }

        GenericMessageFilter filter = GenericMessageFilter.Any;
        byte[] filterBytes = Array.Empty<byte>();
        Regex? filterPattern = null;

        // When both startsWith and matches are present, startsWith wins and matches is ignored.
        if (values.TryGetValue("startsWith", out string? startsWith))
        {
            filter = GenericMessageFilter.StartsWith;
            filterBytes = Bytes(startsWith);
        }
        else if (values.TryGetValue("matches", out string? matches))
        {
            filter = GenericMessageFilter.Matches;
            // The text is unescaped with Uri.UnescapeDataString and must compile. This is why
            // Accepts can count on FilterPattern being set whenever Filter is Matches.
            filterPattern = Compile(Uri.UnescapeDataString(matches)) ?? throw new FormatException($"'{matches}' is not a regular expression.");
        }

        GenericValueExtraction extraction = GenericValueExtraction.Read(values, Owner);

        // An ask address without a send part is not rejected here; it ends up with an empty
        // Request. DecimalComma is true only for the exact value '1'.
        return new GenericTagAddress
        {
            Mode = mode,
            Request = values.TryGetValue("send", out string? send) ? Bytes(send) : Array.Empty<byte>(),
            Filter = filter,
            FilterBytes = filterBytes,
            FilterPattern = filterPattern,
            ValueExtraction = extraction,
            DecimalComma = values.TryGetValue("comma", out string? comma) && comma is "1",
            WriteTemplate = values.TryGetValue("write", out string? write) ? GenericWriteTemplate.FromAddressText(write) : null,
            Acknowledgement = values.TryGetValue("ack", out string? ack) ? Bytes(ack) : Array.Empty<byte>(),
        };
    }

    /// <summary>
    /// Only the Matches filter uses the text argument; StartsWith compares raw bytes.
    /// </summary>
    public bool Accepts(ReadOnlySpan<byte> message, string text)
    {
        return Filter switch
        {
            GenericMessageFilter.StartsWith => message.StartsWith(FilterBytes),
            GenericMessageFilter.Matches => SafeIsMatch(FilterPattern!, text),
            _ => true,
        };
    }

    public bool TryExtract(string message, out string value, out string reason)
    {
        return ValueExtraction.TryExtract(message, Noun, out value, out reason);
    }

    /// <summary>
    /// An empty Acknowledgement matches every message, because any span starts with an empty span.
    /// </summary>
    public bool IsAcknowledgement(ReadOnlySpan<byte> message) => message.StartsWith(Acknowledgement);

    public static Regex? Compile(string pattern) => GenericValueExtraction.Compile(pattern);

    /// <summary>
    /// Patterns carry a 250 ms match timeout. A timeout counts as no match, so a slow pattern drops
    /// the message instead of throwing.
    /// </summary>
    private static bool SafeIsMatch(Regex pattern, string text)
    {
        try
        {
            return pattern.IsMatch(text);
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true only for non-empty text that parses to at least one byte; otherwise bytes stays
    /// empty and the caller skips the part.
    /// </summary>
    private static bool TryBytes(string? typed, GenericNotation notation, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();

        return !string.IsNullOrEmpty(typed) && GenericBytes.TryParse(typed, notation, out bytes) && bytes.Length > 0;
    }

    /// <summary>
    /// Throws FormatException when the address form does not decode, so Parse fails on a bad send,
    /// startsWith or ack value.
    /// </summary>
    private static byte[] Bytes(string text)
    {
        return GenericBytes.TryFromUriText(text, out byte[] bytes)
            ? bytes
            : throw new FormatException($"'{text}' is not bytes.");
    }
}
