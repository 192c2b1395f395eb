/*
 * Covers two drivers in the MCP connector-configuration tools: it turns Fluke NetDAQ tag-address
 * faults into refusals, builds NetDAQ device and tag summaries, describes the GenericSerialTcp
 * driver and its serial lines to clients, and applies GenericSerialTcp device fields from a call.
 * ApplyGenericDeviceFields works in a fixed order. It refuses other drivers, parses every enum
 * argument, enforces the transport rule and converts the notation through ConvertNotation. It then
 * assigns the remaining fields and checks the finished device with DeviceChecks.CheckDevice.
 * GenericDeviceFaultError names the fault that check reports.
 */
using System.Text.Json;
using App.Mqtt;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using ModelContextProtocol.Server;

namespace Lab.Desktop.Application.Mcp;

public sealed partial class ConnectorConfigTools
{
    /// <summary>
    /// Maps each NetDaqTagFault to an Error(message, hint) pair. point can be null, for example
    /// when the address did not parse, so every use of it goes through ?. and the type and access
    /// branches fall back to the Analog kind when they list the allowed values. Channels follow the
    /// message's rule: 1-20 on a NetDAQ, or module then two-digit channel on a 2680 Series, so 305
    /// is module 3, channel 05. The last arm answers every fault not listed above, and its message
    /// treats it as an access-type refusal.
    /// </summary>
    private static object NetDaqTagRefusal(Domain.Components.Communication.Entities.Tag tag, Domain.Components.Communication.Primitives.NetDaqTagFault fault, NetDaqTagAddress? point) =>
        fault switch
        {
            Domain.Components.Communication.Primitives.NetDaqTagFault.AddressRequired => Error($"Tag '{tag.Name}' names no Fluke NetDAQ point.", "Pass address as ch=<channel>&fn=<function>…, dio=<line>, relay=<relay> or totalizer; see driver_capabilities flukeNetDaq."),
            Domain.Components.Communication.Primitives.NetDaqTagFault.AddressInvalid => Error($"'{tag.Address}' is not a Fluke NetDAQ point, or names a range, a thermocouple or a part its function does not take.", "Pass e.g. ch=3&fn=tc&tc=T&otc=on, ch=5&fn=vdc&range=3v, dio=0, relay=2 or totalizer; see driver_capabilities flukeNetDaq.functions."),
            Domain.Components.Communication.Primitives.NetDaqTagFault.ChannelOutOfRange => Error($"Channel {point?.Channel} is neither a NetDAQ channel (1-20) nor a 2680 Series one (101-620: the module 1-6, then the channel 01-20).", "Pass the channel as the instrument's panel numbers it."),
            Domain.Components.Communication.Primitives.NetDaqTagFault.LineOutOfRange => Error($"Digital line {point?.Line} is outside 0-19.", "A NetDAQ has lines 0-7; the DIO module of a 2680 Series has 0-19."),
            Domain.Components.Communication.Primitives.NetDaqTagFault.RelayOutOfRange => Error($"Relay {point?.Line} is outside 0-7.", "The DIO module of a 2680 Series has relays 0-7."),
            Domain.Components.Communication.Primitives.NetDaqTagFault.FourWireChannelOutOfRange => Error($"Channel {point?.Channel} cannot be four-wire: its sense pair, channel n + 10, would be past the last channel.", "A four-wire channel is 1-10 on its instrument or module; pass wires=2 or another channel."),
            Domain.Components.Communication.Primitives.NetDaqTagFault.R0OutOfRange => Error("An RTD's r0 must be 10-1010 ohms.", "Pass r0, e.g. 100 for a Pt100."),
            Domain.Components.Communication.Primitives.NetDaqTagFault.ShuntOutOfRange => Error("A current channel's shunt must be 10-250 ohms.", "Pass shunt, e.g. 250."),
            Domain.Components.Communication.Primitives.NetDaqTagFault.CoefficientOutOfRange => Error($"Each Steinhart-Hart coefficient must be above 0 and at most {0.1}.", "Pass a, b and c as the thermistor's data sheet gives them."),
            Domain.Components.Communication.Primitives.NetDaqTagFault.TypeNotOfPoint => Error($"A {point?.Kind} tag cannot be read as {tag.OpcUaType}.", $"Pass opcUaType as one of: {string.Join(", ", NetDaqTagAddress.ValueTypesOf(point?.Kind ?? Domain.Components.Communication.Primitives.NetDaqPointKind.Analog))}, or omit it."),
            _ => Error($"A {point?.Kind} tag cannot be {tag.AccessType}.", $"Pass accessType as one of: {string.Join(", ", NetDaqTagAddress.AccessTypesOf(point?.Kind ?? Domain.Components.Communication.Primitives.NetDaqPointKind.Analog))}, or omit it.")
        };

