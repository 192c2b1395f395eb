/*
 * Implements the MCP tag_delete tool and the lookup, parsing and summary helpers the other
 * connector tools share. TagDelete first routes itself through the serialized engineering-mutation
 * runner when a mutation coordinator exists and the call does not already own it. It then resolves
 * the driver, the device and the tag against the live connector devices, and removes the tag from
 * a detached copy of the device. It saves that copy through provisioning. Failures come back as
 * error objects built by Error, with a hint for the caller, instead of being thrown. The remaining
 * helpers load configuration through a fresh DI scope, parse text arguments into typed values, and
 * shape devices, serial lines and driver options into anonymous objects for MCP responses.
 */
using System.ComponentModel;
using App.Mqtt;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;
using Opc.Ua.Edge.Translator.Models;
using Reporting;

namespace Lab.Desktop.Application.Mcp;

public sealed partial class ConnectorConfigTools
{
    /// <summary>
    /// Marked destructive and idempotent: deleting the same tag twice removes it the first time,
    /// and the second call returns the "no tag named" error without changing anything.
    /// </summary>
    [McpServerTool(Name = "tag_delete",
        Destructive = true, Idempotent = true, OpenWorld = false)]
    [Description("Deletes a tag by driver + device + tag name. The removal is reconciled into the "
        + "running server immediately.")]
    public async Task<object> TagDelete(
        [Description("Owning Device canonical technical asset or display name, as listed by connector_browse.")] string device,
        [Description("Tag display name (case-insensitive).")] string name,
        [Description("Owning Driver kind; required when the Device display name is ambiguous.")] string? driver = null,
        CancellationToken cancellationToken = default)
    {
        // The property pattern fails when _configurationMutations is null, so without a
        // coordinator the delete runs directly. With one, a call that is not already inside a
        // serialized mutation reruns this same method through RunEngineeringMutationAsync.
        if (_configurationMutations is { IsOwnedByCurrentMutation: false })
            return await RunEngineeringMutationAsync(
                () => TagDelete(device, name, driver, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        // A blank driver gives a null filter, so every driver kind is searched. An unrecognised
        // driver ends the call with the error from TryParseDriver.
        if (!TryParseDriver(driver, out var parsedDriver, out var driverError)) return driverError!;
        // A null device becomes an empty reference. TryFindDevice fails only when more than one
        // device matches, so zero matches still arrive here as success with found null.
        if (!TryFindDevice(device?.Trim() ?? string.Empty, parsedDriver, out var found, out var error)) return error!;
        // Reached when nothing matched: TryFindDevice reports zero matches as success with a null
        // device.
        if (found is null) return Error($"No device matches '{device}'.", "Call connector_browse to list the configured devices.");
        // The tag name is trimmed and compared case-insensitively, and the first match wins. A
        // null name matches only a tag whose Name is itself null.
        var existing = found.Tags.FirstOrDefault(t =>
            string.Equals(t.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (existing is null)
            return Error($"Device '{found.Name}' has no tag named '{name}'.",
                "Call connector_browse to list the device's tags.");

        // The removal is made on a detached copy, so the live device in _communication.Connector
        // is left untouched if the save throws. The tag is found again in the copy by Id; Single
        // throws if the copy holds no tag with that Id or more than one.
        var target = found.CreateDetachedCopy();
        var tag = target.Tags.Single(candidate => candidate.Id == existing.Id);
        target.Tags.Remove(tag);
        // PortInUseException is caught ahead of the general Exception handler, so a serial-port
        // conflict gets its own hint and is not swallowed by the generic retry message.
        try { await _provisioning.SaveDeviceAsync(target, cancellationToken).ConfigureAwait(false); }
        catch (PortInUseException conflict)
        {
            // Exception text passes through Redact with this device's username, password and
            // bearer token, so those values are masked before the message reaches the MCP client.
            return Error($"Deleting tag '{tag.Name}' failed: {Credentials(target).Redact(conflict.Message)}",
                SerialPortConflictHint(conflict));
        }
        catch (Exception ex)
        {
            return Error($"Deleting tag '{tag.Name}' failed: {Credentials(target).Redact(ex.Message)}",
                "Retry, or check the Events page for details.");
        }

        // Logged only after the save returned; every failure path above returns before this point.
        AppLog.For(LogSource.Agent).Information(
            "MCP tag_delete: tag {Tag} on device {Asset} deleted", tag.Name, target.AssetName);
        return new { ok = true, device = target.Name, asset = target.AssetName, tag = tag.Name };
    }

    /// <summary>
    /// Collects the device's username, password and bearer token for redaction; the fourth argument
    /// is always passed as null here.
    /// </summary>
    private static AssetCredentials Credentials(Device device) =>
        new(device.Username, device.Password, device.BearerToken, null);

    /// <summary>
    /// Configuration means the port is held by a configuration change in progress; any other purpose is
    /// treated as discovery, which the user can cancel.
    /// </summary>
    private static string SerialPortConflictHint(PortInUseException conflict) =>
        conflict.Purpose == ScanMode.Configuration
            ? $"Wait for the configuration change on serial port {conflict.SerialPort} to finish, then retry."
            : $"Wait for discovery on serial port {conflict.SerialPort} to finish or cancel it, then retry.";

    /// <summary>
    /// The repository comes from a new async scope on each call. The query is awaited inside the
    /// using block, so the scope is disposed only after the result has been read.
    /// </summary>
    private async Task<IReadOnlyList<SerialLine>> LoadSerialLinesAsync(CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<IConfigRepository>()
            .GetSerialLinesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the same fresh-scope pattern as LoadSerialLinesAsync and reads the stored device
    /// configuration, which can differ from the live _communication.Connector.Devices used by
    /// TryFindDevice.
    /// </summary>
    private async Task<IReadOnlyList<Device>> LoadConfiguredDevicesAsync(CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<IConfigRepository>()
            .GetDevicesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Three outcomes. Blank text with required false gives true, a null id and no error. Blank
    /// text with required true gives false with an error. Otherwise the trimmed text must parse as
    /// a non-empty Guid.
    /// </summary>
    private static bool TryParseLineId(string? text, bool required, out Guid? id, out object? error)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            id = null;
            // The error is null whenever the id is optional, so a false return here always carries
            // an error and a true return never does.
            error = required ? Error("serialLineId is required.",
                "Call serial_line_list and pass one of its stable ids.") : null;
            return !required;
        }

        // Guid.Empty is refused even though it parses, so an all-zero id falls through to the
        // invalid-id error.
        if (Guid.TryParse(text.Trim(), out var parsed) && parsed != Guid.Empty)
        {
            id = parsed;
            error = null;
            return true;
        }

        id = null;
        error = Error($"'{text}' is not a valid serial line id.",
            "Call serial_line_list and pass the complete stable id.");
        return false;
    }

    /// <summary>
    /// Each argument is null when the caller did not supply it, and a null argument never counts as
    /// a change. Because &amp;&amp; binds tighter than ||, each clause pairs one presence check
    /// with one comparison. For example, baudRate 19200 against a stored 9600 gives true, while
    /// baudRate 9600 against 9600 with every other argument null gives false. The serial port is
    /// compared only after NormalizeSerialPort, and case-insensitively.
    /// </summary>
    private static bool PhysicalLineFieldsChange(SerialLine existing, string? serialPort,
        int? baudRate, SerialLineFormat? serialFormat, ModbusSerialMode? mode, int? responseTimeoutMs) =>
        (serialPort is not null && !string.Equals(existing.NormalizedSerialPort,
                SerialLine.NormalizeSerialPort(serialPort), StringComparison.OrdinalIgnoreCase)) ||
        baudRate is not null && baudRate.Value != existing.BaudRate ||
        serialFormat is not null && serialFormat.Value != existing.SerialFormat ||
        mode is not null && mode.Value != existing.Mode ||
        responseTimeoutMs is not null && responseTimeoutMs.Value != existing.ResponseTimeoutMs;

    /// <summary>
    /// The timing fields (mode, response timeout, transaction interval and the two inter-frame
    /// silences) are filled only for Modbus lines; for any other line they are null. deviceCount
    /// counts the devices attached to the line.
    /// </summary>
    private static object SerialLineSummary(SerialLine line) => new
    {
        line.Id,
        line.Name,
        line.Enabled,
        serialPort = line.NormalizedSerialPort,
        line.BaudRate,
        serialFormat = line.SerialFormat.Code,
        mode = line.IsModbus ? line.Mode.ToString() : null,
        responseTimeoutMs = line.IsModbus ? line.ResponseTimeoutMs : (int?)null,
        minimumTransactionIntervalMs = line.IsModbus ? line.MinimumTransactionIntervalMs : (int?)null,
        automaticInterFrameSilenceMs = line.IsModbus ? line.AutomaticInterFrameSilence.TotalMilliseconds : (double?)null,
        effectiveInterFrameSilenceMs = line.IsModbus ? line.EffectiveInterFrameSilence.TotalMilliseconds : (double?)null,
        deviceCount = line.Devices.Count,
        DriverKind = line.DriverKind.ToString()
    };

    /// <summary>
    /// A device matches when its AssetName or its display Name equals the reference, ignoring case,
    /// after the optional driver filter. DistinctBy on Id collapses repeated entries for the same
    /// device, so only distinct devices can make the reference ambiguous.
    /// </summary>
    private bool TryFindDevice(string reference, DriverKind? driver, out Device? device, out object? error)
    {
        var matches = _communication.Connector.Devices
            .Where(candidate => driver is null || candidate.DriverKind == driver)
            .Where(candidate => string.Equals(candidate.AssetName, reference, StringComparison.OrdinalIgnoreCase)
                || string.Equals(candidate.Name, reference, StringComparison.OrdinalIgnoreCase))
            .DistinctBy(candidate => candidate.Id)
            .ToArray();
        // Two or more distinct devices match, so the method fails rather than choose one. Passing
        // the driver kind or the asset name narrows the match.
        if (matches.Length > 1)
        {
            device = null;
            error = Error($"Device reference '{reference}' is ambiguous across drivers.",
                "Pass the canonical asset from connector_browse, or pass the owning 'driver' kind.");
            return false;
        }

        // At most one match remains here, so SingleOrDefault cannot throw. It yields null when
        // nothing matched, and the method still returns true.
        device = matches.SingleOrDefault();
        error = null;
        return true;
    }

    /// <summary>
    /// Looks only at the live connector devices and returns null when no device has that Id.
    /// </summary>
    private Device? FindDeviceById(Guid id) => _communication.Connector.Devices
        .FirstOrDefault(device => device.Id == id);

    /// <summary>
    /// A blank driver is not an error: it gives a null DriverKind, and callers treat null as "any
    /// driver".
    /// </summary>
    private bool TryParseDriver(string? text, out DriverKind? driver, out object? error)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            driver = null;
            error = null;
            return true;
        }

        // Parsing ignores case and surrounding whitespace, so " opcua " resolves to the same kind
        // as "OpcUa".
        if (Enum.TryParse<DriverKind>(text.Trim(), true, out var parsed))
        {
            driver = parsed;
            error = null;
            return true;
        }

        driver = null;
        error = Error($"Unknown driver '{text}'.", $"Valid kinds: {ValidKindsHint()}.");
        return false;
    }

    /// <summary>
    /// Callers must make sure _configurationMutations is non-null; TagDelete calls this only after
    /// its pattern match proved it. Only EngineeringLockedException becomes an error object; any
    /// other exception from the mutation propagates to the caller.
    /// </summary>
    private async Task<object> RunEngineeringMutationAsync(
        Func<Task<object>> mutation, CancellationToken cancellationToken)
    {
        // RunSerializedAsync is expected to run the mutation callback and return its result, which
        // is passed back unchanged.
        try { return await _configurationMutations!.RunSerializedAsync(mutation, cancellationToken).ConfigureAwait(false); }
        catch (EngineeringLockedException ex)
            { return Error(ex.Message, "Finish every active Unit run, then retry the configuration change."); }
    }

    /// <summary>
    /// Driver-specific properties are null when they do not apply to the device's DriverKind, so
    /// one shape serves every driver. The address is derived once more for each of host, port and
    /// controllerPath, and port falls back to 0 when the address has none. Credentials appear only
    /// as the username plus presence flags for the password and bearer token. baseUri is withheld
    /// in the listed cases: an MQTT broker host that counts as missing, a GenericSerialTcp device
    /// awaiting configuration with an endpoint fault, and Matter or LoRaWAN devices still awaiting
    /// configuration.
    /// </summary>
    private static object DeviceSummary(Device device, string? instrumentIdentity = null,
        string? daqmxProductType = null, bool? niDaqmxInstalled = null, FileDeviceStatus? fileStatus = null) => new
    {
        device.Name,
        driver = device.DriverKind.ToString(),
        asset = device.AssetName,
        folder = device.UsesSerialLine ? null : device.FolderPath,
        device.Enabled,
        host = McpDeviceAddress.HostOf(McpDeviceAddress.Of(device)),
        port = McpDeviceAddress.Of(device).Port ?? 0,
        controllerPath = McpDeviceAddress.ResourcePathOf(device, McpDeviceAddress.Of(device)),
        device.PollingIntervalMs,
        loraMaximumReportIntervalSeconds =
            device.DriverKind == DriverKind.LoRaWan ? device.LoRaWanSilenceTimeoutSeconds : (int?)null,
        minimumTransactionIntervalMs =
            device.DriverKind == DriverKind.ModbusTcp ? device.MinimumTransactionIntervalMs : (int?)null,
        framing = device.DriverKind == DriverKind.ModbusTcp ? device.Framing.ToString() : null,
        unitId = device.DriverInfo.UsesUnitId || (device.DriverKind == DriverKind.Omron && device.UsesSerialLine)
            ? device.UnitId : (byte?)null,
        serialLine = device.DriverKind == DriverKind.ModbusRtu && device.SerialLine is { } modbusSerialLine
            ? (object)new
            {
                // Modbus RTU lines report their mode and timing. GenericSerialTcp or Omron devices
                // on a serial line report baud rate and format instead. The (object) cast gives
                // the two differently shaped anonymous types a common type for the conditional.
                id = modbusSerialLine.Id,
                name = modbusSerialLine.Name,
                serialPort = modbusSerialLine.NormalizedSerialPort,
                mode = modbusSerialLine.Mode.ToString(),
                minimumTransactionIntervalMs = modbusSerialLine.MinimumTransactionIntervalMs,
                automaticInterFrameSilenceMs = modbusSerialLine.AutomaticInterFrameSilence.TotalMilliseconds,
                effectiveInterFrameSilenceMs = modbusSerialLine.EffectiveInterFrameSilence.TotalMilliseconds
            }
            : (device.DriverKind is DriverKind.GenericSerialTcp or DriverKind.Omron
                && device.UsesSerialLine && device.SerialLine is { } serialLine
                    ? new
                    {
                        id = serialLine.Id,
                        name = serialLine.Name,
                        serialPort = serialLine.NormalizedSerialPort,
                        baudRate = serialLine.BaudRate,
                        serialFormat = serialLine.SerialFormat.Code
                    }
                    : null),
        generic = GenericDeviceSummary(device),
        omron = OmronSummary(device),
        scpi = ScpiDeviceSummary(device, instrumentIdentity),
        daqmx = DaqmxDeviceSummary(device, daqmxProductType, niDaqmxInstalled),
        netDaq = NetDaqDeviceSummary(device),
        snmp = SnmpSummary(device),
        file = FileSummary(device, fileStatus),
        database = DatabaseSummary(device),
        usePlainHttp = device.DriverKind is DriverKind.AvevaPi or DriverKind.Http ? device.UsePlainHttp : (bool?)null,
        allowUnsecuredSession = device.DriverKind == DriverKind.OpcUa ? device.AllowUnsecuredSession : (bool?)null,
        controllerFamily = device.DriverKind == DriverKind.Rockwell ? device.ControllerFamily.ToString() : null,
        s7Access = device.DriverKind == DriverKind.Siemens ? device.S7Access.ToString() : null,
        broker = device.DriverKind == DriverKind.Mqtt && device.MqttBroker is { } broker
            ? new { id = broker.Id, name = broker.Name, broker.Enabled }
            : null,
        mqttMode = device.DriverKind == DriverKind.Mqtt ? device.MqttMode.ToString() : null,
        mqttSilenceTimeoutSeconds =
            device.DriverKind == DriverKind.Mqtt && device.MqttMode == MqttDeviceMode.Plain
                ? device.MqttSilenceTimeoutSeconds
                : (int?)null,
        spbGroupId = device.DriverKind == DriverKind.Mqtt ? device.SparkplugGroupId : null,
        spbEdgeNodeId = device.DriverKind == DriverKind.Mqtt ? device.SparkplugEdgeNodeId : null,
        spbDeviceId = device.DriverKind == DriverKind.Mqtt ? device.SparkplugDeviceId : null,
        baseUri = device.DriverKind == DriverKind.Mqtt && DeviceAwaitStatus.IsBareHostMissing(device.MqttBroker?.Host) ? null
            : (device.DriverKind == DriverKind.GenericSerialTcp && DeviceAwaitStatus.IsAwaitingConfiguration(device)
               && GenericEndpoint.Check(device, false) != GenericDeviceFault.None ? null
            : (device.DriverKind == DriverKind.Matter && DeviceAwaitStatus.IsAwaitingConfiguration(device) ? null
            : (device.DriverKind == DriverKind.LoRaWan && DeviceAwaitStatus.IsAwaitingConfiguration(device) ? null
            : device.BaseUri))),
        tags = device.Tags.Count,
        username = device.Username,
        hasPassword = !string.IsNullOrEmpty(device.Password),
        hasBearerToken = !string.IsNullOrEmpty(device.BearerToken)
    };

    /// <summary>
    /// The tag field follows the family: data-file families take dataFileAddress, Micro800 takes
    /// globalVariableName, and every other family takes controllerTagName.
    /// </summary>
    private static object[] RockwellFamilyCapabilities() => RockwellControllerFamilies.All
        .Select(family => (object)new
        {
            family = family.ToString(),
            plcs = family switch
            {
                RockwellControllerFamily.Plc5 => "PLC-5 with an Ethernet port (PLC-5/20E, /40E, /80E), "
                    + "and the others through a 1761-NET-ENI",
                RockwellControllerFamily.Slc500 => "SLC 5/05, and the other SLC 500 processors through a 1761-NET-ENI",
                RockwellControllerFamily.MicroLogix => "MicroLogix 1100 and 1400, and the others through a 1761-NET-ENI",
                RockwellControllerFamily.Micro800 => "Micro820, Micro850, Micro870",
                _ => "ControlLogix, CompactLogix"
            },
            universal = family == RockwellControllerFamily.ControlLogix,
            tagField = RockwellControllerFamilies.UsesDataFileAddress(family) ? "dataFileAddress"
                : family == RockwellControllerFamily.Micro800 ? "globalVariableName" : "controllerTagName",
            tagSyntax = RockwellControllerFamilies.UsesDataFileAddress(family)
                ? $"Data file address: the file letter and number, a colon and the element, then a member after a dot "
                    + $"or a bit after a slash. N7:0 and B3:0 (Int16 or UInt16), B3:0/2 and N7:0/15 (Boolean, bits 0-15), "
                    + $"F8:1 (Float), L9:0 (Int32 or UInt32), T4:0.ACC, T4:0.PRE, C5:0.ACC, C5:0.PRE, R6:0.LEN, "
                    + $"R6:0.POS (Int16 or UInt16), T4:0.EN, T4:0.TT, T4:0.DN, C5:0.CU, C5:0.CD, C5:0.DN, "
                    + $"C5:0.OV, C5:0.UN (Boolean), S:1 or S2:1 (the status file), I:0/1 and O:0/1 (the input and "
                    + $"output image, element = the word's position in it). A timer, counter or control element "
                    + $"needs its member. String (ST), ASCII, BCD, message and PID files are not read. "
                    + (family == RockwellControllerFamily.Plc5
                        ? $"On a PLC-5 the I and O files are refused: their addresses are octal, which the driver does not read. "
                        : "")
                    + $"opcUaType must be one of the types the file holds; omitted, it takes the file's own. A file "
                    + $"the controller does not hold reads as an error on the first read."
                : family == RockwellControllerFamily.Micro800
                    ? "Global variable name, e.g. Level; eipPath is the offset inside it."
                    : "Controller tag name, e.g. Level or Program:Main.Counter; eipPath is the offset inside it.",
            routesThroughBackplane = RockwellControllerFamilies.RoutesThroughBackplane(family),
            listsTags = RockwellControllerFamilies.ListsTags(family)
        })
        .ToArray();

    /// <summary>
    /// Lists MBAP and RTU framing in that order. MBAP is marked as the default, and only RTU
    /// carries a connectorParameter ("framing=rtu"); MBAP reports null.
    /// </summary>
    private static object[] FramingCapabilities() => new[]
        {
            ModbusTcpFraming.Mbap, ModbusTcpFraming.Rtu
        }.Select(value => (object)new
        {
            framing = value.ToString(), isDefault = value == ModbusTcpFraming.Mbap,
            behavior = value == ModbusTcpFraming.Rtu
                ? "The RTU frame (unit id, PDU, CRC) sent raw over the socket, no MBAP header: a serial-to-Ethernet "
                  + "converter in transparent mode passes it to its serial bus as it is. One request at a time per "
                  + "host and port, as for MBAP; unitId is the address of the unit on the serial bus (1-247)."
                : "Modbus TCP proper: the MBAP header (transaction id, protocol, length, unit id) in front of the PDU.",
            connectorParameter = value == ModbusTcpFraming.Rtu ? "framing=rtu" : null
        }).ToArray();

    /// <summary>
    /// Lists the Modbus serial modes with RTU as the default. The supported line formats for each
    /// mode come from SerialLineFormat.For, and the inter-frame silence text explains how the
    /// effective silence relates to minimumTransactionIntervalMs.
    /// </summary>
    private static object[] TransmissionModeCapabilities() => new[]
        {
            ModbusSerialMode.Rtu, ModbusSerialMode.Ascii
        }.Select(value => (object)new
        {
            mode = value.ToString(), isDefault = value == ModbusSerialMode.Rtu,
            behavior = value == ModbusSerialMode.Ascii
                ? "Frames written as hexadecimal text from ':' to CR LF, checked by an LRC: older equipment that "
                  + "speaks only ASCII."
                : "Binary frames checked by a CRC, separated by 3.5 characters of silence.",
            supportedLineFormats = SerialLineFormat.For(value)
                .Select(format => format.Code).ToArray(),
            interFrameSilence = value == ModbusSerialMode.Ascii
                ? "none: frames end at their CR LF, so the configured minimumTransactionIntervalMs is the only "
                  + "pause between them"
                : "3.5 characters at the line's baud rate and format up to 19200 baud, 1.75 ms above it; the "
                  + "effective silence is the greater of that and minimumTransactionIntervalMs"
        }).ToArray();

    /// <summary>
    /// Delegates to ModbusTcpEndpoint.TryParseFraming, so framing text is parsed the same way here
    /// as it is for the connector endpoint.
    /// </summary>
    private static bool TryParseFraming(string? text, out ModbusTcpFraming framing) =>
        ModbusTcpEndpoint.TryParseFraming(text, out framing);
}
