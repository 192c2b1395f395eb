/*
 * Checks and applies the MQTT and NI-DAQmx fields that tool calls pass for devices and tags, and
 * builds the broker summaries and the NI-DAQmx capability description returned to callers. Each
 * checking method returns null when the input is accepted, or an object built by Error, holding a
 * message and a hint, that the caller returns instead of a result. MqttTagFieldRefusal merges the
 * given MQTT fields with an existing tag's and passes them to MqttTagAddress.Check, turning each
 * fault into its own message. ApplyDaqmxDeviceFields and ApplyDaqmxTagFields write into the Device
 * or Tag they are given as they go, and end with the domain's own checks. Brokers are read through
 * a fresh dependency-injection scope on each load.
 */
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Desktop.Application.Mcp;

public sealed partial class ConnectorConfigTools
{
    /// <summary>The MQTT fields of a tag checked against its device: null when they are sound, else the error to return.</summary>
    private static object MqttTagFieldRefusal(Device target, Tag? existing, string? address, string? mqttValuePath, string? mqttCommandTopic, string? mqttPayloadTemplate, TagAccessType access)
    {
        // A field counts as given when it is not null, so an empty string counts too; this flag
        // decides whether a non-MQTT or Sparkplug B device refuses the call.
        bool mqttFields = mqttValuePath is not null || mqttCommandTopic is not null || mqttPayloadTemplate is not null;
        // A device of another driver accepts the tag only when no MQTT field was passed; null!
        // stands for success behind the non-nullable return type, and callers treat null as no
        // error.
        if (target.DriverKind != DriverKind.Mqtt)
            return mqttFields
                ? Error($"{target.DriverInfo.DisplayName} tags carry no MQTT topic fields.",
                    "Omit mqttValuePath, mqttCommandTopic and mqttPayloadTemplate: they address a plain MQTT tag.")
                : null!;
        // Sparkplug B refuses any topic field, even one passed as '' to clear it.
        if (target.MqttMode == MqttDeviceMode.SparkplugB && mqttFields)
            return Error("A Sparkplug B tag reads a metric and carries no topic fields.",
                "Omit mqttValuePath, mqttCommandTopic and mqttPayloadTemplate: the metric's birth certificate declares its type, and a write travels in the protocol's own command.");
        // A given address is trimmed and replaces the stored one, even when it trims to empty;
        // only an omitted address falls back to the existing tag's, and with neither, the empty
        // string goes to Check.
        string mqttAddress = (address?.Trim() ?? existing?.Address) ?? string.Empty;
        // The three optional fields share one rule: omitted (null) keeps the existing tag's value,
        // blank clears it to null, anything else is trimmed. E.g. stored 'a.b', given '  ' gives
        // null; given null keeps 'a.b'.
        string? valuePath = mqttValuePath is not null ? NullIfBlank(mqttValuePath) : existing?.MqttValuePath;
        string? commandTopic = mqttCommandTopic is not null ? NullIfBlank(mqttCommandTopic) : existing?.MqttCommandTopic;
        string? payloadTemplate = mqttPayloadTemplate is not null ? NullIfBlank(mqttPayloadTemplate) : existing?.MqttPayloadTemplate;
        // The check runs on the merged values, so an update that changes only the access type is
        // still checked against the topics already stored.
        MqttTagFault fault = MqttTagAddress.Check(target.MqttMode, mqttAddress, valuePath, commandTopic,
            payloadTemplate, access);
        // Every known fault has its own message and hint; any fault not listed falls to the last
        // arm, which names the fault's value in its message.
        return fault switch
        {
            MqttTagFault.None => null!,
            MqttTagFault.MetricRequired => Error("A Sparkplug B tag needs the name of the metric it reads.",
                "Pass address as the metric name the birth certificate declares, e.g. 'Inputs/Temperature'; device_discover lists them."),
            MqttTagFault.TopicRequired => Error("A plain MQTT tag needs the topic it reads.",
                "Pass address as the topic the device publishes on, e.g. 'plant/line1/temperature'."),
            MqttTagFault.TopicHasWildcard => Error($"The topic '{mqttAddress}' holds a wildcard, and a tag reads one value.",
                "Pass the exact topic, with no '+' or '#'; device_discover with a topicFilter lists the topics a filter hears."),
            MqttTagFault.TopicInvalid => Error($"'{mqttAddress}' is not a topic.",
                "A topic holds no null character and is at most 65535 bytes long."),
            MqttTagFault.ValuePathMalformed => Error($"mqttValuePath '{valuePath}' is not a path into a JSON payload.",
                "Pass members separated by dots and array indexes in brackets, e.g. 'sensors[0].value', a member holding a dot in quotes and brackets, e.g. \"data['flow.rate']\", or '' for the whole payload."),
            MqttTagFault.CommandTopicRequired => Error("A writable plain MQTT tag needs the topic its writes are published on.",
                "Pass mqttCommandTopic, or accessType 'ReadOnly'."),
            MqttTagFault.CommandTopicHasWildcard => Error($"The command topic '{commandTopic}' holds a wildcard, and nothing can be published on a filter.",
                "Pass the exact topic, with no '+' or '#'."),
            MqttTagFault.CommandTopicInvalid => Error($"'{commandTopic}' is not a topic.",
                "A topic holds no null character and is at most 65535 bytes long."),
            MqttTagFault.PayloadTemplatePlaceholder => Error("The payload template must hold {value} exactly once.",
                "Put {value} where the written value goes, e.g. '{\"setpoint\": {value}}', or pass '' to publish the value as text."),
            MqttTagFault.PayloadTemplateNotJson => Error("The payload template is not JSON with {value} standing where a JSON value goes.",
                "Write the template as JSON and leave {value} out of quotes, e.g. '{\"setpoint\": {value}}': the value is written as a JSON number, true or false, or a quoted string."),
            _ => Error($"The MQTT tag cannot be read as written ({fault}).",
                "Check the tag fields against driver_capabilities mqttModes."),
        };
    }