    /// <summary>
    /// Gives null for any driver other than FlukeNetDaq, so only NetDAQ devices get this block. The
    /// port is the fixed NetDaqEndpoint.TcpPort and not a per-device field. The scan speed is sent
    /// as its enum name.
    /// </summary>
    private static object? NetDaqDeviceSummary(Domain.Components.Communication.Entities.Device device) => device.DriverKind != Domain.Components.Communication.Primitives.DriverKind.FlukeNetDaq ? null : new { baseChannel = device.NetDaqBaseChannel, scanSpeed = device.NetDaqScanSpeed.ToString(), port = NetDaqEndpoint.TcpPort };

    /// <summary>A Fluke NetDAQ tag's point part, when its device is a scanner and the address reads.</summary>
    private static object? NetDaqTagSummary(Domain.Components.Communication.Entities.Device device, Domain.Components.Communication.Entities.Tag tag)
    {
        // Gives null for a non-NetDAQ device and also for an address that TryParse does not accept
        // with NetDaqTagFault.None. An unreadable address therefore gets no point summary instead
        // of an error.
        return device.DriverKind != Domain.Components.Communication.Primitives.DriverKind.FlukeNetDaq || NetDaqTagAddress.TryParse(tag.Address, out NetDaqTagAddress? point) != Domain.Components.Communication.Primitives.NetDaqTagFault.None
            ? null
            : (object)new
            {
                // point is non-null here because TryParse reported no fault. Each field appears
                // only for the kinds it applies to: channel and function for Analog, line for
                // DigitalLine and Relay, and range only for an Analog function that HasRange
                // accepts. Any other kind, such as a totalizer, reports only kind and leaves the
                // rest null.
                kind = point!.Kind.ToString(),
                channel = point.Kind == Domain.Components.Communication.Primitives.NetDaqPointKind.Analog ? point.Channel : (int?)null,
                line = point.Kind == Domain.Components.Communication.Primitives.NetDaqPointKind.DigitalLine || point.Kind == Domain.Components.Communication.Primitives.NetDaqPointKind.Relay ? point.Line : (int?)null,
                function = point.Kind == Domain.Components.Communication.Primitives.NetDaqPointKind.Analog ? point.Function.ToString() : null,
                range = point.Kind == Domain.Components.Communication.Primitives.NetDaqPointKind.Analog && NetDaqTagAddress.HasRange(point.Function) ? NetDaqTagAddress.RangeToken(point.Range) : null
            };
    }

