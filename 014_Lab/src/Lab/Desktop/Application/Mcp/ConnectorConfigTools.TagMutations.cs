/*
 * Creates or updates one tag on a configured device, keyed by device plus case-insensitive tag
 * name, as an MCP tool whose many optional parameters each mean "leave as stored" when omitted.
 * The call first re-enters itself under the engineering mutation wrapper when a mutation
 * coordinator exists and does not yet own the current call. It then resolves the device and checks
 * every parameter, returning a ready error object at the first refusal. Once all checks pass, it
 * writes the values onto a tag inside a detached copy of the device and hands the driver-specific
 * fields to the Apply helpers, any of which can still refuse. Only then is the copy saved through
 * the provisioning service. The device is re-read afterwards, and an anonymous summary of the
 * stored tag is returned, including its alias and wire address.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Mqtt;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using ModelContextProtocol.Server;
using Reporting;
using PresCh = Lab.Desktop.Application.Presentation.Connector.ChannelNode;

namespace Lab.Desktop.Application.Mcp;

public sealed partial class ConnectorConfigTools
{
    /// <summary>
    /// Registers the method as the MCP tool "tag_upsert". The flags are hints to the client: the
    /// tool removes nothing, repeating a call with the same arguments lands on the same tag with
    /// the same values, and it touches only the local configuration. The Description strings on the
    /// method and on each parameter are the text the client reads to fill the arguments.
    /// </summary>
    [McpServerTool(
        Name = "tag_upsert",
        Destructive = false,
        Idempotent = true,
        OpenWorld = false)]
    [Description(
        "Creates or updates a tag on a device, keyed by driver + device + tag name " +
        "(case-insensitive). On update, only the supplied parameters change. Addressing is " +
        "driver-specific: free-text 'address' and/or typed fields — call driver_capabilities to " +
        "learn which apply. The response echoes the assembled wire address (the exact string sent " +
        "to the device) and the tag's alias for tag_read. The change is reconciled into the " +
        "running server immediately.")]
    public async Task<object> TagUpsert(
        [Description("Owning Device canonical technical asset or display name, as listed by connector_browse.")]
        string device,
        [Description("Tag display name; with the device, the upsert key (case-insensitive).")]
        string name,
        [Description("Owning Driver kind; required when the Device display name is ambiguous.")]
        string? driver = null,
        [Description("OPC UA value type, e.g. 'Float'. Must be in the driver's supportedOpcUaTypes. Default Float on create.")]
        string? opcUaType = null,
        [Description("Access: 'ReadOnly', 'WriteOnly' or 'ReadAndWrite'. Default ReadOnly on create.")]
        string? accessType = null,
        [Description("Engineering unit label, e.g. '°C'.")]
        string? unit = null,
        [Description("Whether the tag is read/served. Default true on create.")]
        bool? enabled = null,
        [Description("Polling interval override in ms; 0 = use the device default.")]
        int? pollingIntervalMs = null,
        [Description(
            "Free-text source address (node id, symbol, path…) for drivers that use one, required " +
            "on a new tag there (a SCPI tag that is only written takes " +
            "none) — see driver_capabilities addressLabel/addressHint. It is validated as the tag panel " +
            "validates it, and an address the panel refuses is refused with what it has to be; '' is refused wherever an " +
            "address is required. A Rockwell PLC-5, SLC 500 or MicroLogix device takes a data file address " +
            "(N7:0, F8:1, B3:0/2, T4:0.ACC) — see driver_capabilities controllerFamilies.")]
        string? address = null,
        [Description("Simulated driver: signal shape (Sine, Ramp, RandomWalk, Counter, Toggle…).")]
        string? signalKind = null,
        [Description("Modbus: register class — HoldingRegister, InputRegister, Coil or DiscreteInput.")]
        string? modbusEntity = null,
        [Description("Modbus: 0-based register number, 0 to 65535.")]
        int? modbusRegister = null,
        [Description(
            "Modbus/byte-addressed drivers: wire read length override (registers or bytes), 1 to 65535; omit " +
            "for auto, or pass 0 to clear an override already stored. Modbus fixes the length on every type but " +
            "String and refuses an override there.")]
        int? wireQuantity = null,
        [Description("Byte order: most significant byte first (Modbus/LoRaWAN).")]
        bool? mostSignificantByte = null,
        [Description(
            "Word order: most significant word first (Modbus only). Read only by a two-register value " +
            "(Int32, Float); a one-register type (Boolean, Int16, UInt16) stores it without reading it, and the panel " +
            "does not draw the box there.")]
        bool? mostSignificantWord = null,
        [Description("Siemens S7 read by address: target area — DataBlock, Merker, ProcessInput, ProcessOutput, Timer or Counter.")]
        string? s7Target = null,
        [Description("Siemens S7 read by address: data-block number (DataBlock area).")]
        int? s7DbNumber = null,
        [Description("Siemens S7 read by address: start byte offset, or the timer/counter number in the Timer and Counter areas.")]
        int? s7StartByte = null,
        [Description("Siemens S7 read by address: bit position 0-7 (Boolean tags).")]
        int? s7BitPosition = null,
        [Description(
            "Siemens S7 read by address: max string length (String tags), in characters — the length the text is declared " +
            "with in the PLC: 1 to 254 for a STRING, 1 to 16382 for a WSTRING; a tag without one reads 254.")]
        int? s7MaxLength = null,
        [Description(
            "Siemens S7 read by address: the type the text is declared as in the PLC (String tags), " +
            "'String' (STRING: one Windows-1252 byte per character; the default, and what a tag without one is) or " +
            "'WString' (WSTRING: UTF-16, two bytes per character, for text a STRING cannot hold, such as Chinese). It " +
            "has to match the variable's declaration in the block: S7comm cannot read it off the CPU.")]
        string? s7TextType = null,
        [Description(
            "Siemens S7 read by name only (device s7Access ByName): the CPU variable the tag reads, as TIA Portal and the CPU's list name it, the " +
            "data block and the variable, a member after a dot, an array element in brackets, " +
            "e.g. FentatiaOpt.Real_, FentatiaOpt.Udt_.Valor or FentatiaOpt.Vetor[0] (TIA Portal's quotes are dropped); a DTL by its " +
            "own name, never one of its fields. Required on a new tag of such a device; the CPU says the type and the " +
            "length, so the s7* typed fields are refused there. device_discover with device lists the variables " +
            "with their types.")]
        string? s7Variable = null,
        [Description(
            "Rockwell ControlLogix/CompactLogix and Micro800: offset in tag (bytes, bits for BOOL), 0 to 255 — where inside the controller tag's data the value " +
            "sits; default 0. A PLC-5, SLC 500 or MicroLogix data file address names its element, member " +
            "and bit itself and takes no offset.")]
        int? eipPath = null,
        [Description("BACnet: object type — AnalogInput, AnalogOutput, AnalogValue, BinaryInput, BinaryOutput, BinaryValue, MultiState*.")]
        string? bacnetObjectType = null,
        [Description("BACnet: object instance number.")]
        uint? bacnetInstance = null,
        [Description("OCPP: connector number on the charge point.")]
        int? ocppConnector = null,
        [Description("Matter: which output of the device to read (endpoint, 0-65535). Endpoint 0 is the node itself, so the first controllable output is 1.")]
        int? matterEndpoint = null,
        [Description(
            "Matter: which cluster of the output to read, by id (6, or the text '0x0006') or by its catalog name (e.g. 'On/Off', 'Level Control'); a Matter tag needs one. device_discover lists every point a paired device publishes with its matterEndpoint, matterCluster and matterAttribute, and which of them are writable.")]
        JsonElement? matterCluster = null,
        [Description("Matter: which attribute of the cluster to read (0 and up). Attribute 0 is the cluster's own value.")]
        int? matterAttribute = null,
        [Description("LoRaWAN: payload byte offset or Cayenne LPP channel.")]
        int? loRaChannel = null,
        [Description("LoRaWAN: Cayenne LPP type code; omit for raw payload decode.")]
        int? loRaLppType = null,
        [Description("Redfish: JSON pointer into the resource document, e.g. '/Temperatures/0/ReadingCelsius'.")]
        string? jsonPointer = null,
        [Description(
            "Mqtt Plain only: where the value sits inside a JSON payload, members separated by dots and array indexes in brackets, e.g. " +
            "'sensors[0].value' or \"data['flow.rate']\"; '' or omitted on create reads the whole payload as the value. The " +
            "address is the topic, with no wildcard.")]
        string? mqttValuePath = null,
        [Description(
            "Mqtt Plain only: the topic a write of the tag is published on (QoS 1, not retained), with no wildcard; required for a writable tag. " +
            "'' clears it.")]
        string? mqttCommandTopic = null,
        [Description(
            "Mqtt Plain only: the JSON a written value is published in, holding {value} exactly once " +
            "where a JSON value goes, e.g. '{\"setpoint\": {value}}'; '' or omitted publishes the value as plain text.")]
        string? mqttPayloadTemplate = null,
        [Description(
            "Invalid reading stage: what to do when the device answers without a " +
            "number (NaN) — 'PassThrough' (default; the NaN travels on and skips the Limits stage entirely) or 'Replace' " +
            "(nanReplacement takes its place and the Limits stage applies to it). Numeric tags only: 'Replace' is " +
            "refused on any other type, and a 'Replace' already stored is saved as 'PassThrough' once the tag's " +
            "type is not numeric.")]
        string? naNAction = null,
        [Description(
            "The number that replaces a NaN reading when naNAction is 'Replace'. It enters " +
            "the pipeline in the NaN's place.")]
        double? naNReplacement = null,
        [Description(
            "Invalid reading stage: what the tag presents when the read did not land at all " +
            "— 'ShowError' (default; empty value, bad quality), 'HoldLastGood' (the last reading that landed stays " +
            "on display, with its own timestamps) or 'Replace' (readFailureReplacement is presented as " +
            "declared). Device health still reports the device offline either way, and a presented " +
            "stand-in is marked in the panel and published as a substitute over OPC UA. 'Replace' is refused on a " +
            "String, DateTime, Guid or ByteString tag, whose reading is not a number, and a 'Replace' already " +
            "stored is saved as 'ShowError' once the tag's type is one of those. Not offered on a WriteOnly " +
            "tag, which is never read.")]
        string? readFailureAction = null,
        [Description(
            "The number presented when readFailureAction is 'Replace'. Presented as " +
            "declared: there is no reading to walk through the stages.")]
        double? readFailureReplacement = null,
        [Description("GenericSerialTcp only: how the tag gets its value, RequestResponse (the default: it sends 'request' " +
            "at its polling interval and reads the answer) or Listen (it keeps the last message the equipment sends by itself). " +
            "A tag of a UdpListen device listens.")]
        string? tagMode = null,
        [Description("GenericSerialTcp RequestResponse only: the bytes the station sends, in the device's notation, e.g. '01RD\\r'.")]
        string? request = null,
        [Description("GenericSerialTcp only: which messages are this tag's, Any (the default), StartsWith (messageFilterText bytes) or " +
            "Matches (messageFilterText is a .NET regular expression).")]
        string? messageFilter = null,
        [Description("GenericSerialTcp only: the bytes (StartsWith) or the regular expression (Matches) of messageFilter.")]
        string? messageFilterText = null,
        [Description("GenericSerialTcp only: which characters of the message are the value, WholeMessage (the default), " +
            "FixedPosition (valueStart, valueLength), Separator (valueSeparator, valueField) or RegularExpression (valuePattern).")]
        string? valueExtraction = null,
        [Description("GenericSerialTcp FixedPosition: first character of the value, counted from 1 (the start marker is character 1 " +
            "when there is one).")]
        int? valueStart = null,
        [Description("GenericSerialTcp FixedPosition: how many characters the value takes.")]
        int? valueLength = null,
        [Description("GenericSerialTcp Separator: the bytes the message is cut at, e.g. ','.")]
        string? valueSeparator = null,
        [Description("GenericSerialTcp Separator: which field is the value, counted from 1. Scpi: which value of a " +
            "comma-separated answer is the tag's, counted from 1 through 1000; 0 or omitted on create reads the whole answer.")]
        int? valueField = null,
        [Description("GenericSerialTcp RegularExpression: a .NET regular expression with exactly one capture group around the value.")]
        string? valuePattern = null,
        [Description("GenericSerialTcp Float or Double only: a comma is the decimal point, read and written. Default false.")]
        bool? decimalComma = null,
        [Description("GenericSerialTcp written tags: the bytes a write sends with {value} or {value:FORMAT} where the value goes, e.g. " +
            "'SP {value}\\r'. Scpi written tags: the command a write sends, e.g. 'VOLT {value}' or 'CURR {value:0.000}', a " +
            "Boolean sent as 1 or 0. On either driver a Boolean tag without {value} is a command sent when true is written. " +
            "'' clears it.")]
        string? writeTemplate = null,
        [Description("GenericSerialTcp written tags: optional bytes the equipment's answer to a write starts with; the write succeeds only " +
            "when such an answer arrives within the device's responseTimeoutMs. '' clears it.")]
        string? writeAcknowledgement = null,
        [Description(
            "NiDaqmx only: what the physical channel (the address: ai0, port0/line3, ao0, ctr0, or written whole as " +
            "Dev1/ai0) measures or drives: VoltageInput (the default on an analog input), CurrentInput, Thermocouple, " +
            "DigitalInput (the default on a line), DigitalOutput, VoltageOutput (the default on an analog output) or " +
            "EdgeCount (the default on a counter). Omitted, a channel of another kind brings its own. It decides the " +
            "opcUaType and accessType the tag takes; see driver_capabilities niDaqmx.")]
        string? daqmxMeasurement = null,
        [Description(
            "NiDaqmx VoltageInput, CurrentInput, Thermocouple and VoltageOutput: the lowest value expected, in V, mA or °C. " +
            "Defaults -10 V, 0 mA, 0 °C; a measurement picked anew takes its own.")]
        double? daqmxMinimum = null,
        [Description(
            "NiDaqmx VoltageInput, CurrentInput, Thermocouple and VoltageOutput: the highest value expected, in V, mA or " +
            "°C, above daqmxMinimum. Defaults 10 V, 20 mA, 100 °C. A voltage output refuses a write outside the range.")]
        double? daqmxMaximum = null,
        [Description(
            "NiDaqmx VoltageInput and CurrentInput: how the input is wired, Default (the channel's own), " +
            "Differential, ReferencedSingleEnded, NonReferencedSingleEnded or PseudoDifferential.")]
        string? daqmxTerminal = null,
        [Description("NiDaqmx Thermocouple: the type, J, K (the default), N, R, S, T, B or E.")]
        string? daqmxThermocouple = null,
        [Description("NiDaqmx Thermocouple: the cold-junction compensation, BuiltIn (the default: the " +
            "module's own sensor) or ConstantValue (daqmxCjcTemperature).")]
        string? daqmxCjcSource = null,
        [Description("NiDaqmx Thermocouple with daqmxCjcSource ConstantValue: the cold-junction temperature in " +
            "°C; default 25.")]
        double? daqmxCjcTemperature = null,
        [Description("NiDaqmx CurrentInput: the shunt resistor, Default (the channel's own), Internal or " +
            "External (daqmxShuntOhms).")]
        string? daqmxShunt = null,
        [Description("NiDaqmx CurrentInput with daqmxShunt External: the resistance in ohms, above 0; default " +
            "249.")]
        double? daqmxShuntOhms = null,
        [Description("NiDaqmx EdgeCount: the edge counted, Rising (the default) or Falling.")]
        string? daqmxEdge = null,
        [Description("NiDaqmx EdgeCount: the count direction, Up (the default) or Down.")]
        string? daqmxCountDirection = null,
        [Description("NiDaqmx EdgeCount: the count the counter starts from when the device connects, 0 to " +
            "4294967295; default 0.")]
        long? daqmxInitialCount = null,
        [Description("NiDaqmx EdgeCount: the terminal the pulses arrive on, e.g. /Dev1/PFI8 (PFI8 alone is " +
            "read on the tag's own device); '' for the counter's own input.")]
        string? daqmxCounterTerminal = null,
        [Description(
            "File only: what the tag reads, Value (the default: a value inside the " +
            "file, where address says), WholeFile, Exists (Boolean), Size (Int64), Modified (DateTime), Name " +
            "(String: the file in use, written to name another file) or Lines (Int64). A source picked anew " +
            "brings its own opcUaType unless one is passed. See driver_capabilities file.sources.")]
        string? fileSource = null,
        [Description(
            "File Delimited and Text only: which row or line, Last (the default), Number " +
            "(fileRowNumber) or Matching (CSV: the last row whose fileKeyColumn holds fileMatchText; free text: the " +
            "last line containing fileMatchText).")]
        string? fileRow = null,
        [Description("File, fileRow Number: the data row after the header (CSV) or the line (free text), counted from 1.")]
        int? fileRowNumber = null,
        [Description("File Delimited, fileRow Matching: the column, by name or number, whose value picks the row; '' " +
            "clears it.")]
        string? fileKeyColumn = null,
        [Description("File, fileRow Matching: the value the key column holds (CSV) or the text the line contains (free " +
            "text); '' clears it.")]
        string? fileMatchText = null,
        [Description("File written tags only (accessType ReadAndWrite or WriteOnly on a device with fileWrites): " +
            "AppendLine (the default: each write adds one line, and none is ever dropped for a newer one) or " +
            "ReplaceFile (the value replaces the whole file).")]
        string? fileWriteMode = null,
        [Description("File AppendLine only: the line written, {value} or {value:0.00} for the value and " +
            "{datetime} or {datetime:FORMAT} for the moment of the write, e.g. '{datetime};{value}'; '' (the default) " +
            "writes the value as the whole line.")]
        string? fileLineTemplate = null,
        [Description("Database only: how the tag reads, Fields (the default: databaseTable, address as " +
            "the value column, and the row) or Query (databaseQuery). See driver_capabilities database.reads.")]
        string? databaseSource = null,
        [Description("Database Fields only: the table, a name or schema.name, e.g. dbo.ProductionOrders; " +
            "a name with spaces or capitals in quotes or brackets, e.g. dbo.[Order Lines]; '' clears it.")]
        string? databaseTable = null,
        [Description("Database Fields only: which row, Key (the default: the row whose databaseKeyColumn " +
            "holds databaseKeyValue) or Newest (the most recent row by databaseDateColumn).")]
        string? databaseRow = null,
        [Description("Database Fields, databaseRow Key: the column that picks the row, e.g. OrderNo; '' " +
            "clears it.")]
        string? databaseKeyColumn = null,
        [Description("Database Fields, databaseRow Key: the value the key column holds in the row to " +
            "read, as text, e.g. 4711; '' clears it.")]
        string? databaseKeyValue = null,
        [Description("Database Fields, databaseRow Newest: the column whose highest value is the most " +
            "recent row, a date and time or a number that only grows, e.g. updated_at; '' clears it.")]
        string? databaseDateColumn = null,
        [Description("Database Query only: one SELECT or WITH that only reads; the value is the first " +
            "column of the first row; @now is the station's date and time and no other value may be " +
            "named; '' clears it.")]
        string? databaseQuery = null,
        [Description(
            "Database written tags only (accessType ReadAndWrite or WriteOnly): Cell (the default for " +
            "Fields: UPDATE of the cell the tag reads, one row " +
            "only) or Command (databaseCommand; the only choice for a Query tag). A Command write is " +
            "never dropped for a newer one.")]
        string? databaseWriteMode = null,
        [Description("Database Command only: one UPDATE (with WHERE), INSERT or procedure call (EXEC, CALL) holding " +
            "@value, the value written as a parameter; @now is the station's date and time; '' clears it.")]
        string? databaseCommand = null,
        CancellationToken cancellationToken = default)
    {
        // A null coordinator fails this property pattern, so the upsert then runs directly.
        // Otherwise the method passes itself back through the mutation wrapper with every argument
        // in the same order. A parameter added to the signature has to be added to this call too,
        // or the inner run receives its default and silently drops the caller's value.
        if (_configurationMutations is { IsOwnedByCurrentMutation: false })
            return await RunEngineeringMutationAsync(
                () => TagUpsert(device, name, driver, opcUaType, accessType, unit,
                    enabled, pollingIntervalMs, address, signalKind, modbusEntity, modbusRegister, wireQuantity,
                    mostSignificantByte, mostSignificantWord, s7Target, s7DbNumber, s7StartByte,
                    s7BitPosition, s7MaxLength, s7TextType, s7Variable, eipPath, bacnetObjectType, bacnetInstance,
                    ocppConnector, matterEndpoint, matterCluster, matterAttribute, loRaChannel, loRaLppType, jsonPointer,
                    mqttValuePath, mqttCommandTopic, mqttPayloadTemplate,
                    naNAction, naNReplacement, readFailureAction, readFailureReplacement,
                    tagMode, request, messageFilter, messageFilterText, valueExtraction, valueStart, valueLength,
                    valueSeparator, valueField, valuePattern, decimalComma, writeTemplate,
                    writeAcknowledgement, daqmxMeasurement, daqmxMinimum, daqmxMaximum,
                    daqmxTerminal, daqmxThermocouple, daqmxCjcSource, daqmxCjcTemperature, daqmxShunt,
                    daqmxShuntOhms, daqmxEdge, daqmxCountDirection, daqmxInitialCount,
                    daqmxCounterTerminal,
                    fileSource, fileRow, fileRowNumber, fileKeyColumn, fileMatchText,
                    fileWriteMode, fileLineTemplate,
                    databaseSource, databaseTable, databaseRow, databaseKeyColumn, databaseKeyValue, databaseDateColumn,
                    databaseQuery, databaseWriteMode, databaseCommand,
                    cancellationToken),
                cancellationToken).ConfigureAwait(false);

        // Each Try helper hands back the finished error response whenever it returns false. The
        // null-forgiving operator relies on that pairing.
        if (!TryParseDriver(driver, out var wanted, out var driverError))
            return driverError!;
        // A null device name becomes an empty string before lookup. The parsed driver kind narrows
        // the search, which is how a display name shared by devices of different drivers is told
        // apart.
        if (!TryFindDevice(device?.Trim() ?? string.Empty, wanted, out var target, out var resolveError))
            return resolveError!;
        // The lookup can succeed and still yield no device. That case gets its own "no match"
        // answer, separate from the lookup's own error.
        if (target is null)
            return Error($"No device matches '{device}'.",
                "Call connector_browse to list the configured devices, or create one with device_upsert.");

        // The key is the trimmed name, so " Temp " and "Temp" address the same tag.
        var tagName = name?.Trim() ?? string.Empty;
        // A null, empty or whitespace-only name all trim to length 0 and are refused here.
        if (tagName.Length == 0)
            return Error("Tag name is required.", "Pass a non-empty 'name'; with 'device' it is the upsert key.");
        // The limit counts trimmed characters: a 129-character name is refused, and 128 passes.
        if (tagName.Length > 128)
            return Error(ValidationRules.FormatLengthRefusal("Tag", tagName.Length),
                "The tag's address segment is composed from this name, so it has to be one a person would give.");

        // The parses run left to right and stop at the first failure, whose error is returned. An
        // omitted string leaves its parsed counterpart null, and the code below reads null as
        // "keep the stored value" or "use the create default".
        if (!TryParseOptional(opcUaType, out OpcUaDataType? parsedType, out var parseError) ||
            !TryParseOptional(accessType, out TagAccessType? parsedAccess, out parseError) ||
            !TryParseOptional(signalKind, out SimulatedSignalKind? parsedSignal, out parseError) ||
            !TryParseOptional(modbusEntity, out ModbusRegisterEntity? parsedModbusEntity, out parseError) ||
            !TryParseOptional(s7Target, out S7TargetArea? parsedS7Target, out parseError) ||
            !TryParseOptional(s7TextType, out S7StringType? parsedS7TextType, out parseError) ||
            !TryParseOptional(bacnetObjectType, out BacnetObjectKind? parsedBacnetType, out parseError) ||
            !TryParseOptional(naNAction, out NaNAction? parsedNaNAction, out parseError) ||
            !TryParseOptional(readFailureAction, out ReadFailureAction? parsedReadFailure, out parseError))
            return parseError!;

        // Edit a detached copy of the device; the copy is what is saved.
        var editable = target.CreateDetachedCopy();
        // Matching ignores case, so passing "TEMP" updates a stored "Temp". The stored spelling is
        // kept, because the name is only assigned on a new tag.
        var existing = editable.Tags.FirstOrDefault(t => string.Equals(t.Name, tagName, StringComparison.OrdinalIgnoreCase));
        // A radio concentrator carries no tags of its own.
        if (existing is null && editable.DriverKind == DriverKind.LoRaWan &&
            LoRaWanEndpoint.ParseRole(editable.ResourcePath) == LoRaWanRole.Concentrator)
            return Error($"Device '{editable.Name}' is registered as a radio concentrator, which carries no tags of its own.",
                "Register it as a sensor first (device_upsert with resourcePath 'device'), or add the tag to a sensor.");
        // Driver metadata comes from the copy being edited. It decides supported types, write
        // support and which typed fields apply.
        var driverInfo = editable.DriverInfo;

        // Stays null unless the device is a Rockwell family that uses data file addresses and the
        // resolved address parses. A null value turns off the data file type checks further down.
        DataFileAddress? dataFile = null;
        // Runs before any shape check. A non-null result is the complete refusal and ends the
        // call.
        if (AddressRequiredRefusal(editable, existing, address) is { } mute)
            return mute;
        // Only an address passed in this call is shape-checked here. An omitted address, or one
        // that trims to empty, skips the check, and a stored address is not re-validated for these
        // drivers.
        if (driverInfo.Kind != DriverKind.Rockwell)
        {
            // Rockwell addresses are checked against the controller family below.
            var composed = address?.Trim();
            if (composed is { Length: > 0 } && !TagAddressFormat.IsAccepted(driverInfo.Kind, composed))
                return AddressShapeRefusal(driverInfo.Kind, composed);
        }

        // Rockwell validation needs the device's controller family, because PLC-5, SLC 500 and
        // MicroLogix take data file addresses while other families take tag names.
        if (driverInfo.Kind == DriverKind.Rockwell)
        {
            var family = editable.ControllerFamily;
            // Falls back to the stored address when none is passed, so an update that leaves the
            // address alone can still be checked and parsed.
            var resolved = address?.Trim() ?? existing?.Address ?? string.Empty;
            // For a data file family the address is checked on every call, even when omitted and
            // taken from storage. For other families it is checked only when the caller passes
            // one.
            if (address is not null || RockwellControllerFamilies.UsesDataFileAddress(family))
            {
                // An empty resolved address skips the shape check. Whether an address is required
                // at all was settled earlier.
                if (resolved.Length > 0 && !TagAddressFormat.IsAccepted(DriverKind.Rockwell, family, resolved))
                    return RockwellAddressRefusal(resolved, family);
            }
            if (RockwellControllerFamilies.UsesDataFileAddress(family))
            {
                // An address that does not parse leaves dataFile null. An eipPath of 0 or null is
                // accepted below, and only a positive offset is refused.
                dataFile = DataFileAddress.TryParse(resolved, family, out var parsedFile) ? parsedFile : null;
                // A data file address carries its own element, member and bit, so it takes no offset.
                if (eipPath is > 0)
                    return Error($"A {family} data file address carries no offset.",
                        "Omit eipPath: the data file address names its element, member and bit itself, e.g. N7:0, B3:0/2 or T4:0.ACC.");
            }
        }

        OpcUaDataType? resolvedDeclaredType = null;
        // For Omron, the helper may declare the type the address implies. That declared type
        // outranks even an opcUaType passed by the caller when the new type is picked below.
        if (driverInfo.Kind == DriverKind.Omron)
        {
            // The helper receives the raw address, the parsed type, wireQuantity and eipPath, so
            // its checks run before the generic range checks further down.
            var omronRefusal = OmronTagRefusal(editable, existing, address, parsedType, wireQuantity, eipPath, out var declared);
            if (omronRefusal is not null) return omronRefusal;
            resolvedDeclaredType = declared;
        }

        // Called for every driver, not just Siemens. The flag says whether any typed S7 field
        // (excluding s7Variable) was passed. A composed address that comes back overwrites the
        // plain address when the values are applied.
        var siemensRefusal = SiemensTagRefusal(editable, existing, address, s7Variable,
            s7Target is not null || s7DbNumber.HasValue || s7StartByte.HasValue || s7BitPosition.HasValue ||
            s7MaxLength.HasValue || s7TextType is not null, out var composedS7Address);
        if (siemensRefusal is not null) return siemensRefusal;

        OpcUaDataType? resolvedSnmpType = null;
        // SNMP follows the same pattern as Omron. Its declared type ranks just below Omron's in
        // the type chain, and both rank above the caller's opcUaType.
        if (driverInfo.Kind == DriverKind.Snmp)
        {
            var snmpRefusal = SnmpTagRefusal(existing, address, parsedType, wireQuantity, eipPath, out var snmpDeclared);
            if (snmpRefusal is not null) return snmpRefusal;
            resolvedSnmpType = snmpDeclared;
        }

        // Omitted, the tag keeps the type it has when a data file address can be read as it; otherwise the
        // type the data file address implies is taken, and a new tag without one is a Float.
        var newOpcUaType = resolvedDeclaredType ?? resolvedSnmpType
            ?? parsedType
            ?? (existing?.OpcUaType is { } storedType && (dataFile is null || dataFile.ValueTypes.Contains(storedType))
                ? storedType
                : dataFile?.NaturalType ?? OpcUaDataType.Float);
        // Covers every branch of the chain, including an explicit opcUaType. Example: passing
        // Float for an address whose ValueTypes lack Float is refused here, and the hint lists the
        // allowed types and the natural one.
        if (dataFile is not null && !dataFile.ValueTypes.Contains(newOpcUaType))
            return Error($"The data file address {dataFile.Canonical} cannot be read as {newOpcUaType}.",
                $"Pass opcUaType as one of: {string.Join(", ", dataFile.ValueTypes)}, or omit it to take {dataFile.NaturalType}.");
        // Checked after the data file check, so a type can pass the address check and still be
        // refused because the driver lacks it. The hint lists the supported types sorted.
        if (!driverInfo.SupportedOpcUaTypes.Contains(newOpcUaType))
            return Error($"{driverInfo.DisplayName} does not support OPC UA type {newOpcUaType}.",
                $"Supported types: {string.Join(", ", driverInfo.SupportedOpcUaTypes.OrderBy(t => t))}.");

        // Only an access passed in this call is checked. A stored access is not re-checked, and
        // ReadOnly is always accepted.
        if (parsedAccess is not null && parsedAccess != TagAccessType.ReadOnly && !driverInfo.SupportsTagWrites)
            return Error($"{driverInfo.DisplayName} tags are read-only.",
                "The driver has no tag-write path; omit accessType or pass ReadOnly.");

        // A null value matches neither bound and passes. The range applies whatever the driver is,
        // so 8 is refused even on a non-Siemens device.
        if (s7BitPosition is < 0 or > 7)
            return Error($"s7BitPosition {s7BitPosition} is out of range.", "S7 bit positions are 0-7.");

        // The typed-field list for the driver serves as the rule for whether word order exists.
        // Only a value passed in this call is refused, and a stored value is left alone.
        if (mostSignificantWord is not null && !TypedTagFieldNames(driverInfo.Kind).Contains("mostSignificantWord"))
            return Error($"{driverInfo.DisplayName} tags carry no word order.",
                "Word order orders the halves of a value spread over two registers, which only Modbus has. " +
                "Omit mostSignificantWord; mostSignificantByte is the order this driver reads.");

        // Null passes. The bounds are inclusive, so 65535 is accepted and 65536 is refused.
        if (modbusRegister is < 0 or > 65535)
            return Error($"modbusRegister {modbusRegister} is out of range.",
                "Modbus register numbers are 0-65535; a wider one never reaches the device.");

        // Null passes. This range applies before any driver-specific meaning of the offset.
        if (eipPath is < 0 or > 255)
            return Error($"eipPath {eipPath} is out of range.", "An offset inside a controller tag is 0-255.");

        // The text type in effect is the one passed, else the one stored, else String. A stored
        // null therefore counts as String.
        var s7TextType2 = parsedS7TextType ?? existing?.S7TextType ?? S7StringType.String;
        // A stored length is re-checked only when the text type changes in this call. Example: a
        // stored WString of 1000 characters switched to 'String' with no new length gives 1000,
        // which exceeds 254 and is refused.
        var s7MaxLength2 = s7MaxLength ?? (parsedS7TextType is null ? null : existing?.S7MaxLength);
        // 16382 characters for a WSTRING and 254 for a STRING. These are the upper bounds of the
        // check that follows.
        var s7TextWidth = s7TextType2 == S7StringType.WString ? 16382 : 254;
        // Null skips the check, which leaves a tag with no declared length reading 254 as the hint
        // says. 0 and 255 on a STRING are both refused.
        if (s7MaxLength2 is { } s7MaxCharacters && (s7MaxCharacters < 1 || s7MaxCharacters > s7TextWidth))
            return Error($"s7MaxLength {s7MaxCharacters} is out of range.",
                $"A Siemens {PresCh.S7TextTypeName(s7TextType2)} declares 1-{s7TextWidth} characters, " +
                "and a tag without s7MaxLength reads 254.");
        // Only an explicit WString is compared against the new type. A stored WString on a tag
        // whose type changes is not refused here.
        if (parsedS7TextType is S7StringType.WString && newOpcUaType != OpcUaDataType.String)
            return Error($"s7TextType WString applies to String tags, and this tag is {newOpcUaType}.",
                "Pass opcUaType 'String' with it, or omit s7TextType.");

        // Null passes and 0 is accepted, because 0 later clears a stored override instead of being
        // stored.
        if (wireQuantity is < 0 or > 65535)
            return Error($"wireQuantity {wireQuantity} is out of range.",
                "A wire read length is 1-65535, or 0 to clear the override.");
        // Only a positive override is refused on Modbus, so passing 0 to clear one stays possible
        // on any type. On a String tag any length in range is kept.
        if (wireQuantity is > 0 && driverInfo.Kind is DriverKind.ModbusTcp or DriverKind.ModbusRtu && newOpcUaType != OpcUaDataType.String)
            return Error($"{driverInfo.DisplayName} fixes the read length of a {newOpcUaType} tag.",
                "The protocol takes one register for a Boolean, an Int16 or a UInt16 and two for an Int32 or a Float; " +
                "omit wireQuantity, or pass 0 to clear one already stored.");
        // Inclusive 0 to 65535. Null passes.
        if (matterEndpoint is < 0 or > 65535)
            return Error($"matterEndpoint {matterEndpoint} is out of range.",
                "Matter endpoints are 0-65535; the first controllable output is 1.");
        // Only negative ids are refused, and there is no upper bound here.
        if (matterAttribute is < 0)
            return Error($"matterAttribute {matterAttribute} is out of range.",
                "Matter attribute ids start at 0, which is the cluster's own value.");
        // Stays null when matterCluster is omitted or sent as JSON null, so both mean "keep the
        // stored cluster".
        uint? parsedMatterCluster = null;
        // A JsonElement can hold any JSON kind. Only Null and Undefined count as absent, and a
        // number or a string goes on to be read.
        if (matterCluster is { } clusterInput && clusterInput.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
        {
            // Accepts either form the description names: a numeric id, or text holding a hex id or
            // a catalog name. On failure, the raw JSON text is echoed in the error.
            if (!TryReadMatterCluster(clusterInput, out var cluster))
                return Error($"matterCluster {clusterInput.GetRawText()} names no Matter cluster.",
                    "Pass the cluster's id (6, or the text '0x0006') or its catalog name, e.g. 'On/Off' or 'Level Control'. " +
                    "device_discover lists the points a paired device publishes.");
            // The helper's result is narrowed to uint, the type the tag stores.
            parsedMatterCluster = (uint)cluster;
        }
        // Uses the same typed-field membership rule as word order: a cluster given to a non-Matter
        // device is refused, not stored.
        if (parsedMatterCluster is not null && !TypedTagFieldNames(driverInfo.Kind).Contains("matterCluster"))
            return Error($"{driverInfo.DisplayName} tags carry no Matter cluster.",
                "Omit matterCluster: it addresses a point of a Matter device.");
        // A Matter tag needs a cluster from the call or from storage. A new Matter tag without
        // matterCluster is refused, while an update may omit it when one is stored.
        if (driverInfo.Kind == DriverKind.Matter && (parsedMatterCluster ?? existing?.MatterCluster) is null)
            return Error($"Matter tag '{tagName}' names no cluster, so the device is never asked for it.",
                "Pass matterCluster: the cluster's id or its catalog name (e.g. 'On/Off', 'Level Control'). " +
                "device_discover lists every point a paired device publishes with its matterEndpoint, matterCluster and matterAttribute.");

        // The access handed in resolves exactly as newAccess does below: passed, else stored, else
        // ReadOnly. The MQTT checks therefore see the same access the tag will end up with.
        var mqttFieldRefusal = MqttTagFieldRefusal(
            editable, existing, address, mqttValuePath, mqttCommandTopic, mqttPayloadTemplate,
            parsedAccess ?? existing?.AccessType ?? TagAccessType.ReadOnly);
        if (mqttFieldRefusal is not null) return mqttFieldRefusal;

        // The NaN row applies only to a numeric tag; refused on anything else rather than stored to be ignored.
        if (parsedNaNAction is NaNAction.Replace && !OpcUaClrType.IsNumeric(newOpcUaType))
            return Error($"A {newOpcUaType} tag cannot read a NaN, so naNAction does not apply to it.",
                "Only numeric tags carry the NaN row; use readFailureAction for a tag " +
                "that stops answering.");

        // The same gate on the presented stand-in: it applies only to a type that can carry a number.
        if (parsedReadFailure is ReadFailureAction.Replace && !Tag.ReadFailureReplacementApplies(newOpcUaType))
            return Error(
                $"A {newOpcUaType} tag cannot present a declared stand-in, so readFailureAction " +
                "'Replace' does not apply to it.",
                "A stand-in is a number, and a reading of that type is not one: it would show as " +
                "no value at all, or as the digits of a number the device never sent. " +
                "Use 'ShowError' or 'HoldLastGood'.");

        // The first gate compares the chosen signal with the type alone. A pairing that fails it
        // is reported as a type mismatch before access is considered.
        if (parsedSignal is { } signalToStore
            && !SimulatedSignalKindCompatibility.IsCompatible(signalToStore, newOpcUaType))
            return Error(
                $"The {signalToStore} signal cannot drive a {newOpcUaType} tag.",
                "Signals for " + $"{newOpcUaType}: " + string.Join(", ", SimulatedSignalKindCompatibility.CompatibleWith(newOpcUaType)) + ".");
        // Settled access: the value passed, else the stored access, else ReadOnly for a new tag.
        var newAccess = parsedAccess ?? existing?.AccessType ?? TagAccessType.ReadOnly;
        // The access has to have settled before the generator is checked against it.
        if (parsedSignal is { } signalAsChosen
            && !SimulatedSignalKindCompatibility.IsCompatible(signalAsChosen, newOpcUaType, newAccess))
            return Error($"The {signalAsChosen} signal ignores writes, so it does not fit a tag whose access is {newAccess}.",
                "Signals for " + $"{newOpcUaType} with {newAccess}: " +
                string.Join(", ", SimulatedSignalKindCompatibility.CompatibleWith(newOpcUaType, newAccess)) +
                ". Pass accessType 'ReadOnly' to keep the generator instead.");

        // Only HoldLastGood and Replace are gated by access, and ShowError is accepted on any tag.
        // The hint confirms a stored policy is left as it is.
        if ((parsedReadFailure is ReadFailureAction.HoldLastGood or ReadFailureAction.Replace)
            && !Tag.ReadFailurePolicyApplies(newAccess))
            return Error(
                "A WriteOnly tag is never read, so readFailureAction " +
                $"'{parsedReadFailure}' does not apply to it.",
                "Omit readFailureAction or pass 'ShowError'. A policy already " +
                "stored stays and applies again once the access is ReadOnly or ReadAndWrite.");

        // Nothing has touched the copy up to here. Even after this point, a refusal from an Apply
        // helper returns before the save, so the edited copy is dropped and storage is unchanged.
        var created = existing is null;
        // A new tag starts with an empty address. Any address passed, or an S7 address composed
        // earlier, is written onto it below.
        var tag = existing ?? new Tag { Name = tagName, Address = string.Empty };
        // Always written, even on an update that omits opcUaType, because the type chain may have
        // moved the type, for example to a data file's natural type.
        tag.OpcUaType = newOpcUaType;
        // Access is set before the stored signal is re-judged below, so that check and its default
        // see the new access.
        if (parsedAccess is not null) tag.AccessType = parsedAccess.Value;
        // An explicit signal already passed both gates. Only a stored signal that no longer fits
        // the new type and access is replaced.
        if (parsedSignal is not null) tag.SignalKind = parsedSignal;
        else if (tag.SignalKind is { } storedSignal && !SimulatedSignalKindCompatibility.IsCompatible(storedSignal, newOpcUaType, tag.AccessType))
            // Carried over from the type the tag had: the change gets the generator it would be given as
            // a fresh tag, judged by the address the call names or the one the tag keeps.
            tag.SignalKind = SimulatedSignalKindCompatibility.Default(newOpcUaType, tag.AccessType,
                address?.Trim() ?? tag.Address);
        // These enum fields change only when a value is passed. This method offers no way to clear
        // them.
        if (parsedModbusEntity is not null) tag.ModbusEntity = parsedModbusEntity;
        if (parsedS7Target is not null) tag.S7Target = parsedS7Target;
        if (parsedBacnetType is not null) tag.BacnetObjectType = parsedBacnetType;
        // The address is trimmed. An empty address is stored when allowed, since the
        // required-address check ran earlier.
        if (address is not null) tag.Address = address.Trim();
        // Runs after the plain address, so an S7 address composed from typed fields or a variable
        // name wins over a free-text one.
        if (composedS7Address is not null) tag.Address = composedS7Address;
        if (unit is not null) tag.EngineeringUnit = unit.Trim();
        if (enabled is not null) tag.Enabled = enabled.Value;
        if (pollingIntervalMs is not null) tag.PollingIntervalMs = pollingIntervalMs.Value;
        if (modbusRegister is not null) tag.ModbusRegister = modbusRegister;
        // 0 clears the override to null, meaning automatic length. Example: passing 0 to a tag
        // storing 4 leaves no override.
        if (wireQuantity is not null) tag.WireQuantity = wireQuantity == 0 ? null : wireQuantity;
        if (mostSignificantByte is not null) tag.MostSignificantByte = mostSignificantByte;
        if (mostSignificantWord is not null) tag.MostSignificantWord = mostSignificantWord;
        if (s7DbNumber is not null) tag.S7DbNumber = s7DbNumber;
        if (s7StartByte is not null) tag.S7StartByte = s7StartByte;
        if (s7BitPosition is not null) tag.S7BitPosition = s7BitPosition;
        if (s7MaxLength is not null) tag.S7MaxLength = s7MaxLength;
        // An explicit 'String' is stored as null. Null already stands for STRING, so both
        // spellings end up as one stored value.
        if (parsedS7TextType is not null)
            tag.S7TextType = parsedS7TextType == S7StringType.String ? null : parsedS7TextType;
        if (eipPath is not null) tag.EipPath = eipPath;
        if (bacnetInstance is not null) tag.BacnetInstance = bacnetInstance;
        if (ocppConnector is not null) tag.OcppConnector = ocppConnector;
        if (matterEndpoint is not null) tag.MatterEndpoint = matterEndpoint;
        if (parsedMatterCluster is not null) tag.MatterCluster = parsedMatterCluster;
        if (matterAttribute is not null) tag.MatterAttribute = matterAttribute;
        if (loRaChannel is not null) tag.LoRaChannel = loRaChannel;
        if (loRaLppType is not null) tag.LoRaLppType = loRaLppType;
        if (jsonPointer is not null) tag.JsonPointer = jsonPointer.Trim();
        // An empty or whitespace-only string clears the path to null, which reads the whole
        // payload. Any other value is stored trimmed.
        if (mqttValuePath is not null) tag.MqttValuePath = string.IsNullOrWhiteSpace(mqttValuePath) ? null : mqttValuePath.Trim();
        // The same rule as the value path: a blank value removes the command topic, and anything
        // else is trimmed.
        if (mqttCommandTopic is not null) tag.MqttCommandTopic = string.IsNullOrWhiteSpace(mqttCommandTopic) ? null : mqttCommandTopic.Trim();
        // A blank template is stored as null, which the description says publishes the value as
        // plain text.
        if (mqttPayloadTemplate is not null) tag.MqttPayloadTemplate = string.IsNullOrWhiteSpace(mqttPayloadTemplate) ? null : mqttPayloadTemplate.Trim();
        if (parsedNaNAction is not null)
            tag.NaNAction = parsedNaNAction.Value;
        // A stored 'Replace' follows the type out of a numeric type.
        else if (tag.NaNAction == NaNAction.Replace && !OpcUaClrType.IsNumeric(newOpcUaType))
            tag.NaNAction = NaNAction.PassThrough;
        // Stored whatever the action is, so a replacement can be set before the action is switched
        // to Replace.
        if (naNReplacement is not null) tag.NaNReplacement = naNReplacement.Value;
        // An explicit action wins. Without one, only a stored Replace is demoted when the new type
        // cannot take it, and other stored policies are kept.
        if (parsedReadFailure is not null)
            tag.ReadFailureAction = parsedReadFailure.Value;
        // The same for the other column: a stored substitution follows the tag's type
        // out of a type that can carry one.
        else if (tag.ReadFailureAction == ReadFailureAction.Replace
                 && !Tag.ReadFailureReplacementApplies(newOpcUaType))
            tag.ReadFailureAction = ReadFailureAction.ShowError;
        if (readFailureReplacement is not null) tag.ReadFailureReplacement = readFailureReplacement.Value;

        // These flags route the shared parameters in the calls below. The kind is read from the
        // device copy, not from the driver argument.
        var netDaq = editable.DriverKind == DriverKind.FlukeNetDaq;
        var scpi = editable.DriverKind == DriverKind.Scpi;
        var file = editable.DriverKind == DriverKind.File;

        // File shares the valueExtraction/valueStart/valueLength/valueSeparator/valueField/valuePattern
        // parameters with GenericSerialTcp but routes them to ApplyFileTagFields instead, so they
        // are nulled here for it. NetDaq and SCPI withhold valueField and writeTemplate from the generic
        // fields. A field must reach exactly one of these helpers, or it is applied twice.
        if (ApplyGenericTagFields(
                editable, tag, tagMode, request, messageFilter, messageFilterText, file ? null : valueExtraction,
                file ? null : valueStart, file ? null : valueLength, file ? null : valueSeparator,
                netDaq || scpi || file ? null : valueField, file ? null : valuePattern, decimalComma,
                netDaq || scpi ? null : writeTemplate, writeAcknowledgement) is { } genericRefusal)
            return genericRefusal;

        // Gets valueField and writeTemplate unfiltered for every driver. The generic call above
        // withheld both for SCPI and NetDaq, so for those two drivers this call is where they are
        // handed in.
        if (ApplyScpiTagFields(editable, tag, valueField, writeTemplate) is { } scpiRefusal)
            return scpiRefusal;

        // Runs after type and access are written onto the tag. The two flags come from the raw
        // strings, so the helper can tell a type or access the caller named from one filled in
        // above.
        if (ApplyDaqmxTagFields(editable, tag, created, opcUaType is not null, accessType is not null,
                daqmxMeasurement, daqmxMinimum, daqmxMaximum, daqmxTerminal, daqmxThermocouple,
                daqmxCjcSource, daqmxCjcTemperature, daqmxShunt, daqmxShuntOhms, daqmxEdge,
                daqmxCountDirection, daqmxInitialCount, daqmxCounterTerminal) is { } daqmxRefusal)
            return daqmxRefusal;

        // Takes no parameters of its own beyond the shared flags. A refusal here, as with every
        // Apply helper, returns before the save.
        if (ApplyNetDaqTagFields(editable, tag, created, opcUaType is not null, accessType is not null) is { } netDaqRefusal)
            return netDaqRefusal;

        // Only a File device passes the value-extraction fields here; every other driver passes
        // null, so a stray value cannot reach the file settings.
        if (ApplyFileTagFields(editable, tag, created, opcUaType is not null, accessType is not null,
                fileSource, fileRow, fileRowNumber, fileKeyColumn, fileMatchText, fileWriteMode, fileLineTemplate,
                file ? valueExtraction : null, file ? valueStart : null, file ? valueLength : null,
                file ? valueSeparator : null, file ? valueField : null, file ? valuePattern : null) is { } fileRefusal)
            return fileRefusal;

        // Last of the driver helpers. Its fields are passed without filtering because no other
        // helper takes them.
        if (ApplyDatabaseTagFields(editable, tag, created, opcUaType is not null, accessType is not null,
                databaseSource, databaseTable, databaseRow, databaseKeyColumn, databaseKeyValue, databaseDateColumn,
                databaseQuery, databaseWriteMode, databaseCommand) is { } databaseRefusal)
            return databaseRefusal;

        // A new tag joins the device's list only after every check and helper has accepted it, and
        // it gets the copy's device id first.
        if (created)
        {
            tag.DeviceId = editable.Id;
            editable.Tags.Add(tag);
        }

        try
        {
            // The whole device copy is saved, not just the tag. Any exception becomes an error
            // response instead of propagating to the MCP host.
            await _provisioning.SaveDeviceAsync(editable, cancellationToken).ConfigureAwait(false);
        }
        catch (PortInUseException ex)
        {
            // A port conflict gets a hint built from the exception. The message is passed through
            // the device's credential redactor before it is echoed.
            return Error($"Saving tag '{tagName}' failed: {Credentials(editable).Redact(ex.Message)}",
                SerialPortConflictHint(ex));
        }
        catch (Exception ex)
        {
            // Any other save failure is reported with the same redaction and a generic hint to
            // recheck the addressing fields.
            return Error($"Saving tag '{tagName}' failed: {Credentials(editable).Redact(ex.Message)}",
                "Check the addressing fields against driver_capabilities and retry.");
        }

        // Logged only after a successful save, with the outcome and the tag's final type and
        // access.
        AppLog.For(LogSource.Connector).Information(
            "MCP tag_upsert: tag {Tag} on device {Asset} {Outcome:l} ({Type}, {Access})",
            tag.Name, editable.AssetName, created ? "created" : "updated", tag.OpcUaType, tag.AccessType);

        // The device is re-read after the save so that values the save itself assigns, such as the
        // gateway key, are reported. If the device cannot be found, the edited copy is
        // used instead.
        var refreshed = FindDeviceById(editable.Id) ?? editable;
        // Looked up again by the trimmed name, ignoring case. When the refreshed device lacks it,
        // the edited tag object is reported.
        var stored = refreshed.Tags.FirstOrDefault(t => string.Equals(t.Name, tagName, StringComparison.OrdinalIgnoreCase)) ?? tag;
        // Built from the refreshed device and tag, so it shows what was stored. When no gateway
        // key is stored, one is computed, and the per-driver summaries are produced from the same
        // pair.
        return new
        {
            created,
            updated = !created,
            device = refreshed.Name,
            deviceAsset = refreshed.AssetName,
            tag = new
            {
                name = stored.Name,
                alias = TagAddressing.Alias(refreshed, stored),
                gatewayKey = stored.GatewayKey ?? TagAddressing.GatewayKey(refreshed, stored),
                opcUaType = stored.OpcUaType.ToString(),
                accessType = stored.AccessType.ToString(),
                unit = stored.EngineeringUnit,
                enabled = stored.Enabled,
                address = stored.Address,
                wireAddress = TagSourceAddress.BuildHref(refreshed, stored),
                naNAction = stored.NaNAction.ToString(),
                naNReplacement = stored.NaNReplacement,
                readFailureAction = stored.ReadFailureAction.ToString(),
                readFailureReplacement = stored.ReadFailureReplacement,
                serialGeneric = GenericTagSummary(refreshed, stored),
                scpi = ScpiTagSummary(refreshed, stored),
                niDaqmx = DaqmxTagSummary(refreshed, stored),
                netDaq = NetDaqTagSummary(refreshed, stored),
                file = FileTagSummary(refreshed, stored),
                database = DatabaseTagSummary(refreshed, stored),
                siemens = SiemensTagSummary(refreshed, stored),
            },
            next = "Verify the live value with tag_read using the alias.",
        };
    }
}