    /// <summary>
    /// Both 'sparkplug' and 'Sparkplug B', in any case, are taken as SparkplugB before the enum
    /// names are tried.
    /// </summary>
    private static bool TryParseMqttMode(string text, out MqttDeviceMode mode)
    {
        // Trimmed first, so ' Sparkplug B ' still matches the aliases and the enum names.
        string value = text.Trim();
        if (string.Equals(value, "sparkplug", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "Sparkplug B", StringComparison.OrdinalIgnoreCase))
        {
            mode = MqttDeviceMode.SparkplugB;
            return true;
        }
        // Enum.TryParse ignores case here and also accepts numeric text such as '7'; IsDefined
        // then refuses a number that names no member.
        return Enum.TryParse(value, true, out mode) && Enum.IsDefined(mode);
    }

    /// <summary>How a Sparkplug device seen in the bus names itself: its group and edge node, then its device when it has one (gateway-attached device).</summary>
    private static string MqttScope(Device device)
    {
        // E.g. group 'G' and edge node 'E' give 'G/E'; with device 'D' the result is 'G/E/D'.
        string scope = $"{device.SparkplugGroupId}/{device.SparkplugEdgeNodeId}";
        // A null or empty device id leaves the two-part scope.
        return device.SparkplugDeviceId is { Length: > 0 } deviceId ? $"{scope}/{deviceId}" : scope;
    }

    /// <summary>
    /// Null and whitespace-only text both become null; anything else is returned trimmed.
    /// </summary>
    private static string? NullIfBlank(string? text) => !string.IsNullOrWhiteSpace(text) ? text.Trim() : null;