    /// <summary>
    /// Describes the GenericSerialTcp driver to clients as an anonymous object, and clients see the
    /// text as written. Several ranges here are repeated in GenericDeviceFaultError's hints:
    /// messageLength 1-1024, silenceGapMs 5-10000, the answer timeout 50-60000, the checksum skips
    /// 0-255 and silenceTimeout 0-86400. Change both places together so the description and the
    /// refusals agree. The enum value strings must match names that the TryParseOptional calls in
    /// ApplyGenericDeviceFields accept.
    /// </summary>
    private static object GenericSerialTcpCapabilities() => new
    {
        description = "Equipment that speaks its own text or byte protocol and has no driver of its own: scales and weighing indicators, barcode and RFID readers, older instruments, label printers. The device says how a message ends and how its checksum is checked; each tag says how it gets its value (a request it sends, or messages it listens for), which messages are its own, and which characters of the message are its value.",
        transports = new object[]
        {
            new { value = "TcpClient", requiresHost = true, settable = new[] { "host", "port" }, meaning = "The station connects to the equipment's host and port (a serial-to-Ethernet converter, a reader with a network port). Requests, listening and writes." },
            new { value = "UdpListen", requiresHost = false, settable = new[] { "port", "host" }, meaning = "The station listens on local port 'port' for datagrams the equipment sends; 'host', when given, is the one sender accepted (empty: any sender). Nothing is sent: every tag listens and is read only. Each datagram ends a message." },
            new { value = "SerialLine", requiresHost = false, settable = new[] { "serialLineId" }, meaning = "A serial line created with serial_line_upsert driver=GenericSerialTcp, shared with the other devices on it: one request and its answer at a time on the bus, and what arrives between requests is offered to every device on the line. Chosen at creation; a device never moves between a line and the network." }
        },
        notations = new
        {
            values = new[] { "Text", "Hex" },
            @default = "Text",
            setting = new[] { "startMarker", "terminator", "request", "messageFilterText (StartsWith)", "valueSeparator", "writeTemplate", "writeAcknowledgement" },
            text = "Printable characters as themselves; \\r \\n \\t \\\\ and \\xNN (two hex digits) for any other byte. Example: 01RD\\r\\n.",
            hex = "Two hex digits per byte, spaces and 0x optional. Example: 30 31 52 44 0D 0A.",
            change = "Changing notation rewrites every stored byte field of the device and its tags into the new notation, so each keeps meaning the same bytes; fields passed in the same call are read in the new notation."
        },
        messageEnd = new object[]
        {
            new { value = "Terminator", @default = true, settable = "terminator", meaning = "The message ends with these bytes, e.g. \\r\\n (the default) or \\x03. They are not part of the message the tags read." },
            new { value = "FixedLength", @default = false, settable = "messageLength", meaning = "Every message is messageLength bytes (1-1024), the start marker and the checksum included. Use a startMarker so a stream joined mid-message falls back into step." },
            new { value = "SilenceGap", @default = false, settable = "silenceGapMs", meaning = "The message ends when nothing arrives for silenceGapMs (5-10000, default 50)." }
        },
        startMarker = $"Optional bytes every message starts with, e.g. \\x02 (STX). Bytes before it are dropped. The marker stays part of the message, so positions count it.",
        answerTimeoutMs = new { min = 50, max = 60000, @default = 1000, meaning = "How long a request waits for its answer, and a write for its acknowledgement." },
        silenceTimeout = new { min = 0, max = 86400, @default = 0, meaning = "Listening tags stop counting as readings (read failure, then the tag's readFailureAction applies) when nothing at all has arrived from the equipment for this long. 0 = never: right for a barcode reader that sends only when it reads. Set it (e.g. 10) for equipment that sends continuously, such as a scale, so a pulled cable shows as no communication. A TCP device whose connection drops fails its tags whatever this says." },
        checksum = new object[]
        {
            new { value = "None", meaning = "No checksum (the default)." },
            new { value = "Sum", meaning = "Sum of the covered bytes modulo 256." },
            new { value = "SumTwosComplement", meaning = "Two's complement of that sum (LRC): covered bytes plus checksum add up to zero." },
            new { value = "SumTwosComplement7Bit", meaning = "Two's complement of the sum kept to 7 bits: the checksum character of the Mettler Toledo continuous output, sent as a raw byte after the CR (checksumFormat=Raw, checksumPlacement=AfterEnd)." },
            new { value = "Xor", meaning = "XOR of the covered bytes: NMEA 0183 ($...*hh: checksumFormat=HexText, checksumSkipFirst=1, checksumSkipLast=1) and many indicators." },
            new { value = "Crc16Modbus", meaning = "CRC-16/MODBUS (poly 0xA001 reflected, init 0xFFFF); as Raw, low byte first." },
            new { value = "Crc16Ccitt", meaning = "CRC-16/CCITT-FALSE (poly 0x1021, init 0xFFFF); as Raw, high byte first." }
        },
        checksumFormat = new object[]
        {
            new { value = "HexText", @default = true, meaning = "As hex digits: 2 for an 8-bit checksum, 4 for a CRC-16, either case." },
            new { value = "Raw", @default = false, meaning = "As the byte itself (2 bytes for a CRC-16)." }
        },
        checksumPlacement = new object[]
        {
            new { value = "BeforeEnd", @default = true, meaning = "At the end of the message, just before the terminator (or the last bytes of a fixed-length or silence-ended message)." },
            new { value = "AfterEnd", @default = false, meaning = "Right after the terminator, which it covers (Toledo continuous output). messageEnd must be Terminator." }
        },
        checksumCoverage = "The checksum covers the message from its first byte to the byte before the checksum, except checksumSkipFirst bytes at the start and checksumSkipLast bytes just before the checksum (0-255 each). The skipped bytes before the checksum are not part of the message the tags read either. A message whose checksum does not match is dropped and counted in the device's journal, never read as a value.",
        tagMode = new object[]
        {
            new { value = "RequestResponse", @default = true, settable = new[] { "request" }, meaning = "The station sends 'request' at the tag's polling interval and reads the value from the first answer messageFilter accepts within responseTimeoutMs. Not on a UdpListen device." },
            new { value = "Listen", @default = false, settable = Array.Empty<string>(), meaning = "The equipment sends by itself; the tag keeps the last message messageFilter accepts and is read from it at its polling interval. Before the first matching message it has no value (waiting, not an error)." }
        },
        messageFilter = new object[]
        {
            new { value = "Any", @default = true, meaning = "Every message." },
            new { value = "StartsWith", @default = false, meaning = "Messages starting with messageFilterText (bytes in the device's notation), e.g. ST for a stable weight." },
            new { value = "Matches", @default = false, meaning = "Messages a .NET regular expression in messageFilterText finds a match in (anywhere; anchor with ^ and $)." }
        },
        valueExtraction = new object[]
        {
            new { value = "WholeMessage", @default = true, settable = Array.Empty<string>(), meaning = "The whole message, without terminator and checksum: a barcode." },
            new { value = "FixedPosition", @default = false, settable = new[] { "valueStart", "valueLength" }, meaning = "valueLength characters from character valueStart, both counted from 1, the start marker being character 1 when there is one." },
            new { value = "Separator", @default = false, settable = new[] { "valueSeparator", "valueField" }, meaning = "Field valueField (counted from 1) of the message cut at valueSeparator (bytes in the device's notation), e.g. ',' and 3." },
            new { value = "RegularExpression", @default = false, settable = new[] { "valuePattern" }, meaning = "What the one capture group of valuePattern matches, e.g. ([-+]?\\d+\\.\\d+)\\s*kg. A pattern without exactly one capture group is refused." }
        },
        valueParsing = "The characters taken are read as the tag's opcUaType in invariant culture: Boolean from 1/true/on/yes and 0/false/off/no; Int32 and Int64 from a whole number (12.0 reads as 12); Float and Double from a decimal number. Spaces around the number and between a sign and its digits are ignored. decimalComma=true reads a comma as the decimal point (and refuses a point). String takes the characters as they are.",
        writing = new
        {
            fields = new[] { "writeTemplate", "writeAcknowledgement" },
            writeTemplate = "Bytes in the device's notation with {value} where the value goes, e.g. 'SP {value}\\r', or {value:FORMAT} with a .NET number format, e.g. 'W{value:000.0}\\r' sends 12.5 as W012.5. A true value is sent as 1, false as 0; decimalComma=true sends a comma. Required when accessType is WriteOnly or ReadAndWrite; refused on a UdpListen device.",
            writeAcknowledgement = "Optional bytes the equipment's answer to a write starts with; the write succeeds only when such an answer arrives within responseTimeoutMs. Another answer refuses the write with that answer as the reason; no answer is 'no response'. Without it, a write succeeds once the bytes are sent.",
            command = "A command with no value (tare, zero, print) is a WriteOnly Boolean tag whose writeTemplate has no {value}, e.g. writeTemplate='T\\r': writing true sends it, writing false is refused. Only a Boolean tag may carry a template without {value}."
        },
        valueTypes = GenericValueText.SupportedTypes.Select(type => type.ToString()).Order().ToArray(),
        examples = new object[]
        {
            new
            {
                // valueStart counts the STX start marker as character 1. valueStart=5 and
                // valueLength=6 therefore take characters 5 through 10 of each message, with the
                // terminator removed. The SumTwosComplement7Bit checksum then follows the \r as a
                // raw byte.
                scenario = "Continuous scale on RS-232, Toledo-style output",
                serialLine = "serial_line_upsert driver=GenericSerialTcp name='Scale line' serialPort=COM3 baudRate=9600 serialFormat=7E1",
                device = "device_upsert driver=GenericSerialTcp name=Scale transport=SerialLine serialLineId=<id> messageEnd=Terminator terminator=\\r startMarker=\\x02 checksum=SumTwosComplement7Bit checksumFormat=Raw checksumPlacement=AfterEnd silenceTimeoutSeconds=10",
                tag = "tag_upsert device=Scale name=Weight opcUaType=Double tagMode=Listen valueExtraction=FixedPosition valueStart=5 valueLength=6"
            },
            new
            {
                scenario = "Barcode reader on TCP, one code per line",
                device = "device_upsert driver=GenericSerialTcp name=Reader transport=TcpClient host=192.168.0.40 port=2001 messageEnd=Terminator terminator=\\r\\n",
                tag = "tag_upsert device=Reader name=Code opcUaType=String tagMode=Listen valueExtraction=WholeMessage"
            }
        }
    };

