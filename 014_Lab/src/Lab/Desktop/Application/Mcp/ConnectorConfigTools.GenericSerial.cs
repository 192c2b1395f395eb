/*
 * Handles the GenericSerialTcp side of the catalog tools: it applies a tag's driver-specific
 * fields from a tool call, turns a validation fault into an Error payload, and renders device and
 * tag summaries, besides listing MQTT brokers. ApplyGenericTagFields parses the enum arguments
 * first and returns before touching the tag if one fails. It then copies every supplied field onto
 * the tag, fills the listen mode for UDP devices and asks GenericTagAddress.Check about the merged
 * result. A fault goes to GenericTagFaultError, which uses NotationHint for byte text. Both
 * summaries return null for drivers other than GenericSerialTcp.
 */
namespace Lab.Desktop.Application.Mcp;

using System.ComponentModel;
using System.Text.Json;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using ModelContextProtocol.Server;

/// <summary>
/// The catalog tools of the GenericSerialTcp driver. Its device carries the end of a
/// message, the checksum and how long the line may be silent; its tag carries how a value is
/// asked for and picked out of the reply.
/// </summary>
public sealed partial class ConnectorConfigTools
{
    /// <summary>
    /// Assigns the GenericSerialTcp tag fields present on the call to <paramref name="target"/> and
    /// returns null, or the Error payload naming the first field out of range and how to fix it. The
    /// checks stop at the method's own parameters: the extraction, the device's message shape, the tag's
    /// access and which function call fits use Configuration.GenericTagAddress, the rules the driver
    /// enforces, so the server saves a tag the device cannot use no more than one the driver rejects.
    /// </summary>
    private static object? ApplyGenericTagFields(
        Device owner,
        Tag target,
        string? tagMode,
        string? request,
        string? messageFilter,
        string? messageFilterText,
        string? valueExtraction,
        int? valueStart,
        int? valueLength,
        string? valueSeparator,
        int? valueField,
        string? valuePattern,
        bool? decimalComma,
        string? writeTemplate,
        string? writeAcknowledgement)
    {
        // True when the call carries any GenericSerialTcp field. It is needed only on the
        // other-driver branch, where a call carrying none of these fields must pass through as
        // null rather than fail.
        var mentioned = tagMode is not null || request is not null || messageFilter is not null ||
                        messageFilterText is not null || valueExtraction is not null ||
                        valueStart is not null || valueLength is not null || valueSeparator is not null ||
                        valueField is not null || valuePattern is not null || decimalComma is not null ||
                        writeTemplate is not null || writeAcknowledgement is not null;

        // For any other driver the tag is never modified: the result is an error if a field was
        // given, otherwise null so that ordinary tag calls proceed.
        if (owner.DriverKind is not DriverKind.GenericSerialTcp)
        {
            return mentioned
                ? Error("tagMode, request, messageFilter, messageFilterText, valueExtraction, valueStart, valueLength, valueSeparator, valueField, valuePattern, decimalComma, writeTemplate and writeAcknowledgement apply only to GenericSerialTcp tags.", "Remove them; call driver_capabilities for how this driver's tags are addressed.")
                : null;
        }

        // The three parses run in order (tagMode, messageFilter, valueExtraction) and
        // short-circuit, so only the first unparsable enum is reported. They run before any
        // assignment, so a bad value leaves the tag exactly as it was.
        if (!TryParseOptional<GenericTagMode>(tagMode, out var parsedTagMode, out var fail) ||
            !TryParseOptional<GenericMessageFilter>(messageFilter, out var parsedMessageFilter, out fail) ||
            !TryParseOptional<GenericExtraction>(valueExtraction, out var parsedExtraction, out fail))
        {
            // fail is the out value from the parse that returned false; no field of target has
            // changed yet.
            return fail;
        }

        // A null argument means "leave the stored value as it is", so a call can change one field
        // without restating the others.
        if (parsedTagMode is not null) { target.GenericMode = parsedTagMode; }
        // For strings an empty value clears the field: request='' stores null, while an omitted
        // request keeps the previous one. The same rule holds for filter text, separator, pattern,
        // template and acknowledgement below.
        if (request is not null) { target.GenericRequest = request.Length == 0 ? null : request; }
        if (parsedMessageFilter is not null) { target.GenericFilter = parsedMessageFilter; }
        if (messageFilterText is not null) { target.GenericFilterText = messageFilterText.Length == 0 ? null : messageFilterText; }
        if (parsedExtraction is not null) { target.GenericExtraction = parsedExtraction; }
        // Numbers are stored without a range check here; a valueStart of 0 under FixedPosition is
        // caught by GenericTagAddress.Check and reported as StartOutOfRange.
        if (valueStart is not null) { target.GenericStart = valueStart; }
        if (valueLength is not null) { target.GenericLength = valueLength; }
        if (valueSeparator is not null) { target.GenericSeparator = valueSeparator.Length == 0 ? null : valueSeparator; }
        if (valueField is not null) { target.GenericField = valueField; }
        if (valuePattern is not null) { target.GenericPattern = valuePattern.Length == 0 ? null : valuePattern; }
        // Only true is stored; decimalComma=false stores null. Unset and false therefore read the
        // same, and GenericTagSummary compares with true for that reason.
        if (decimalComma is not null) { target.GenericDecimalComma = decimalComma.Value ? true : null; }
        if (writeTemplate is not null) { target.GenericWriteTemplate = writeTemplate.Length == 0 ? null : writeTemplate; }
        if (writeAcknowledgement is not null) { target.GenericAcknowledgement = writeAcknowledgement.Length == 0 ? null : writeAcknowledgement; }

        // A device listening on UDP sends nothing, so a tag given no tagMode and holding none listens.
        if (owner.GenericTransport is GenericTransport.UdpListen && tagMode is null)
        {
            target.GenericMode ??= GenericTagMode.Listen;
        }

        // Check sees the merged tag, stored values plus this call's changes. When it reports a
        // fault, target still holds the assigned values, and the error payload is what comes back
        // to the caller.
        var fault = GenericTagAddress.Check(owner, target);
        // None maps to null, the same "no error" result the other-driver branch gives, so the
        // caller tests one way for success.
        return fault is GenericTagFault.None ? null : GenericTagFaultError(owner, target, fault);
    }