    private async Task<IReadOnlyList<MqttBroker>> LoadMqttBrokersAsync(CancellationToken cancellationToken)
    {
        // A new async scope per load gives a repository of its own and disposes it once the query
        // is done.
        await using var scope = _scopeFactory.CreateAsyncScope();
        // The query is awaited inside the method so the scope is not disposed before its result
        // arrives.
        return await scope.ServiceProvider.GetRequiredService<IConfigRepository>()
            .GetMqttBrokersAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true with error null when it succeeds, including a blank optional id, where id stays
    /// null; false always comes with an error to return.
    /// </summary>
    private static bool TryParseBrokerId(string? text, bool required, out Guid? id, out object? error)
    {
        // Null, empty and whitespace-only text all count as absent.
        if (string.IsNullOrWhiteSpace(text))
        {
            id = null;
            // Blank input is an error only when the id is required; otherwise it means no broker.
            error = required
                ? Error("mqttBrokerId is required.", "Call mqtt_broker_list and pass one of its stable ids.")
                : null;
            return !required;
        }
        // Guid.Empty parses but is refused like malformed text, so an all-zero id never selects a
        // broker.
        if (Guid.TryParse(text.Trim(), out Guid parsed) && parsed != Guid.Empty)
        {
            id = parsed;
            error = null;
            return true;
        }
        id = null;
        // The message quotes the text as given, not trimmed.
        error = Error($"'{text}' is not a valid MQTT broker id.",
            "Call mqtt_broker_list and pass the complete stable id.");
        return false;
    }

    /// <summary>
    /// The password itself is never returned: passwordSet is true for any non-empty password,
    /// keepUsernameOnly is true only for a password that is empty but not null, so a null password
    /// makes both false. devicesBoundToIt counts the broker's Devices collection as loaded.
    /// </summary>
    private static object MqttBrokerSummary(MqttBroker broker) => new
    {
        id = broker.Id,
        name = broker.Name,
        enabled = broker.Enabled,
        host = broker.Host,
        port = broker.Port,
        useTls = broker.UseTls,
        username = broker.Username,
        passwordSet = !string.IsNullOrEmpty(broker.Password),
        keepUsernameOnly = broker.Password is not null && broker.Password.Length == 0,
        clientId = broker.ClientId,
        keepAliveSeconds = broker.KeepAliveSeconds,
        publishTopicPrefix = broker.PublishTopicPrefix,
        publishFormat = broker.PublishFormat.ToString(),
        sparkplugGroupId = SparkplugPublishName.GroupIdOf(broker.SparkplugGroupId),
        devicesBoundToIt = broker.Devices.Count,
    };

    /// <summary>The NiDaqmx entry of driver_capabilities.</summary>
    private static object NiDaqmxCapabilities() => new
    {
        prerequisite = "NI-DAQmx, National Instruments' own driver, has to be installed on this computer; the product ships no part of it. "
            + "Without it devices can be configured, but they stay offline and device_discover lists nothing. "
            + "Whether this computer has it, and how to install it step by step, is in prerequisite.",
        deviceSettings = new[] { "daqmxDevice" },
        daqmxDevice = "The device's name as NI MAX gives it, e.g. Dev1 (a USB or PCI Express device), "
            + "cDAQ1Mod1 (a module of a cDAQ chassis) or cDAQ1 (the chassis, which holds the counters _ctr0 to _ctr3). "
            + "No '/', ',' or ':'. A device without one waits for it and is not connected. "
            + "NI-DAQmx finds the device by this name wherever it is attached, so there is no host or port.",
        tagAddressing = "physicalChannel",
        daqmxPhysicalChannel = "The physical channel relative to the device (ai0, ao1, port0/line3, ctr0, _ctr0), "
            + "or written whole as NI MAX writes it (Dev1/ai0), "
            + "which is stored relative when it names the tag's own device and refused when it names another.",
        schedule = "One sample per poll, at the tag's polling interval. "
            + "Continuous acquisition at the hardware's own rate (a sample clock and a buffer) is not part of this driver.",
        measurements = new object[]
        {
            DaqmxMeasurementCapability(DaqmxMeasurement.VoltageInput, "ai0", "V",
                new[] { "daqmxMinimum", "daqmxMaximum", "daqmxTerminal" },
                "Analog input in volts. Range default -10 to 10 V: NI-DAQmx picks the device's input range that holds it."),
            DaqmxMeasurementCapability(DaqmxMeasurement.CurrentInput, "ai0", "mA",
                new[] { "daqmxMinimum", "daqmxMaximum", "daqmxTerminal", "daqmxShunt", "daqmxShuntOhms" },
                "Analog input in milliamperes (NI-DAQmx's amperes times 1000). Range default 0 to 20 mA. " +
                "daqmxShunt Default or Internal on a current module (NI 9203, NI 9208); External with daqmxShuntOhms (default 249) on a device that measures the voltage across a resistor wired to its input."),
            DaqmxMeasurementCapability(DaqmxMeasurement.Thermocouple, "ai0", "°C",
                new[] { "daqmxMinimum", "daqmxMaximum", "daqmxThermocouple", "daqmxCjcSource", "daqmxCjcTemperature" },
                "Thermocouple in degrees Celsius. Range default 0 to 100 °C, type K by default. " +
                "daqmxCjcSource BuiltIn (the module's own cold-junction sensor, NI 9211, NI 9213) or ConstantValue with daqmxCjcTemperature in °C (default 25)."),
            DaqmxMeasurementCapability(DaqmxMeasurement.DigitalInput, "port0/line3", null,
                Array.Empty<string>(), "One digital line read as true (high) or false (low)."),
            DaqmxMeasurementCapability(DaqmxMeasurement.DigitalOutput, "port0/line3", null,
                Array.Empty<string>(), "One digital line driven with the value written (true high, false low; 1 and 0 also accepted), whose state is read back. ReadAndWrite by default."),
            DaqmxMeasurementCapability(DaqmxMeasurement.VoltageOutput, "ao0", "V",
                new[] { "daqmxMinimum", "daqmxMaximum" },
                "Analog output in volts, write only: NI-DAQmx does not read an analog output back. Range default -10 to 10 V " +
                "(a USB-6008 or USB-6009 drives 0 to 5 V); a write outside the range is refused before it reaches the device."),
            DaqmxMeasurementCapability(DaqmxMeasurement.EdgeCount, "ctr0", "counts",
                new[] { "daqmxEdge", "daqmxCountDirection", "daqmxInitialCount", "daqmxCounterTerminal" },
                "A counter counting edges from the moment the device connects, from daqmxInitialCount (0 to 4294967295); a reconnection starts it again. " +
                "daqmxCounterTerminal is the terminal the pulses arrive on, e.g. /Dev1/PFI8 or /cDAQ1Mod2/PFI0 (PFI8 alone is read on the tag's own device); omitted, the counter's own input. " +
                "A counter of a cDAQ chassis (_ctr0 to _ctr3) has no input of its own, so its daqmxCounterTerminal is required."),
        },
        daqmxTerminalConfigurations = DaqmxChoiceNames(DaqmxMeasurements.TerminalConfigurations),
        daqmxThermocoupleTypes = DaqmxChoiceNames(DaqmxMeasurements.ThermocoupleTypes),
        daqmxCjcSources = DaqmxChoiceNames(DaqmxMeasurements.CjcSources),
        daqmxShuntLocations = DaqmxChoiceNames(DaqmxMeasurements.ShuntLocations),
        daqmxEdges = DaqmxChoiceNames(DaqmxMeasurements.Edges),
        daqmxCountDirections = DaqmxChoiceNames(DaqmxMeasurements.CountDirections),
        lostConnection = "An error NI-DAQmx gives for one channel (a range the module does not have, an open thermocouple) is that tag's failure with NI-DAQmx's own words, and the device keeps reading; a device unplugged, without power or reset is a lost connection, and the station connects it again and creates its tasks anew. The analog inputs of a device are read together, one sample serving all of them for half the shortest polling interval among them.",
        writeQueue = "Digital output lines and voltage outputs, through the device's write queue. NI-DAQmx refusing the value comes back as refused with NI-DAQmx's words; no answer within 10 s is no response.",
        discover = "device_discover driver=NiDaqmx takes no target: it lists every device NI MAX knows (simulated devices of NI MAX too), named by its product type, with its channels as tags: analog inputs as VoltageInput (CurrentInput or Thermocouple on a channel that reads no voltage, and Thermocouple on a device that reads millivolts only, a thermocouple module such as the NI 9211), digital lines as DigitalInput (DigitalOutput where the line only drives), analog outputs as VoltageOutput and counters as EdgeCount, every setting at its default except a voltage input's range, narrowed to the device's own where that is narrower than -10 to 10 V. NI-DAQmx does not list a cDAQ chassis's counters, so a chassis comes without tags: name its counter (_ctr0) with tag_upsert, with daqmxCounterTerminal, since a chassis counter has no input terminal of its own.",
        simulatedDevices = NiDaqmxSimulatedDevices,
    };

    /// <summary>One NI-DAQmx measurement for its driver_capabilities entry.</summary>
    private static object DaqmxMeasurementCapability(DaqmxMeasurement measurement, string channel, string? unit, string[] fields, string description) => new
    {
        measurement = measurement.ToString(),
        required = measurement == DaqmxMeasurement.VoltageInput,
        channel,
        unit,
        opcUaTypes = DaqmxMeasurements.ValueTypesOf(measurement).Select(type => type.ToString()).ToArray(),
        accessTypes = DaqmxMeasurements.AccessTypesOf(measurement).Select(access => access.ToString()).ToArray(),
        defaultAccessType = DaqmxMeasurements.DefaultAccessOf(measurement).ToString(),
        fields,
        description,
    };

    /// <summary>A NI-DAQmx enum's own words.</summary>
    private static string[] DaqmxChoiceNames<TEnum>(IReadOnlyList<TEnum> choices) where TEnum : struct, Enum
        => choices.Select(choice => choice.ToString()).ToArray();

    /// <summary>The device's NI-DAQmx name from the tool call; null when it is taken or not given, else the error to return.</summary>
    private static object? ApplyDaqmxDeviceFields(Device target, string? daqmxDevice)
    {
        // A device of another driver accepts the call only when daqmxDevice was not passed at all.
        if (target.DriverKind != DriverKind.NiDaqmx)
            return daqmxDevice is not null
                ? Error("daqmxDevice applies only to NiDaqmx devices.", "Remove it or pass driver 'NiDaqmx'.")
                : null;
        // An omitted name leaves the stored one unchanged.
        if (daqmxDevice is null)
            return null;
        // Any fault from DaqmxEndpoint.Check refuses the name, before DaqmxEndpoint.Name is asked
        // for the form to store.
        if (DaqmxEndpoint.Check(daqmxDevice) != DaqmxDeviceFault.None)
            return Error($"'{daqmxDevice}' cannot be an NI-DAQmx device name.",
                "Pass the name exactly as NI MAX shows it, e.g. Dev1 or cDAQ1Mod1, without '/', ',' or ':'. A channel such as Dev1/ai0 is a tag's address.");
        // The stored name is what DaqmxEndpoint.Name returns, not the raw text from the call.
        string name = DaqmxEndpoint.Name(daqmxDevice);
        // An empty result clears the stored name to null instead of storing an empty string.
        target.DaqmxDeviceName = name.Length == 0 ? null : name;
        return null;
    }

    /// <summary>The tag's DAQmx fields from the tool call. The channel may be given whole, as NI MAX writes it: stored relative when it names the owner's device, refused when it names another. A change of measurement restores the range defaults, a field of another measurement is refused, and type and access follow the measurement unless given.</summary>
    private static object? ApplyDaqmxTagFields(
        Device owner,
        Tag target,
        bool created,
        bool typeGiven,
        bool accessGiven,
        string? daqmxMeasurement,
        double? daqmxMinimum,
        double? daqmxMaximum,
        string? daqmxTerminal,
        string? daqmxThermocouple,
        string? daqmxCjcSource,
        double? daqmxCjcTemperature,
        string? daqmxShunt,
        double? daqmxShuntOhms,
        string? daqmxEdge,
        string? daqmxCountDirection,
        long? daqmxInitialCount,
        string? daqmxCounterTerminal)
    {
        // Any daqmx field that is not null counts as given, an empty string included; it only
        // decides whether a tag of another driver is refused.
        bool given = daqmxMeasurement is not null || daqmxMinimum is not null || daqmxMaximum is not null || daqmxTerminal is not null
            || daqmxThermocouple is not null || daqmxCjcSource is not null || daqmxCjcTemperature is not null
            || daqmxShunt is not null || daqmxShuntOhms is not null || daqmxEdge is not null || daqmxCountDirection is not null
            || daqmxInitialCount is not null || daqmxCounterTerminal is not null;
        // A tag of another driver passes untouched when no daqmx field was given.
        if (owner.DriverKind != DriverKind.NiDaqmx)
            return given
                ? Error("The daqmx* fields apply only to NiDaqmx tags.", "Remove them; call driver_capabilities for how this driver's tags are addressed.")
                : null;
        // The seven enum fields are parsed in this order; the first that fails stops the chain,
        // and its error, held in the shared fieldError, is returned before the tag is touched.
        if (!TryParseOptional<DaqmxMeasurement>(daqmxMeasurement, out DaqmxMeasurement? parsedMeasurement, out object? fieldError)
            || !TryParseOptional<DaqmxTerminalConfiguration>(daqmxTerminal, out DaqmxTerminalConfiguration? parsedTerminal, out fieldError)
            || !TryParseOptional<DaqmxThermocoupleType>(daqmxThermocouple, out DaqmxThermocoupleType? parsedThermocouple, out fieldError)
            || !TryParseOptional<DaqmxCjcSource>(daqmxCjcSource, out DaqmxCjcSource? parsedCjcSource, out fieldError)
            || !TryParseOptional<DaqmxShuntLocation>(daqmxShunt, out DaqmxShuntLocation? parsedShunt, out fieldError)
            || !TryParseOptional<DaqmxEdge>(daqmxEdge, out DaqmxEdge? parsedEdge, out fieldError)
            || !TryParseOptional<DaqmxCountDirection>(daqmxCountDirection, out DaqmxCountDirection? parsedCountDirection, out fieldError))
            return fieldError;
        // RelativeChannel reads the address against the owner's device name and reports, through
        // otherDevice, a device name other than the owner's.
        string channel = DaqmxMeasurements.RelativeChannel(owner.DaqmxDeviceName, target.Address, out string? otherDevice)!;
        // A channel written under another device's name is refused rather than moved, and the tag
        // is still unchanged at this point.
        if (otherDevice is not null)
            return Error($"'{target.Address}' is a channel of device {otherDevice}, not of {DaqmxEndpoint.Name(owner.DaqmxDeviceName)}.",
                "Pass the channel of this device, alone (ai0) or whole under this device's name, or add the tag to the device that names the other one.");
        // From here on the tag is written before the remaining checks, so an error returned below
        // comes back with the address and measurement already changed on the target.
        target.Address = channel;
        // The measurement held before this call, captured before it is overwritten, is what a
        // change is judged against below.
        DaqmxMeasurement? previous = target.DaqmxMeasurement;
        // A measurement given names it; failing that the existing tag's where it fits the channel, then the channel's own;
        // a channel naming none keeps the existing one, else a voltage input.
        DaqmxMeasurement measurement = parsedMeasurement ?? (previous is { } set && DaqmxMeasurements.ChannelFits(set, channel)
            ? set : DaqmxMeasurements.NaturalMeasurementOf(channel) ?? previous ?? DaqmxMeasurement.VoltageInput);
        // The measurement is always set, so a tag leaving this method never lacks one.
        target.DaqmxMeasurement = measurement;
        (double rangeMinimum, double rangeMaximum) = DaqmxMeasurements.DefaultRangeOf(measurement);
        // A tag with no measurement yet has previous null, so it always counts as changed and
        // takes the default range.
        bool changedMeasurement = previous != measurement;
        // For a measurement with a range, a given bound wins; otherwise a change of measurement
        // resets the bound to the default, and an unchanged one keeps the stored bound, or the
        // default when none is stored. E.g. an unchanged tag stored at -5 to 5 given only
        // daqmxMaximum 3 becomes -5 to 3.
        if (DaqmxMeasurements.HasRange(measurement))
        {
            target.DaqmxMinimum = daqmxMinimum ?? (changedMeasurement ? rangeMinimum : target.DaqmxMinimum ?? rangeMinimum);
            target.DaqmxMaximum = daqmxMaximum ?? (changedMeasurement ? rangeMaximum : target.DaqmxMaximum ?? rangeMaximum);
        }
        else if (daqmxMinimum is not null || daqmxMaximum is not null)
            return Error($"A {measurement} tag declares no range.", "Omit daqmxMinimum and daqmxMaximum: a range applies to VoltageInput, CurrentInput, Thermocouple and VoltageOutput.");
        // The four groups are checked in this order, terminal, shunt, thermocouple, counter, and
        // only the first misplaced group is reported.
        fieldError = Misplaced(measurement, parsedTerminal is not null, DaqmxMeasurements.HasTerminalConfiguration(measurement), "daqmxTerminal", "VoltageInput and CurrentInput")
            ?? Misplaced(measurement, parsedShunt is not null || daqmxShuntOhms is not null, measurement == DaqmxMeasurement.CurrentInput, "daqmxShunt and daqmxShuntOhms", "CurrentInput")
            ?? Misplaced(measurement, parsedThermocouple is not null || parsedCjcSource is not null || daqmxCjcTemperature is not null, measurement == DaqmxMeasurement.Thermocouple, "daqmxThermocouple, daqmxCjcSource and daqmxCjcTemperature", "Thermocouple")
            ?? Misplaced(measurement, parsedEdge is not null || parsedCountDirection is not null || daqmxInitialCount is not null || daqmxCounterTerminal is not null, measurement == DaqmxMeasurement.EdgeCount, "daqmxEdge, daqmxCountDirection, daqmxInitialCount and daqmxCounterTerminal", "EdgeCount");
        if (fieldError is not null)
            return fieldError;
        // Only given fields overwrite; an omitted field keeps the value already on the tag.
        if (parsedTerminal is not null)
            target.DaqmxTerminal = parsedTerminal;
        if (parsedShunt is not null)
            target.DaqmxShunt = parsedShunt;
        if (daqmxShuntOhms is not null)
            target.DaqmxShuntOhms = daqmxShuntOhms;
        if (parsedThermocouple is not null)
            target.DaqmxThermocouple = parsedThermocouple;
        if (parsedCjcSource is not null)
            target.DaqmxCjcSource = parsedCjcSource;
        if (daqmxCjcTemperature is not null)
            target.DaqmxCjcTemperature = daqmxCjcTemperature;
        if (parsedEdge is not null)
            target.DaqmxEdge = parsedEdge;
        if (parsedCountDirection is not null)
            target.DaqmxCountDirection = parsedCountDirection;
        if (daqmxInitialCount is not null)
            target.DaqmxInitialCount = daqmxInitialCount;
        // A blank counter terminal clears it to null; any other text is stored trimmed.
        if (daqmxCounterTerminal is not null)
            target.DaqmxCounterTerminal = string.IsNullOrWhiteSpace(daqmxCounterTerminal) ? null : daqmxCounterTerminal.Trim();
        // Without an explicit type, a new tag takes the measurement's default type, and an
        // existing tag keeps its own unless the measurement does not allow it. A given type is
        // kept here and left to the final check.
        if (!typeGiven && (created || !DaqmxMeasurements.ValueTypesOf(measurement).Contains(target.OpcUaType)))
            target.OpcUaType = DaqmxMeasurements.DefaultTypeOf(measurement);
        // Access follows the same rule as the type: default on a new tag, or when the stored
        // access is not allowed for the measurement.
        if (!accessGiven && (created || !DaqmxMeasurements.AccessTypesOf(measurement).Contains(target.AccessType)))
            target.AccessType = DaqmxMeasurements.DefaultAccessOf(measurement);
        // Runs after every setter and before the final check, so that check sees the tag as this
        // call leaves it.
        ClearUnreadDaqmxFields(target, measurement);
        // The final check looks at the tag together with its owner device, and any fault becomes
        // an error through DaqmxTagFaultError.
        DaqmxTagFault fault = DaqmxMeasurements.Check(owner, target);
        return fault == DaqmxTagFault.None ? null : DaqmxTagFaultError(owner, target, fault);
    }

    /// <summary>Refuses fields the tag's measurement does not read; null when they apply or are not given.</summary>
    private static object? Misplaced(DaqmxMeasurement measurement, bool given, bool applies, string fields, string location)
        => !given || applies
            ? null
            : Error($"{fields} do not apply to a {measurement} tag.",
                $"Omit them; they apply to {location}.");
}