    /// <summary>
    /// Describes the serial lines that GenericSerialTcp devices with transport SerialLine attach to
    /// through serialLineId. sharedAcrossDrivers=false and creatingCall say that such a line is
    /// created for this driver. cascadeDelete together with cascadeArgument says that deleting a
    /// line with devices on it takes cascadeDevices=true.
    /// </summary>
    private static object GenericSerialLineCapabilities() => new
    {
        sharedAcrossDrivers = false,
        transport = "transport SerialLine",
        settableAt = "serialLineId",
        tools = new[] { "serial_line_list", "serial_line_upsert", "serial_line_delete" },
        creatingCall = "serial_line_upsert driver=GenericSerialTcp",
        settable = new[] { "name", "enabled", "serialPort", "baudRate", "serialFormat" },
        required = new[] { "serialPort", "baudRate", "serialFormat" },
        cascadeDelete = true,
        deviceFields = new[] { "mode", "responseTimeoutMs", "minimumTransactionIntervalMs" },
        sharing = "Any number of devices share the line, one request and its answer at a time; what arrives between requests is offered to every device on it, and each listening tag keeps the messages its messageFilter accepts.",
        cascadeArgument = "cascadeDevices=true"
    };

    /// <summary>Applies every GenericSerialTcp device field a call carried, and refuses them on any other driver. A serial device's transport never changes; a TCP one can switch between TcpClient and UdpListen. A notation change rewrites every byte field of the device and its tags; the whole result is validated.</summary>
    private static object? ApplyGenericDeviceFields(Domain.Components.Communication.Entities.Device target, bool created, string? transport, string? notation, string? messageEnd, string? startMarker, string? terminator, int? messageLength, int? silenceGapMs, int? responseTimeoutMs, string? checksum, string? checksumFormat, string? checksumPlacement, int? checksumSkipFirst, int? checksumSkipLast, int? silenceTimeoutSeconds)
    {
        // True when the call passed any GenericSerialTcp argument at all. An empty string counts,
        // because it is non-null. The flag only decides whether a device of another driver must be
        // refused.
        bool carried = transport != null || notation != null || messageEnd != null || startMarker != null || terminator != null || messageLength != null || silenceGapMs != null || responseTimeoutMs != null || checksum != null || checksumFormat != null || checksumPlacement != null || checksumSkipFirst != null || checksumSkipLast != null || silenceTimeoutSeconds != null;
        // On any other driver nothing is assigned: the method refuses if a Generic argument was
        // carried and otherwise returns null, which means no refusal. The caller then goes on with
        // the fields that do belong to that driver.
        if (target.DriverKind != Domain.Components.Communication.Primitives.DriverKind.GenericSerialTcp)
            return carried ? Error("transport, notation, messageEnd, startMarker, terminator, messageLength, silenceGapMs, responseTimeoutMs, checksum*, and silenceTimeoutSeconds apply only to the drivers that read them: all of them to GenericSerialTcp, transport, terminator and responseTimeoutMs also to Scpi, responseTimeoutMs also to Snmp, and silenceTimeoutSeconds also to a Plain Mqtt device.", "Remove them, or pass the driver they belong to. A ModbusRtu line's response timeout is serial_line_upsert responseTimeoutMs.") : null;
        // Parses every enum argument before anything is assigned, so a misspelled value refuses
        // the call before this method changes the target. The calls share one refusal variable and
        // short-circuit, so the first bad argument's refusal is the one returned.
        if (!TryParseOptional(transport, out Domain.Components.Communication.Primitives.GenericTransport? parsedTransport, out object? refusal) || !TryParseOptional(notation, out Domain.Components.Communication.Primitives.GenericNotation? parsedNotation, out refusal) || !TryParseOptional(messageEnd, out Domain.Components.Communication.Primitives.GenericMessageEnd? parsedEnd, out refusal) || !TryParseOptional(checksum, out Domain.Components.Communication.Primitives.GenericChecksumKind? parsedChecksum, out refusal) || !TryParseOptional(checksumFormat, out Domain.Components.Communication.Primitives.GenericChecksumFormat? parsedChecksumFormat, out refusal) || !TryParseOptional(checksumPlacement, out Domain.Components.Communication.Primitives.GenericChecksumPlacement? parsedChecksumPlacement, out refusal))
            return refusal;
        // A null parsed transport means the call did not pass one, and the current transport
        // stays.
        if (parsedTransport != null)
        {
            var revised = (Domain.Components.Communication.Primitives.GenericTransport)parsedTransport;
            // Only the serial-or-network side matters for the rule below, not the exact transport.
            bool revisedIsSerial = revised == Domain.Components.Communication.Primitives.GenericTransport.SerialLine;
            // A device being created may take any transport. An existing device is refused only
            // when it would cross between SerialLine and the network. For example, a SerialLine
            // device given TcpClient has revisedIsSerial false against a current true, so it is
            // refused. A TcpClient device given UdpListen is false on both sides and is accepted.
            if (!created && revisedIsSerial != (target.GenericTransport == Domain.Components.Communication.Primitives.GenericTransport.SerialLine))
                return Error($"Device '{target.Name}' is a {(target.GenericTransport == Domain.Components.Communication.Primitives.GenericTransport.SerialLine ? "serial line" : "network")} device; it cannot move between a serial line and the network.", "Delete it (device_delete) and create it again with the transport it needs. TcpClient and UdpListen can be switched.");
            // Assigned before the final check, so that check sees the new transport, for example
            // the port a UdpListen device needs.
            target.GenericTransport = revised;
        }
        // The notation is handled before the byte fields below. A startMarker or terminator passed
        // in the same call is therefore stored as given, read in the new notation and not
        // converted from the old one.
        if (parsedNotation != null)
        {
            var revised = (Domain.Components.Communication.Primitives.GenericNotation)parsedNotation;
            // Converts only when the notation really changes; the same notation again is a no-op.
            // ConvertNotation writes the new notation into the device itself and gives false when
            // a stored field does not parse in the current notation.
            if (revised != target.GenericNotation && !ConvertNotation(target, revised))
                return Error($"Device '{target.Name}' has a byte field that is not valid in its current notation {target.GenericNotation}, so it cannot be rewritten in {revised}.", "Correct the device's and its tags' byte fields first (device_upsert, tag_upsert), or pass every byte field again in the new notation.");
        }
        // Each null argument below leaves its field as it is. No range is checked here;
        // DeviceChecks.CheckDevice does that once everything is assigned.
        if (parsedEnd != null)
            target.GenericMessageEnd = parsedEnd.Value;
        // An empty string clears the start marker to null, so messages then need no marker.
        if (startMarker != null)
            target.GenericStartMarker = startMarker.Length == 0 ? null : startMarker;
        // An empty string clears the terminator. With messageEnd Terminator, the check below then
        // reports TerminatorRequired.
        if (terminator != null)
            target.GenericTerminator = terminator.Length == 0 ? null : terminator;
        // Stored as given; the 1-1024 range applies only when messageEnd is FixedLength, going by
        // the fault text.
        if (messageLength != null)
            target.GenericMessageLength = messageLength.Value;
        if (silenceGapMs != null)
            target.GenericSilenceGapMs = silenceGapMs.Value;
        // The same value serves as the answer timeout for requests and as the acknowledgement
        // timeout for writes, as the capabilities text describes.
        if (responseTimeoutMs != null)
            target.GenericResponseTimeoutMs = responseTimeoutMs.Value;
        if (parsedChecksum != null)
            target.GenericChecksum = parsedChecksum.Value;
        if (parsedChecksumFormat != null)
            target.GenericChecksumFormat = parsedChecksumFormat.Value;
        if (parsedChecksumPlacement != null)
            target.GenericChecksumPlacement = parsedChecksumPlacement.Value;
        // The checksum skips are stored separately. Whether they fit within messageLength is a
        // cross-field rule left to the check below.
        if (checksumSkipFirst != null)
            target.GenericChecksumSkipFirst = checksumSkipFirst.Value;
        if (checksumSkipLast != null)
            target.GenericChecksumSkipLast = checksumSkipLast.Value;
        // 0 means listening tags never time out for silence; the range check below accepts 0
        // through 86400.
        if (silenceTimeoutSeconds != null)
            target.GenericSilenceTimeoutSeconds = silenceTimeoutSeconds.Value;
        // Checks the whole device only after every field is assigned, so rules that span fields
        // judge the final combination. Examples are AfterEnd needing a Terminator message end and
        // a checksum that must fit in messageLength. A refusal names the first fault the check
        // reports.
        Domain.Components.Communication.Primitives.GenericDeviceFault fault = DeviceChecks.CheckDevice(target);
        return fault != Domain.Components.Communication.Primitives.GenericDeviceFault.None ? GenericDeviceFaultError(target, fault) : null;
    }