    /// <summary>
    /// The Error payload naming <paramref name="fault"/> on <paramref name="tag"/> and how the
    /// model can correct the tag, in the device's own notation.
    /// </summary>
    private static object GenericTagFaultError(Device owner, Tag tag, GenericTagFault fault)
    {
        // One arm per known fault, each giving the problem and the fix as two Error arguments.
        // Faults about byte text (request, filter text, separator, template, acknowledgement) take
        // their fix from NotationHint for the device's notation. The discard arm reports the
        // fault's enum name for any value not listed. In the interpolated strings {{value}} prints
        // the literal {value} placeholder the template must contain.
        return fault switch
        {
            GenericTagFault.RequestRequired =>
                Error("tagMode is RequestResponse and no request is given.",
                      "Pass request, the bytes the station sends, e.g. request='01RD\\r', or tagMode=Listen."),

            GenericTagFault.RequestUnreadable =>
                Error($"request '{tag.GenericRequest}' is not bytes in the device's notation {owner.GenericNotation}.",
                      NotationHint(owner.GenericNotation)),

            GenericTagFault.RequestOverUdp =>
                Error("The device listens on UDP and sends nothing, so a tag cannot send a request.",
                      "Pass tagMode=Listen."),

            GenericTagFault.FilterTextRequired =>
                Error($"messageFilter is {tag.GenericFilter} and no messageFilterText is given.",
                      "Pass the bytes the messages start with (StartsWith) or the regular expression they match (Matches), or messageFilter=Any."),

            GenericTagFault.FilterTextUnreadable =>
                Error($"messageFilterText '{tag.GenericFilterText}' is not bytes in the device's notation {owner.GenericNotation}.",
                      NotationHint(owner.GenericNotation)),

            GenericTagFault.FilterPatternInvalid =>
                Error($"messageFilterText '{tag.GenericFilterText}' is not a .NET regular expression.",
                      "Correct the expression; it is matched against the message as text."),

            GenericTagFault.StartOutOfRange =>
                Error("valueExtraction is FixedPosition and valueStart is missing or below 1.",
                      "Pass valueStart, the first character of the value counted from 1."),

            GenericTagFault.LengthOutOfRange =>
                Error("valueExtraction is FixedPosition and valueLength is missing or below 1.",
                      "Pass valueLength, how many characters the value takes."),

            GenericTagFault.PositionOutsideMessage =>
                Error("valueStart and valueLength reach past the end of a message of the device's fixed length.",
                      $"A message offers {GenericEndpoint.FixedMessageCharactersOf(owner.GenericMessageLength, owner.GenericChecksum, owner.GenericChecksumFormat, owner.GenericChecksumSkipLast)} characters once the checksum is set aside."),

            GenericTagFault.SeparatorRequired =>
                Error("valueExtraction is Separator and no valueSeparator is given.",
                      "Pass valueSeparator, e.g. ',' or ';', and valueField."),

            GenericTagFault.SeparatorUnreadable =>
                Error($"valueSeparator '{tag.GenericSeparator}' is not bytes in the device's notation {owner.GenericNotation}.",
                      NotationHint(owner.GenericNotation)),

            GenericTagFault.FieldOutOfRange =>
                Error("valueExtraction is Separator and valueField is missing or below 1.",
                      "Pass valueField, which field is the value, counted from 1."),

            GenericTagFault.PatternRequired =>
                Error("valueExtraction is RegularExpression and no valuePattern is given.",
                      "Pass valuePattern with exactly one capture group, e.g. ([-+]?\\d+\\.\\d+)."),

            GenericTagFault.PatternInvalid =>
                Error($"valuePattern '{tag.GenericPattern}' is not a .NET regular expression.",
                      "Correct the expression."),

            GenericTagFault.PatternNeedsOneGroup =>
                Error($"valuePattern '{tag.GenericPattern}' does not have exactly one capture group.",
                      "Keep one group in parentheses around the value and write any other grouping as (?:...)."),

            GenericTagFault.WriteTemplateRequired =>
                Error("The tag is written (accessType WriteOnly or ReadAndWrite) and no writeTemplate is given.",
                      "Pass writeTemplate with {value} where the value goes, e.g. 'SP {value}\\r', or accessType=ReadOnly."),

            GenericTagFault.WriteTemplateUnreadable =>
                Error($"writeTemplate '{tag.GenericWriteTemplate}' is not bytes in the device's notation {owner.GenericNotation} around {{value}}.",
                      NotationHint(owner.GenericNotation)),

            GenericTagFault.WriteTemplateNeedsValue =>
                Error($"writeTemplate '{tag.GenericWriteTemplate}' does not hold {{value}}, so the written value would never be sent.",
                      "Put {value}, or {value:FORMAT} with a .NET number format, where the value goes. Only a Boolean tag may send a fixed command without {value}."),

            GenericTagFault.WriteFormatInvalid =>
                Error($"writeTemplate '{tag.GenericWriteTemplate}' has a format that does not format a number.",
                      "Use a .NET numeric format such as 0.00, 000.0 or F1 after 'value:'."),

            GenericTagFault.WriteOverUdp =>
                Error("The device listens on UDP and sends nothing, so its tags are read only.",
                      "Pass accessType=ReadOnly."),

            GenericTagFault.AcknowledgementUnreadable =>
                Error($"writeAcknowledgement '{tag.GenericAcknowledgement}' is not bytes in the device's notation {owner.GenericNotation}.",
                      NotationHint(owner.GenericNotation)),

            _ => Error($"The tag cannot be saved: {fault}.",
                       "Call driver_capabilities for the GenericSerialTcp tag fields.")
        };
    }