    /// <summary>Rewrites every byte field of a GenericSerialTcp device and its tags from the device's notation into the other, so each keeps meaning the same bytes. False when a field does not parse in its own notation; the new notation itself is checked by the caller.</summary>
    private static bool ConvertNotation(Domain.Components.Communication.Entities.Device device, Domain.Components.Communication.Primitives.GenericNotation to)
    {
        // The old notation is captured first: ConvertField and the template parse read in it, and
        // the device takes the new notation only at the end.
        var from = device.GenericNotation;
        // Write templates are not plain bytes because of their {value} placeholder. They are
        // parsed in the loop, and their rewrites are held here and applied once every tag has been
        // read.
        var converted = new List<Action>();
        // The device's own byte fields come first: the start marker and the terminator.
        if (!ConvertField(device.GenericStartMarker, set: value => device.GenericStartMarker = value)
            || !ConvertField(device.GenericTerminator, set: value => device.GenericTerminator = value))
            return false;
        foreach (var tag in device.Tags)
        {
            // A tag's request, separator and acknowledgement are always converted. The filter text
            // is converted only for StartsWith, where it is bytes in the device's notation; a
            // Matches filter holds a .NET regular expression and stays as written.
            if (!ConvertField(tag.GenericRequest, set: value => tag.GenericRequest = value)
                || !ConvertField(tag.GenericSeparator, set: value => tag.GenericSeparator = value)
                || !ConvertField(tag.GenericAcknowledgement, set: value => tag.GenericAcknowledgement = value)
                || (tag.GenericFilter is Domain.Components.Communication.Primitives.GenericMessageFilter.StartsWith && !ConvertField(tag.GenericFilterText, set: value => tag.GenericFilterText = value)))
                return false;
            // A null or empty template has nothing to convert.
            if (!string.IsNullOrEmpty(tag.GenericWriteTemplate))
            {
                // The template is read as a GenericWriteTemplate in the old notation so its
                // {value} or {value:FORMAT} part survives. A template that does not parse makes
                // the whole conversion report false.
                if (Domain.Components.Communication.Configuration.GenericWriteTemplate.TryParse(tag.GenericWriteTemplate, from, out var template) != Domain.Components.Communication.Primitives.GenericTagFault.None)
                    return false;
                // Each closure captures this iteration's tag and template. ToTyped renders the
                // same bytes and placeholder in the new notation.
                converted.Add(() => tag.GenericWriteTemplate = template!.ToTyped(to));
            }
        }
        // The held template rewrites run only after every tag's fields and templates have been
        // read without failure.
        foreach (var apply in converted)
            apply();
        // Set last, so every field above was parsed in the old notation and written in the new
        // one.
        device.GenericNotation = to;
        return true;

        // Converts one stored field: it parses the field in the old notation and formats the same
        // bytes in the new one. For example, the Text field \r\n is the bytes 0x0D 0x0A and is
        // written again as those two bytes in Hex notation.
        bool ConvertField(string? bytes, Action<string?> set)
        {
            // A null or empty field holds no bytes, so it is left as it is and counts as
            // converted.
            if (string.IsNullOrEmpty(bytes))
                return true;
            // A field that does not parse in its own notation stops the conversion, and
            // ApplyGenericDeviceFields then refuses with advice to correct the byte fields first.
            if (!GenericBytes.TryParse(bytes, from, out byte[] parsed))
                return false;
            set(GenericBytes.Format(parsed, to));
            return true;
        }
    }