    /// <summary>
    /// The sentence that tells the model how its byte text should be written, named by the
    /// device's notation, so a rejected request, filter text, separator, template or
    /// acknowledgement can be corrected on the next try.
    /// </summary>
    private static string NotationHint(GenericNotation notation)
    {
        // Only Hex gets the hex sentence; every other notation value receives the Text sentence.
        return notation == GenericNotation.Hex
            ? "In Hex notation write two hex digits per byte, spaces optional: 02 30 31 0D."
            : "In Text notation write printable characters as themselves and \\r \\n \\t \\\\ or \\xNN (two hex digits) for any other byte; a character above U+00FF is not a byte.";
    }

    /// <summary>
    /// The GenericSerialTcp fields of one device, which the default device rendering lacks, or
    /// null for any other driver.
    /// </summary>
    private static object? GenericDeviceSummary(Device device)
    {
        // A null result marks the device as having no GenericSerialTcp fields to show.
        if (device.DriverKind is not DriverKind.GenericSerialTcp)
        {
            return null;
        }

        // Enum settings are rendered by their member names, so the model reads and passes back the
        // same words the tools parse.
        var transport = device.GenericTransport.ToString();
        var notation = device.GenericNotation.ToString();
        var messageEnd = device.GenericMessageEnd.ToString();
        // The start marker and, further down, the response and silence timeouts are shown whatever
        // the message end is.
        var startMarker = device.GenericStartMarker;
        // Only the setting that belongs to the chosen message end is shown. With
        // messageEnd=Terminator, terminator carries the stored value while messageLength and
        // silenceGapMs are null, even if values remain stored for them.
        var terminator = device.GenericMessageEnd == GenericMessageEnd.Terminator ? device.GenericTerminator : null;
        var messageLength = device.GenericMessageEnd == GenericMessageEnd.FixedLength ? device.GenericMessageLength : (int?)null;
        var silenceGap = device.GenericMessageEnd == GenericMessageEnd.SilenceGap ? device.GenericSilenceGapMs : (int?)null;
        var responseTimeout = device.GenericResponseTimeoutMs;
        var checksum = device.GenericChecksum.ToString();
        // With checksum None, its format, placement and skip counts show as null, so stored but
        // unused checksum settings do not appear.
        var checksumFormat = device.GenericChecksum == GenericChecksumKind.None ? null : device.GenericChecksumFormat.ToString();
        var checksumPlacement = device.GenericChecksum == GenericChecksumKind.None ? null : device.GenericChecksumPlacement.ToString();
        // The skip counts are cast to int? so that the conditional can yield null when there is no
        // checksum.
        var checksumSkipFirst = device.GenericChecksum != GenericChecksumKind.None ? device.GenericChecksumSkipFirst : (int?)null;
        var checksumSkipLast = device.GenericChecksum != GenericChecksumKind.None ? device.GenericChecksumSkipLast : (int?)null;
        var silenceTimeout = device.GenericSilenceTimeoutSeconds;

        // The renamed members carry their unit (Ms, Seconds) in the name the model reads; the
        // other members keep their local names.
        return new
        {
            transport,
            notation,
            messageEnd,
            startMarker,
            terminator,
            messageLength,
            silenceGapMs = silenceGap,
            responseTimeoutMs = responseTimeout,
            checksum,
            checksumFormat,
            checksumPlacement,
            checksumSkipFirst,
            checksumSkipLast,
            silenceTimeoutSeconds = silenceTimeout
        };
    }

    /// <summary>
    /// The GenericSerialTcp fields of one tag, which the default tag rendering lacks, or null
    /// for any other driver.
    /// </summary>
    private static object? GenericTagSummary(Device device, Tag tag)
    {
        // As for devices, a null result means the tag has no GenericSerialTcp fields.
        if (device.DriverKind is not DriverKind.GenericSerialTcp)
        {
            return null;
        }

        // GetValueOrDefault shows an unset mode, filter or extraction as the enum's default member
        // rather than null, so these three fields always hold a name.
        var tagMode = tag.GenericMode.GetValueOrDefault().ToString();
        var request = tag.GenericRequest;
        var messageFilter = tag.GenericFilter.GetValueOrDefault().ToString();
        var messageFilterText = tag.GenericFilterText;
        var valueExtraction = tag.GenericExtraction.GetValueOrDefault().ToString();
        var valueStart = tag.GenericStart;
        var valueLength = tag.GenericLength;
        var valueSeparator = tag.GenericSeparator;
        var valueField = tag.GenericField;
        var valuePattern = tag.GenericPattern;
        // Null and false both render as false, matching ApplyGenericTagFields, which stores false
        // as null.
        var decimalComma = tag.GenericDecimalComma == true;
        var writeTemplate = tag.GenericWriteTemplate;
        var writeAcknowledgement = tag.GenericAcknowledgement;

        return new
        {
            tagMode,
            request,
            messageFilter,
            messageFilterText,
            valueExtraction,
            valueStart,
            valueLength,
            valueSeparator,
            valueField,
            valuePattern,
            decimalComma,
            writeTemplate,
            writeAcknowledgement
        };
    }

    /// <summary>
    /// The tool is marked read-only and idempotent with a closed world: it reads only persisted
    /// brokers and changes nothing, so calling it again is harmless.
    /// </summary>
    [McpServerTool(Name = "mqtt_broker_list", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [System.ComponentModel.Description("Lists every persisted MQTT broker, including disabled and empty ones, with where it answers, its transport, sign-in user name (never the password: hasPassword says whether one is stored), client id, keep-alive and how many devices ride it. Use the stable id as mqttBrokerId in device_upsert and device_discover; the friendly name may change without breaking those references.")]
    public async Task<object> MqttBrokerList(CancellationToken cancellationToken = default)
    {
        // Every persisted broker is loaded, including disabled ones and those with no devices; the
        // per-broker shape, which holds hasPassword instead of the password, comes from
        // MqttBrokerSummary.
        var brokers = await LoadMqttBrokersAsync(cancellationToken).ConfigureAwait(false);
        // count is the number of brokers loaded. Items are sorted by name without regard to case,
        // and brokers whose names tie keep their load order because OrderBy is stable.
        return new
        {
            count = brokers.Count,
            items = brokers.OrderBy(broker => broker.Name, StringComparer.OrdinalIgnoreCase).Select(MqttBrokerSummary).ToArray()
        };
    }
}