    /// <summary>Names a GenericSerialTcp device's own refusal.</summary>
    private static object GenericDeviceFaultError(Domain.Components.Communication.Entities.Device device, Domain.Components.Communication.Primitives.GenericDeviceFault fault) => fault switch
    {
        Domain.Components.Communication.Primitives.GenericDeviceFault.PortRequired => Error(device.GenericTransport == Domain.Components.Communication.Primitives.GenericTransport.UdpListen ? "A UdpListen device needs the local port to listen on." : "A TcpClient device needs the equipment's port.", "Pass port from 1 through 65535."),
        Domain.Components.Communication.Primitives.GenericDeviceFault.StartMarkerUnreadable => Error($"startMarker '{device.GenericStartMarker}' is not bytes in notation {device.GenericNotation}.", NotationHint(device.GenericNotation)),
        Domain.Components.Communication.Primitives.GenericDeviceFault.TerminatorRequired => Error("messageEnd is Terminator and no terminator is given.", "Pass the bytes the messages end with, e.g. terminator='\\r\\n', or another messageEnd."),
        Domain.Components.Communication.Primitives.GenericDeviceFault.TerminatorUnreadable => Error($"terminator '{device.GenericTerminator}' is not bytes in notation {device.GenericNotation}.", NotationHint(device.GenericNotation)),
        Domain.Components.Communication.Primitives.GenericDeviceFault.MessageLengthOutOfRange => Error("messageEnd is FixedLength and messageLength is out of range.", "Pass messageLength from 1 through 1024 bytes, the start marker and the checksum included."),
        Domain.Components.Communication.Primitives.GenericDeviceFault.SilenceGapOutOfRange => Error("silenceGapMs is out of range.", "Pass silenceGapMs from 5 through 10000."),
        Domain.Components.Communication.Primitives.GenericDeviceFault.ResponseTimeoutOutOfRange => Error("responseTimeoutMs is out of range.", "Pass responseTimeoutMs from 50 through 60000."),
        Domain.Components.Communication.Primitives.GenericDeviceFault.ChecksumSkipOutOfRange => Error("checksumSkipFirst or checksumSkipLast is out of range.", "Pass each from 0 through 255."),
        Domain.Components.Communication.Primitives.GenericDeviceFault.ChecksumAfterEndNeedsTerminator => Error("checksumPlacement is AfterEnd, and a message that does not end with a terminator has nothing for the checksum to follow.", "Pass checksumPlacement=BeforeEnd, or messageEnd=Terminator."),
        Domain.Components.Communication.Primitives.GenericDeviceFault.ChecksumLongerThanMessage => Error("A message of messageLength bytes cannot hold the checksum and the bytes it leaves out.", "Raise messageLength, or lower checksumSkipFirst/checksumSkipLast."),
        Domain.Components.Communication.Primitives.GenericDeviceFault.SilenceTimeoutOutOfRange => Error("silenceTimeoutSeconds is out of range.", "Pass silenceTimeoutSeconds from 0 (never) through 86400."),
        _ => Error($"The device cannot be saved: {fault}.", "Call driver_capabilities for the GenericSerialTcp fields.")
    };
}
