using System.Globalization;
using App.Mqtt;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Mcp;

/// <summary>What device_upsert's create and update paths share: the new device, its address, the save and the
/// checks of fields that belong to another driver.</summary>
public sealed partial class ConnectorConfigTools
{
    /// <summary>A device of the driver as device_upsert creates it, on the driver's default port.</summary>
    private static Device NewDevice(string name, bool enabled, DriverKind kind) => new()
    {
        Name = name,
        Enabled = enabled,
        DriverKind = kind,
        Port = Driver.For(kind).NewDevicePort,
    };

    /// <summary>
    /// Takes the host, port, resource path and plain-HTTP choice of a device_upsert call onto the device, as the host
    /// parameter describes them: a whole address is read apart, a field that contradicts it is refused, port 0 is the
    /// driver's default. Null once taken, else the error to return; a field the call omitted is left as it is.
    /// </summary>
    private static object? ApplyDeviceAddress(Device target, string? host, int? port, string? resourcePath, bool? usePlainHttp)
    {
        var driver = target.DriverInfo;
        if (host is not null)
        {
            var reading = DeviceHostAddress.Read(target.DriverKind, host);
            if (PastedHostRefusal(host, target.DriverKind, reading) is { } refused)
                return refused;
            if (port is not null && reading.Port is { } written && written != port)
                return Error($"host '{host}' names port {written}, and port is {port}.", "Pass the port once, in host or in port.");
            if (resourcePath is not null && reading.ResourcePath is { } path
                && !string.Equals(path, resourcePath.Trim().Trim('/'), StringComparison.Ordinal))
                return Error($"host '{host}' names the path '{path}', and resourcePath is '{resourcePath}'.",
                    "Pass the path once, in host or in resourcePath.");
            if (usePlainHttp is not null && driver.PortFollowsTransport && reading.UsePlainHttp is { } plain && plain != usePlainHttp)
                return Error($"host '{host}' names {(plain ? "http" : "https")}, and usePlainHttp is {usePlainHttp.Value.ToString().ToLowerInvariant()}.",
                    "Pass the transport once, in the address's scheme or in usePlainHttp.");
            target.Host = reading.Host is { Length: > 0 } bare ? bare : null;
            port ??= reading.Port;
            resourcePath ??= reading.ResourcePath;
            if (driver.PortFollowsTransport)
                usePlainHttp ??= reading.UsePlainHttp;
        }

        if (port is { } number)
        {
            if (number is < 0 or > 65535)
                return Error($"port {number} is outside 1-65535.", "Pass a port from 1 through 65535, or 0 for the driver's default port.");
            if (!driver.Has(DriverField.Port) && number != 0 && number != driver.DefaultPort)
                return Error($"port {number}: {driver.DisplayName} devices carry no port field.",
                    driver.DefaultPort > 0 ? $"Omit port: this driver always talks to port {driver.DefaultPort}." : "Omit port.");
            target.Port = number == 0 ? driver.NewDevicePort : number;
        }

        if (resourcePath is not null)
            target.ResourcePath = resourcePath.Trim().Length > 0 ? resourcePath.Trim() : null;
        if (usePlainHttp is { } inTheClear)
            target.UsePlainHttp = inTheClear;
        return null;
    }

    /// <summary>
    /// Saves the device a device_upsert call created or changed through provisioning, which reconciles it into the
    /// running server; a created device adds its driver to the station. The reply is the stored device's summary.
    /// </summary>
    private async Task<object> SaveUpsertedDeviceAsync(Device device, bool created, CancellationToken cancellationToken)
    {
        try
        {
            await _provisioning.SaveDeviceAsync(device, cancellationToken).ConfigureAwait(false);
        }
        catch (PortInUseException conflict)
        {
            return Error($"Saving device '{device.Name}' failed: {Credentials(device).Redact(conflict.Message)}",
                SerialPortConflictHint(conflict));
        }
        catch (Exception failure)
        {
            return Error($"Saving device '{device.Name}' failed: {Credentials(device).Redact(failure.Message)}",
                "Check the fields against driver_capabilities deviceFields and retry.");
        }

        if (created)
            await AddDriverOfCreationAsync(device.DriverKind, cancellationToken).ConfigureAwait(false);
        AppLog.For(LogSource.Agent).Information("MCP device_upsert: device {Asset} {Outcome:l}",
            device.AssetName, created ? "created" : "updated");
        var stored = FindDeviceById(device.Id) ?? device;
        return new
        {
            created,
            updated = !created,
            device = DeviceSummary(stored),
            next = created ? "Add tags with tag_upsert." : null,
        };
    }

    /// <summary>A Modbus unit id, 1-247; null once taken, else the refusal.</summary>
    private static object? ApplyUnitId(Device target, int unitId)
    {
        if (unitId is < 1 or > 247)
            return Error($"unitId {unitId} is outside 1-247.", "Pass the Modbus unit id the device answers to, from 1 through 247.");
        target.UnitId = (byte)unitId;
        return null;
    }

    /// <summary>A Modbus TCP device's minimum interval between transactions; null once taken, else the refusal.</summary>
    private static object? ApplyTransactionInterval(Device target, int intervalMs)
    {
        try
        {
            Device.ValidateMinimumTransactionIntervalMs(intervalMs);
        }
        catch (ConnectorInputRefusalException refusal)
        {
            return Error(refusal.Message,
                $"Pass minimumTransactionIntervalMs from {Device.MinimumAllowedTransactionIntervalMs} through {Device.MaximumAllowedTransactionIntervalMs}.");
        }
        target.MinimumTransactionIntervalMs = intervalMs;
        return null;
    }

    /// <summary>A Modbus TCP device's framing; null once taken, else the refusal.</summary>
    private static object? ApplyFraming(Device target, string framing)
    {
        if (!TryParseFraming(framing, out var parsed))
            return Error($"Unknown framing '{framing}'.",
                "Pass Mbap (Modbus TCP proper) or Rtu (the RTU frame sent raw over the socket, for a serial-to-Ethernet converter in transparent mode). See driver_capabilities framings.");
        target.Framing = parsed;
        return null;
    }

    /// <summary>A Rockwell controller's family; null once taken, else the refusal.</summary>
    private static object? ApplyControllerFamily(Device target, string controllerFamily)
    {
        if (!TryParseControllerFamily(controllerFamily, out var family))
            return Error($"Unknown Rockwell controller family '{controllerFamily}'.",
                "Pass ControlLogix (ControlLogix and CompactLogix), Plc5, Slc500, MicroLogix or Micro800. See driver_capabilities controllerFamilies.");
        target.ControllerFamily = family;
        return null;
    }

    /// <summary>A Beckhoff PLC's own AMS Net Id, six numbers from 0 to 255; '' clears it. Null once taken, else the refusal.</summary>
    private static object? ApplyPlcAmsNetId(Device target, string plcAmsNetId)
    {
        var netId = plcAmsNetId.Trim();
        var parts = netId.Split('.');
        if (netId.Length > 0 && (parts.Length != 6
                || !parts.All(part => byte.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out _))))
            return Error($"plcAmsNetId '{plcAmsNetId}' is not an AMS Net Id.",
                "Pass six numbers from 0 to 255 separated by dots (e.g. 5.12.34.56.1.1), as TwinCAT XAE shows it under SYSTEM > Routes, NetId Management; '' for the host's IPv4 address followed by .1.1.");
        target.PlcAmsNetId = netId.Length == 0 ? null : netId;
        return null;
    }

    /// <summary>
    /// Puts the device on the Matter node the hexadecimal id names, which must already be commissioned into the
    /// station's fabric (device_discover lists it), stored as the Connector page stores a node it paired. Null once
    /// taken, else the refusal.
    /// </summary>
    private async Task<object?> ApplyMatterNodeAsync(Device target, string? matterNodeId, CancellationToken cancellationToken)
    {
        if (!MatterCommissionedEndpoint.TryParseConfiguration(MatterCommissionedEndpoint.CommissionedServerId, matterNodeId, out var nodeId))
            return Error($"matterNodeId '{matterNodeId}' is not a Matter node id.",
                "Pass the node's id as device_discover driver=Matter returns it in resourcePath: up to 16 hexadecimal digits, not zero, e.g. 00000000000000A1.");

        bool commissioned;
        try
        {
            commissioned = await IsMatterNodeCommissionedAsync(nodeId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            return Error($"Looking for Matter node {nodeId:X16} failed: {failure.Message}",
                "Retry, or call device_discover driver=Matter to see whether Matter discovery works on this station.");
        }
        if (!commissioned)
            return Error($"No commissioned Matter node {nodeId:X16} is found on this station.",
                "Call device_discover driver=Matter and pass the resourcePath of a node it lists; a new node is paired on the Connector page, not through this tool.");

        // Discovery does not say which network the node was paired on, so MatterNetworkName stays as it is.
        var endpoint = MatterCommissionedEndpoint.Create(nodeId);
        target.Identifier = endpoint.Identifier;
        target.ServerId = endpoint.ServerId;
        target.ResourcePath = endpoint.ResourcePath;
        return null;
    }

    /// <summary>The first of the fields given (not null), refused as belonging to another driver; false when none is.</summary>
    private static bool ForeignFieldGiven(out object? error, params (string Field, object? Value)[] fields)
    {
        var given = fields.FirstOrDefault(field => field.Value is not null).Field;
        error = given is null
            ? null
            : Error($"'{given}' does not apply to a device of this driver.",
                "Remove it; driver_capabilities deviceFields lists the fields each driver takes.");
        return given is not null;
    }

    /// <summary>Whether any of the values was given.</summary>
    private static bool Any(params int?[] values) => values.Any(value => value is not null);

    /// <summary>An Omron device's protocol from the call, Fins when omitted; false with the error when it is none.</summary>
    private static bool TryParseOmronProtocol(string? text, out OmronProtocol protocol, out object? error)
    {
        protocol = OmronProtocol.Fins;
        error = text is null || OmronEndpoint.TryParseProtocol(text, out protocol)
            ? null
            : Error($"Unknown Omron protocol '{text}'.",
                "Pass Fins (memory areas of CJ, CS and CP controllers) or NjNx (NJ/NX variables by name). See driver_capabilities omron.");
        return error is null;
    }

    /// <summary>An Omron Fins device's transport from the call, Udp when omitted; false with the error when it is none.</summary>
    private static bool TryParseFinsTransport(string? text, out FinsTransport transport, out object? error)
    {
        transport = FinsTransport.Udp;
        error = text is null || OmronEndpoint.TryParseTransport(text, out transport)
            ? null
            : Error($"Unknown FINS transport '{text}'.", "Pass Udp or Tcp, or HostLink with serialLineId for a PLC on a serial line.");
        return error is null;
    }

    /// <summary>The fields DeviceUpsert passes when it creates a ModbusRtu device:
    /// none of them belongs to the driver, so any one given is refused.</summary>
    private static bool ModifyingBusAccess(
        string? host, int? port, int? rack, int? slot, string? s7Access, string? controllerFamily, string? amsNetId,
        string? plcAmsNetId, int? deviceId, string? matterNodeId, string? identifier, string? username,
        string? password, string? bearerToken, string? transport, string? notation, string? messageEnd,
        string? startMarker, string? terminator, int? messageLength, int? silenceGapMs, int? responseTimeoutMs,
        string? checksum, string? checksumFormat, string? checksumPlacement, int? checksumSkipFirst,
        int? checksumSkipLast, int? silenceTimeoutSeconds, string? omronProtocol, string? finsTransport,
        int? finsNetwork, int? finsNode, int? finsUnit, int? finsSourceNode, int? finsResponseTimeoutMs,
        string? visaResource, string? setupCommands, string? writeCheck, string? daqmxDevice, string? snmpVersion,
        string? snmpCommunity, string? snmpSecurityLevel, string? snmpAuthProtocol, string? snmpPrivacyProtocol,
        string? snmpPrivacyPassword, int? snmpRetries, string? fileFolder, string? fileName, string? fileMode,
        string? fileFormat, string? fileEncoding, string? fileSeparator, string? fileDecimal, int? fileHeaderRow,
        bool? fileWrites, string? fileHeaderText, string? fileLineEnd, string? databaseKind, string? databaseName,
        string? databaseInstance, bool? databaseWindowsSignIn, string? databaseEncryption, string? databaseFile,
        string? databaseOdbc, int? netDaqBaseChannel, string? netDaqScanSpeed, int? minimumTransactionIntervalMs,
        out object? error) =>
        ForeignFieldGiven(out error,
            ("host", host), ("port", port), ("rack", rack), ("slot", slot), ("s7Access", s7Access),
            ("controllerFamily", controllerFamily), ("amsNetId", amsNetId), ("plcAmsNetId", plcAmsNetId),
            ("deviceId", deviceId), ("matterNodeId", matterNodeId), ("identifier", identifier), ("username", username),
            ("password", password), ("bearerToken", bearerToken), ("transport", transport), ("notation", notation),
            ("messageEnd", messageEnd), ("startMarker", startMarker), ("terminator", terminator),
            ("messageLength", messageLength), ("silenceGapMs", silenceGapMs), ("responseTimeoutMs", responseTimeoutMs),
            ("checksum", checksum), ("checksumFormat", checksumFormat), ("checksumPlacement", checksumPlacement),
            ("checksumSkipFirst", checksumSkipFirst), ("checksumSkipLast", checksumSkipLast),
            ("silenceTimeoutSeconds", silenceTimeoutSeconds), ("omronProtocol", omronProtocol),
            ("finsTransport", finsTransport), ("finsNetwork", finsNetwork), ("finsNode", finsNode),
            ("finsUnit", finsUnit), ("finsSourceNode", finsSourceNode),
            ("finsResponseTimeoutMs", finsResponseTimeoutMs), ("visaResource", visaResource),
            ("setupCommands", setupCommands), ("writeCheck", writeCheck), ("daqmxDevice", daqmxDevice),
            ("snmpVersion", snmpVersion), ("snmpCommunity", snmpCommunity), ("snmpSecurityLevel", snmpSecurityLevel),
            ("snmpAuthProtocol", snmpAuthProtocol), ("snmpPrivacyProtocol", snmpPrivacyProtocol),
            ("snmpPrivacyPassword", snmpPrivacyPassword), ("snmpRetries", snmpRetries), ("fileFolder", fileFolder),
            ("fileName", fileName), ("fileMode", fileMode), ("fileFormat", fileFormat), ("fileEncoding", fileEncoding),
            ("fileSeparator", fileSeparator), ("fileDecimal", fileDecimal), ("fileHeaderRow", fileHeaderRow),
            ("fileWrites", fileWrites), ("fileHeaderText", fileHeaderText), ("fileLineEnd", fileLineEnd),
            ("databaseKind", databaseKind), ("databaseName", databaseName), ("databaseInstance", databaseInstance),
            ("databaseWindowsSignIn", databaseWindowsSignIn), ("databaseEncryption", databaseEncryption),
            ("databaseFile", databaseFile), ("databaseOdbc", databaseOdbc), ("netDaqBaseChannel", netDaqBaseChannel),
            ("netDaqScanSpeed", netDaqScanSpeed), ("minimumTransactionIntervalMs", minimumTransactionIntervalMs));

    /// <summary>The fields DeviceUpsert passes when it creates a GenericSerialTcp device:
    /// the driver takes host, port of them; any other one given is refused.</summary>
    private static bool ModifyingBusAccess(
        string? host, int? port, int? rack, int? slot, string? s7Access, string? controllerFamily, string? amsNetId,
        string? plcAmsNetId, int? deviceId, string? matterNodeId, string? identifier, string? username,
        string? password, string? bearerToken, string? framing, string? serialLineId, int? unitId,
        string? mqttBrokerId, string? mqttMode, string? sparkplugGroupId, string? sparkplugEdgeNodeId,
        string? sparkplugDeviceId, string? omronProtocol, string? finsTransport, int? finsNetwork, int? finsNode,
        int? finsUnit, int? finsSourceNode, int? finsResponseTimeoutMs, string? visaResource, string? setupCommands,
        string? writeCheck, string? daqmxDevice, string? snmpVersion, string? snmpCommunity, string? snmpSecurityLevel,
        string? snmpAuthProtocol, string? snmpPrivacyProtocol, string? snmpPrivacyPassword, int? snmpRetries,
        string? fileFolder, string? fileName, string? fileMode, string? fileFormat, string? fileEncoding,
        string? fileSeparator, string? fileDecimal, int? fileHeaderRow, bool? fileWrites, string? fileHeaderText,
        string? fileLineEnd, string? databaseKind, string? databaseName, string? databaseInstance,
        bool? databaseWindowsSignIn, string? databaseEncryption, string? databaseFile, string? databaseOdbc,
        int? netDaqBaseChannel, string? netDaqScanSpeed, int? minimumTransactionIntervalMs,
        out object? error) =>
        ForeignFieldGiven(out error,
            ("rack", rack), ("slot", slot), ("s7Access", s7Access), ("controllerFamily", controllerFamily),
            ("amsNetId", amsNetId), ("plcAmsNetId", plcAmsNetId), ("deviceId", deviceId),
            ("matterNodeId", matterNodeId), ("identifier", identifier), ("username", username), ("password", password),
            ("bearerToken", bearerToken), ("framing", framing), ("serialLineId", serialLineId), ("unitId", unitId),
            ("mqttBrokerId", mqttBrokerId), ("mqttMode", mqttMode), ("sparkplugGroupId", sparkplugGroupId),
            ("sparkplugEdgeNodeId", sparkplugEdgeNodeId), ("sparkplugDeviceId", sparkplugDeviceId),
            ("omronProtocol", omronProtocol), ("finsTransport", finsTransport), ("finsNetwork", finsNetwork),
            ("finsNode", finsNode), ("finsUnit", finsUnit), ("finsSourceNode", finsSourceNode),
            ("finsResponseTimeoutMs", finsResponseTimeoutMs), ("visaResource", visaResource),
            ("setupCommands", setupCommands), ("writeCheck", writeCheck), ("daqmxDevice", daqmxDevice),
            ("snmpVersion", snmpVersion), ("snmpCommunity", snmpCommunity), ("snmpSecurityLevel", snmpSecurityLevel),
            ("snmpAuthProtocol", snmpAuthProtocol), ("snmpPrivacyProtocol", snmpPrivacyProtocol),
            ("snmpPrivacyPassword", snmpPrivacyPassword), ("snmpRetries", snmpRetries), ("fileFolder", fileFolder),
            ("fileName", fileName), ("fileMode", fileMode), ("fileFormat", fileFormat), ("fileEncoding", fileEncoding),
            ("fileSeparator", fileSeparator), ("fileDecimal", fileDecimal), ("fileHeaderRow", fileHeaderRow),
            ("fileWrites", fileWrites), ("fileHeaderText", fileHeaderText), ("fileLineEnd", fileLineEnd),
            ("databaseKind", databaseKind), ("databaseName", databaseName), ("databaseInstance", databaseInstance),
            ("databaseWindowsSignIn", databaseWindowsSignIn), ("databaseEncryption", databaseEncryption),
            ("databaseFile", databaseFile), ("databaseOdbc", databaseOdbc), ("netDaqBaseChannel", netDaqBaseChannel),
            ("netDaqScanSpeed", netDaqScanSpeed), ("minimumTransactionIntervalMs", minimumTransactionIntervalMs));

    /// <summary>The fields DeviceUpsert passes when it creates a Scpi device:
    /// the driver takes host, port, transport, terminator, responseTimeoutMs of them; any other one given is refused.</summary>
    private static bool ModifyingBusAccess(
        string? host, int? port, int? rack, int? slot, string? s7Access, string? controllerFamily, string? amsNetId,
        string? plcAmsNetId, int? deviceId, string? matterNodeId, string? identifier, string? username,
        string? password, string? bearerToken, string? framing, string? serialLineId, int? unitId,
        string? mqttBrokerId, string? mqttMode, string? sparkplugGroupId, string? sparkplugEdgeNodeId,
        string? sparkplugDeviceId, string? omronProtocol, string? finsTransport, int? finsNetwork, int? finsNode,
        int? finsUnit, int? finsSourceNode, int? finsResponseTimeoutMs, string? transport, string? notation,
        string? messageEnd, string? startMarker, string? terminator, int? messageLength, int? silenceGapMs,
        int? responseTimeoutMs, string? checksum, string? checksumFormat, string? checksumPlacement,
        int? checksumSkipFirst, int? checksumSkipLast, int? silenceTimeoutSeconds, string? daqmxDevice,
        string? snmpVersion, string? snmpCommunity, string? snmpSecurityLevel, string? snmpAuthProtocol,
        string? snmpPrivacyProtocol, string? snmpPrivacyPassword, int? snmpRetries, string? fileFolder,
        string? fileName, string? fileMode, string? fileFormat, string? fileEncoding, string? fileSeparator,
        string? fileDecimal, int? fileHeaderRow, bool? fileWrites, string? fileHeaderText, string? fileLineEnd,
        string? databaseKind, string? databaseName, string? databaseInstance, bool? databaseWindowsSignIn,
        string? databaseEncryption, string? databaseFile, string? databaseOdbc, int? netDaqBaseChannel,
        string? netDaqScanSpeed, int? minimumTransactionIntervalMs,
        out object? error) =>
        ForeignFieldGiven(out error,
            ("rack", rack), ("slot", slot), ("s7Access", s7Access), ("controllerFamily", controllerFamily),
            ("amsNetId", amsNetId), ("plcAmsNetId", plcAmsNetId), ("deviceId", deviceId),
            ("matterNodeId", matterNodeId), ("identifier", identifier), ("username", username), ("password", password),
            ("bearerToken", bearerToken), ("framing", framing), ("serialLineId", serialLineId), ("unitId", unitId),
            ("mqttBrokerId", mqttBrokerId), ("mqttMode", mqttMode), ("sparkplugGroupId", sparkplugGroupId),
            ("sparkplugEdgeNodeId", sparkplugEdgeNodeId), ("sparkplugDeviceId", sparkplugDeviceId),
            ("omronProtocol", omronProtocol), ("finsTransport", finsTransport), ("finsNetwork", finsNetwork),
            ("finsNode", finsNode), ("finsUnit", finsUnit), ("finsSourceNode", finsSourceNode),
            ("finsResponseTimeoutMs", finsResponseTimeoutMs), ("notation", notation), ("messageEnd", messageEnd),
            ("startMarker", startMarker), ("messageLength", messageLength), ("silenceGapMs", silenceGapMs),
            ("checksum", checksum), ("checksumFormat", checksumFormat), ("checksumPlacement", checksumPlacement),
            ("checksumSkipFirst", checksumSkipFirst), ("checksumSkipLast", checksumSkipLast),
            ("silenceTimeoutSeconds", silenceTimeoutSeconds), ("daqmxDevice", daqmxDevice),
            ("snmpVersion", snmpVersion), ("snmpCommunity", snmpCommunity), ("snmpSecurityLevel", snmpSecurityLevel),
            ("snmpAuthProtocol", snmpAuthProtocol), ("snmpPrivacyProtocol", snmpPrivacyProtocol),
            ("snmpPrivacyPassword", snmpPrivacyPassword), ("snmpRetries", snmpRetries), ("fileFolder", fileFolder),
            ("fileName", fileName), ("fileMode", fileMode), ("fileFormat", fileFormat), ("fileEncoding", fileEncoding),
            ("fileSeparator", fileSeparator), ("fileDecimal", fileDecimal), ("fileHeaderRow", fileHeaderRow),
            ("fileWrites", fileWrites), ("fileHeaderText", fileHeaderText), ("fileLineEnd", fileLineEnd),
            ("databaseKind", databaseKind), ("databaseName", databaseName), ("databaseInstance", databaseInstance),
            ("databaseWindowsSignIn", databaseWindowsSignIn), ("databaseEncryption", databaseEncryption),
            ("databaseFile", databaseFile), ("databaseOdbc", databaseOdbc), ("netDaqBaseChannel", netDaqBaseChannel),
            ("netDaqScanSpeed", netDaqScanSpeed), ("minimumTransactionIntervalMs", minimumTransactionIntervalMs));

    /// <summary>The fields DeviceUpsert passes when it creates a NiDaqmx device:
    /// none of them belongs to the driver, so any one given is refused.</summary>
    private static bool ModifyingBusAccess(
        string? host, int? port, int? rack, int? slot, string? s7Access, string? controllerFamily, string? amsNetId,
        string? plcAmsNetId, int? deviceId, string? matterNodeId, string? identifier, string? username,
        string? password, string? bearerToken, string? framing, string? serialLineId, int? unitId,
        string? mqttBrokerId, string? mqttMode, string? sparkplugGroupId, string? sparkplugEdgeNodeId,
        string? sparkplugDeviceId, string? omronProtocol, string? finsTransport, int? finsNetwork, int? finsNode,
        int? finsUnit, int? finsSourceNode, int? finsResponseTimeoutMs, string? transport, string? notation,
        string? messageEnd, string? startMarker, string? terminator, int? messageLength, int? silenceGapMs,
        int? responseTimeoutMs, string? checksum, string? checksumFormat, string? checksumPlacement,
        int? checksumSkipFirst, int? checksumSkipLast, int? silenceTimeoutSeconds, string? visaResource,
        string? setupCommands, string? writeCheck, string? snmpVersion, string? snmpCommunity,
        string? snmpSecurityLevel, string? snmpAuthProtocol, string? snmpPrivacyProtocol, string? snmpPrivacyPassword,
        int? snmpRetries, string? fileFolder, string? fileName, string? fileMode, string? fileFormat,
        string? fileEncoding, string? fileSeparator, string? fileDecimal, int? fileHeaderRow, bool? fileWrites,
        string? fileHeaderText, string? fileLineEnd, string? databaseKind, string? databaseName,
        string? databaseInstance, bool? databaseWindowsSignIn, string? databaseEncryption, string? databaseFile,
        string? databaseOdbc, int? netDaqBaseChannel, string? netDaqScanSpeed, int? minimumTransactionIntervalMs,
        out object? error) =>
        ForeignFieldGiven(out error,
            ("host", host), ("port", port), ("rack", rack), ("slot", slot), ("s7Access", s7Access),
            ("controllerFamily", controllerFamily), ("amsNetId", amsNetId), ("plcAmsNetId", plcAmsNetId),
            ("deviceId", deviceId), ("matterNodeId", matterNodeId), ("identifier", identifier), ("username", username),
            ("password", password), ("bearerToken", bearerToken), ("framing", framing), ("serialLineId", serialLineId),
            ("unitId", unitId), ("mqttBrokerId", mqttBrokerId), ("mqttMode", mqttMode),
            ("sparkplugGroupId", sparkplugGroupId), ("sparkplugEdgeNodeId", sparkplugEdgeNodeId),
            ("sparkplugDeviceId", sparkplugDeviceId), ("omronProtocol", omronProtocol),
            ("finsTransport", finsTransport), ("finsNetwork", finsNetwork), ("finsNode", finsNode),
            ("finsUnit", finsUnit), ("finsSourceNode", finsSourceNode),
            ("finsResponseTimeoutMs", finsResponseTimeoutMs), ("transport", transport), ("notation", notation),
            ("messageEnd", messageEnd), ("startMarker", startMarker), ("terminator", terminator),
            ("messageLength", messageLength), ("silenceGapMs", silenceGapMs), ("responseTimeoutMs", responseTimeoutMs),
            ("checksum", checksum), ("checksumFormat", checksumFormat), ("checksumPlacement", checksumPlacement),
            ("checksumSkipFirst", checksumSkipFirst), ("checksumSkipLast", checksumSkipLast),
            ("silenceTimeoutSeconds", silenceTimeoutSeconds), ("visaResource", visaResource),
            ("setupCommands", setupCommands), ("writeCheck", writeCheck), ("snmpVersion", snmpVersion),
            ("snmpCommunity", snmpCommunity), ("snmpSecurityLevel", snmpSecurityLevel),
            ("snmpAuthProtocol", snmpAuthProtocol), ("snmpPrivacyProtocol", snmpPrivacyProtocol),
            ("snmpPrivacyPassword", snmpPrivacyPassword), ("snmpRetries", snmpRetries), ("fileFolder", fileFolder),
            ("fileName", fileName), ("fileMode", fileMode), ("fileFormat", fileFormat), ("fileEncoding", fileEncoding),
            ("fileSeparator", fileSeparator), ("fileDecimal", fileDecimal), ("fileHeaderRow", fileHeaderRow),
            ("fileWrites", fileWrites), ("fileHeaderText", fileHeaderText), ("fileLineEnd", fileLineEnd),
            ("databaseKind", databaseKind), ("databaseName", databaseName), ("databaseInstance", databaseInstance),
            ("databaseWindowsSignIn", databaseWindowsSignIn), ("databaseEncryption", databaseEncryption),
            ("databaseFile", databaseFile), ("databaseOdbc", databaseOdbc), ("netDaqBaseChannel", netDaqBaseChannel),
            ("netDaqScanSpeed", netDaqScanSpeed), ("minimumTransactionIntervalMs", minimumTransactionIntervalMs));

    /// <summary>The fields DeviceUpsert passes when it creates a Snmp device:
    /// the driver takes host, port, responseTimeoutMs of them; any other one given is refused.</summary>
    private static bool ModifyingBusAccess(
        string? host, int? port, int? rack, int? slot, string? s7Access, string? controllerFamily, string? amsNetId,
        string? plcAmsNetId, int? deviceId, string? matterNodeId, string? identifier, string? username,
        string? password, string? bearerToken, string? framing, string? serialLineId, int? unitId,
        string? mqttBrokerId, string? mqttMode, string? sparkplugGroupId, string? sparkplugEdgeNodeId,
        string? sparkplugDeviceId, string? omronProtocol, string? finsTransport, int? finsNetwork, int? finsNode,
        int? finsUnit, int? finsSourceNode, int? finsResponseTimeoutMs, string? transport, string? notation,
        string? messageEnd, string? startMarker, string? terminator, int? messageLength, int? silenceGapMs,
        int? responseTimeoutMs, string? checksum, string? checksumFormat, string? checksumPlacement,
        int? checksumSkipFirst, int? checksumSkipLast, int? silenceTimeoutSeconds, string? visaResource,
        string? setupCommands, string? writeCheck, string? daqmxDevice, string? fileFolder, string? fileName,
        string? fileMode, string? fileFormat, string? fileEncoding, string? fileSeparator, string? fileDecimal,
        int? fileHeaderRow, bool? fileWrites, string? fileHeaderText, string? fileLineEnd, string? databaseKind,
        string? databaseName, string? databaseInstance, bool? databaseWindowsSignIn, string? databaseEncryption,
        string? databaseFile, string? databaseOdbc, int? netDaqBaseChannel, string? netDaqScanSpeed,
        int? minimumTransactionIntervalMs,
        out object? error) =>
        ForeignFieldGiven(out error,
            ("rack", rack), ("slot", slot), ("s7Access", s7Access), ("controllerFamily", controllerFamily),
            ("amsNetId", amsNetId), ("plcAmsNetId", plcAmsNetId), ("deviceId", deviceId),
            ("matterNodeId", matterNodeId), ("identifier", identifier), ("username", username), ("password", password),
            ("bearerToken", bearerToken), ("framing", framing), ("serialLineId", serialLineId), ("unitId", unitId),
            ("mqttBrokerId", mqttBrokerId), ("mqttMode", mqttMode), ("sparkplugGroupId", sparkplugGroupId),
            ("sparkplugEdgeNodeId", sparkplugEdgeNodeId), ("sparkplugDeviceId", sparkplugDeviceId),
            ("omronProtocol", omronProtocol), ("finsTransport", finsTransport), ("finsNetwork", finsNetwork),
            ("finsNode", finsNode), ("finsUnit", finsUnit), ("finsSourceNode", finsSourceNode),
            ("finsResponseTimeoutMs", finsResponseTimeoutMs), ("transport", transport), ("notation", notation),
            ("messageEnd", messageEnd), ("startMarker", startMarker), ("terminator", terminator),
            ("messageLength", messageLength), ("silenceGapMs", silenceGapMs), ("checksum", checksum),
            ("checksumFormat", checksumFormat), ("checksumPlacement", checksumPlacement),
            ("checksumSkipFirst", checksumSkipFirst), ("checksumSkipLast", checksumSkipLast),
            ("silenceTimeoutSeconds", silenceTimeoutSeconds), ("visaResource", visaResource),
            ("setupCommands", setupCommands), ("writeCheck", writeCheck), ("daqmxDevice", daqmxDevice),
            ("fileFolder", fileFolder), ("fileName", fileName), ("fileMode", fileMode), ("fileFormat", fileFormat),
            ("fileEncoding", fileEncoding), ("fileSeparator", fileSeparator), ("fileDecimal", fileDecimal),
            ("fileHeaderRow", fileHeaderRow), ("fileWrites", fileWrites), ("fileHeaderText", fileHeaderText),
            ("fileLineEnd", fileLineEnd), ("databaseKind", databaseKind), ("databaseName", databaseName),
            ("databaseInstance", databaseInstance), ("databaseWindowsSignIn", databaseWindowsSignIn),
            ("databaseEncryption", databaseEncryption), ("databaseFile", databaseFile), ("databaseOdbc", databaseOdbc),
            ("netDaqBaseChannel", netDaqBaseChannel), ("netDaqScanSpeed", netDaqScanSpeed),
            ("minimumTransactionIntervalMs", minimumTransactionIntervalMs));

    /// <summary>The fields DeviceUpsert passes when it creates a File device:
    /// none of them belongs to the driver, so any one given is refused.</summary>
    private static bool ModifyingBusAccess(
        string? host, int? port, int? rack, int? slot, string? s7Access, string? controllerFamily, string? amsNetId,
        string? plcAmsNetId, int? deviceId, string? matterNodeId, string? identifier, string? username,
        string? password, string? bearerToken, string? framing, string? serialLineId, int? unitId,
        string? mqttBrokerId, string? mqttMode, string? sparkplugGroupId, string? sparkplugEdgeNodeId,
        string? sparkplugDeviceId, string? omronProtocol, string? finsTransport, int? finsNetwork, int? finsNode,
        int? finsUnit, int? finsSourceNode, int? finsResponseTimeoutMs, string? transport, string? notation,
        string? messageEnd, string? startMarker, string? terminator, int? messageLength, int? silenceGapMs,
        int? responseTimeoutMs, string? checksum, string? checksumFormat, string? checksumPlacement,
        int? checksumSkipFirst, int? checksumSkipLast, int? silenceTimeoutSeconds, string? visaResource,
        string? setupCommands, string? writeCheck, string? daqmxDevice, string? snmpVersion, string? snmpCommunity,
        string? snmpSecurityLevel, string? snmpAuthProtocol, string? snmpPrivacyProtocol, string? snmpPrivacyPassword,
        int? snmpRetries, string? databaseKind, string? databaseName, string? databaseInstance,
        bool? databaseWindowsSignIn, string? databaseEncryption, string? databaseFile, string? databaseOdbc,
        int? netDaqBaseChannel, string? netDaqScanSpeed, int? minimumTransactionIntervalMs,
        out object? error) =>
        ForeignFieldGiven(out error,
            ("host", host), ("port", port), ("rack", rack), ("slot", slot), ("s7Access", s7Access),
            ("controllerFamily", controllerFamily), ("amsNetId", amsNetId), ("plcAmsNetId", plcAmsNetId),
            ("deviceId", deviceId), ("matterNodeId", matterNodeId), ("identifier", identifier), ("username", username),
            ("password", password), ("bearerToken", bearerToken), ("framing", framing), ("serialLineId", serialLineId),
            ("unitId", unitId), ("mqttBrokerId", mqttBrokerId), ("mqttMode", mqttMode),
            ("sparkplugGroupId", sparkplugGroupId), ("sparkplugEdgeNodeId", sparkplugEdgeNodeId),
            ("sparkplugDeviceId", sparkplugDeviceId), ("omronProtocol", omronProtocol),
            ("finsTransport", finsTransport), ("finsNetwork", finsNetwork), ("finsNode", finsNode),
            ("finsUnit", finsUnit), ("finsSourceNode", finsSourceNode),
            ("finsResponseTimeoutMs", finsResponseTimeoutMs), ("transport", transport), ("notation", notation),
            ("messageEnd", messageEnd), ("startMarker", startMarker), ("terminator", terminator),
            ("messageLength", messageLength), ("silenceGapMs", silenceGapMs), ("responseTimeoutMs", responseTimeoutMs),
            ("checksum", checksum), ("checksumFormat", checksumFormat), ("checksumPlacement", checksumPlacement),
            ("checksumSkipFirst", checksumSkipFirst), ("checksumSkipLast", checksumSkipLast),
            ("silenceTimeoutSeconds", silenceTimeoutSeconds), ("visaResource", visaResource),
            ("setupCommands", setupCommands), ("writeCheck", writeCheck), ("daqmxDevice", daqmxDevice),
            ("snmpVersion", snmpVersion), ("snmpCommunity", snmpCommunity), ("snmpSecurityLevel", snmpSecurityLevel),
            ("snmpAuthProtocol", snmpAuthProtocol), ("snmpPrivacyProtocol", snmpPrivacyProtocol),
            ("snmpPrivacyPassword", snmpPrivacyPassword), ("snmpRetries", snmpRetries), ("databaseKind", databaseKind),
            ("databaseName", databaseName), ("databaseInstance", databaseInstance),
            ("databaseWindowsSignIn", databaseWindowsSignIn), ("databaseEncryption", databaseEncryption),
            ("databaseFile", databaseFile), ("databaseOdbc", databaseOdbc), ("netDaqBaseChannel", netDaqBaseChannel),
            ("netDaqScanSpeed", netDaqScanSpeed), ("minimumTransactionIntervalMs", minimumTransactionIntervalMs));

    /// <summary>The fields DeviceUpsert passes when it creates a Database device:
    /// the driver takes host, port, username, password of them; any other one given is refused.</summary>
    private static bool ModifyingBusAccess(
        string? host, int? port, int? rack, int? slot, string? s7Access, string? controllerFamily, string? amsNetId,
        string? plcAmsNetId, int? deviceId, string? matterNodeId, string? identifier, string? username,
        string? password, string? bearerToken, string? framing, string? serialLineId, int? unitId,
        string? mqttBrokerId, string? mqttMode, string? sparkplugGroupId, string? sparkplugEdgeNodeId,
        string? sparkplugDeviceId, string? omronProtocol, string? finsTransport, int? finsNetwork, int? finsNode,
        int? finsUnit, int? finsSourceNode, int? finsResponseTimeoutMs, string? transport, string? notation,
        string? messageEnd, string? startMarker, string? terminator, int? messageLength, int? silenceGapMs,
        int? responseTimeoutMs, string? checksum, string? checksumFormat, string? checksumPlacement,
        int? checksumSkipFirst, int? checksumSkipLast, int? silenceTimeoutSeconds, string? visaResource,
        string? setupCommands, string? writeCheck, string? daqmxDevice, string? snmpVersion, string? snmpCommunity,
        string? snmpSecurityLevel, string? snmpAuthProtocol, string? snmpPrivacyProtocol, string? snmpPrivacyPassword,
        int? snmpRetries, string? fileFolder, string? fileName, string? fileMode, string? fileFormat,
        string? fileEncoding, string? fileSeparator, string? fileDecimal, int? fileHeaderRow, bool? fileWrites,
        string? fileHeaderText, string? fileLineEnd, int? minimumTransactionIntervalMs,
        out object? error) =>
        ForeignFieldGiven(out error,
            ("rack", rack), ("slot", slot), ("s7Access", s7Access), ("controllerFamily", controllerFamily),
            ("amsNetId", amsNetId), ("plcAmsNetId", plcAmsNetId), ("deviceId", deviceId),
            ("matterNodeId", matterNodeId), ("identifier", identifier), ("bearerToken", bearerToken),
            ("framing", framing), ("serialLineId", serialLineId), ("unitId", unitId), ("mqttBrokerId", mqttBrokerId),
            ("mqttMode", mqttMode), ("sparkplugGroupId", sparkplugGroupId),
            ("sparkplugEdgeNodeId", sparkplugEdgeNodeId), ("sparkplugDeviceId", sparkplugDeviceId),
            ("omronProtocol", omronProtocol), ("finsTransport", finsTransport), ("finsNetwork", finsNetwork),
            ("finsNode", finsNode), ("finsUnit", finsUnit), ("finsSourceNode", finsSourceNode),
            ("finsResponseTimeoutMs", finsResponseTimeoutMs), ("transport", transport), ("notation", notation),
            ("messageEnd", messageEnd), ("startMarker", startMarker), ("terminator", terminator),
            ("messageLength", messageLength), ("silenceGapMs", silenceGapMs), ("responseTimeoutMs", responseTimeoutMs),
            ("checksum", checksum), ("checksumFormat", checksumFormat), ("checksumPlacement", checksumPlacement),
            ("checksumSkipFirst", checksumSkipFirst), ("checksumSkipLast", checksumSkipLast),
            ("silenceTimeoutSeconds", silenceTimeoutSeconds), ("visaResource", visaResource),
            ("setupCommands", setupCommands), ("writeCheck", writeCheck), ("daqmxDevice", daqmxDevice),
            ("snmpVersion", snmpVersion), ("snmpCommunity", snmpCommunity), ("snmpSecurityLevel", snmpSecurityLevel),
            ("snmpAuthProtocol", snmpAuthProtocol), ("snmpPrivacyProtocol", snmpPrivacyProtocol),
            ("snmpPrivacyPassword", snmpPrivacyPassword), ("snmpRetries", snmpRetries), ("fileFolder", fileFolder),
            ("fileName", fileName), ("fileMode", fileMode), ("fileFormat", fileFormat), ("fileEncoding", fileEncoding),
            ("fileSeparator", fileSeparator), ("fileDecimal", fileDecimal), ("fileHeaderRow", fileHeaderRow),
            ("fileWrites", fileWrites), ("fileHeaderText", fileHeaderText), ("fileLineEnd", fileLineEnd),
            ("minimumTransactionIntervalMs", minimumTransactionIntervalMs));

    /// <summary>The fields DeviceUpsert passes when it creates a FlukeNetDaq device:
    /// none of them belongs to the driver, so any one given is refused.</summary>
    private static bool ModifyingBusAccess(
        string? host, int? port, int? rack, int? slot, string? s7Access, string? controllerFamily, string? amsNetId,
        string? plcAmsNetId, int? deviceId, string? matterNodeId, string? identifier, string? username,
        string? password, string? bearerToken, string? framing, string? serialLineId, int? unitId,
        string? mqttBrokerId, string? mqttMode, string? sparkplugGroupId, string? sparkplugEdgeNodeId,
        string? sparkplugDeviceId, string? omronProtocol, string? finsTransport, int? finsNetwork, int? finsNode,
        int? finsUnit, int? finsSourceNode, int? finsResponseTimeoutMs, string? transport, string? notation,
        string? messageEnd, string? startMarker, string? terminator, int? messageLength, int? silenceGapMs,
        int? responseTimeoutMs, string? checksum, string? checksumFormat, string? checksumPlacement,
        int? checksumSkipFirst, int? checksumSkipLast, int? silenceTimeoutSeconds, string? visaResource,
        string? setupCommands, string? writeCheck, string? daqmxDevice, string? snmpVersion, string? snmpCommunity,
        string? snmpSecurityLevel, string? snmpAuthProtocol, string? snmpPrivacyProtocol, string? snmpPrivacyPassword,
        int? snmpRetries, string? fileFolder, string? fileName, string? fileMode, string? fileFormat,
        string? fileEncoding, string? fileSeparator, string? fileDecimal, int? fileHeaderRow, bool? fileWrites,
        string? fileHeaderText, string? fileLineEnd, string? databaseKind, string? databaseName,
        string? databaseInstance, bool? databaseWindowsSignIn, string? databaseEncryption, string? databaseFile,
        string? databaseOdbc, int? minimumTransactionIntervalMs,
        out object? error) =>
        ForeignFieldGiven(out error,
            ("host", host), ("port", port), ("rack", rack), ("slot", slot), ("s7Access", s7Access),
            ("controllerFamily", controllerFamily), ("amsNetId", amsNetId), ("plcAmsNetId", plcAmsNetId),
            ("deviceId", deviceId), ("matterNodeId", matterNodeId), ("identifier", identifier), ("username", username),
            ("password", password), ("bearerToken", bearerToken), ("framing", framing), ("serialLineId", serialLineId),
            ("unitId", unitId), ("mqttBrokerId", mqttBrokerId), ("mqttMode", mqttMode),
            ("sparkplugGroupId", sparkplugGroupId), ("sparkplugEdgeNodeId", sparkplugEdgeNodeId),
            ("sparkplugDeviceId", sparkplugDeviceId), ("omronProtocol", omronProtocol),
            ("finsTransport", finsTransport), ("finsNetwork", finsNetwork), ("finsNode", finsNode),
            ("finsUnit", finsUnit), ("finsSourceNode", finsSourceNode),
            ("finsResponseTimeoutMs", finsResponseTimeoutMs), ("transport", transport), ("notation", notation),
            ("messageEnd", messageEnd), ("startMarker", startMarker), ("terminator", terminator),
            ("messageLength", messageLength), ("silenceGapMs", silenceGapMs), ("responseTimeoutMs", responseTimeoutMs),
            ("checksum", checksum), ("checksumFormat", checksumFormat), ("checksumPlacement", checksumPlacement),
            ("checksumSkipFirst", checksumSkipFirst), ("checksumSkipLast", checksumSkipLast),
            ("silenceTimeoutSeconds", silenceTimeoutSeconds), ("visaResource", visaResource),
            ("setupCommands", setupCommands), ("writeCheck", writeCheck), ("daqmxDevice", daqmxDevice),
            ("snmpVersion", snmpVersion), ("snmpCommunity", snmpCommunity), ("snmpSecurityLevel", snmpSecurityLevel),
            ("snmpAuthProtocol", snmpAuthProtocol), ("snmpPrivacyProtocol", snmpPrivacyProtocol),
            ("snmpPrivacyPassword", snmpPrivacyPassword), ("snmpRetries", snmpRetries), ("fileFolder", fileFolder),
            ("fileName", fileName), ("fileMode", fileMode), ("fileFormat", fileFormat), ("fileEncoding", fileEncoding),
            ("fileSeparator", fileSeparator), ("fileDecimal", fileDecimal), ("fileHeaderRow", fileHeaderRow),
            ("fileWrites", fileWrites), ("fileHeaderText", fileHeaderText), ("fileLineEnd", fileLineEnd),
            ("databaseKind", databaseKind), ("databaseName", databaseName), ("databaseInstance", databaseInstance),
            ("databaseWindowsSignIn", databaseWindowsSignIn), ("databaseEncryption", databaseEncryption),
            ("databaseFile", databaseFile), ("databaseOdbc", databaseOdbc),
            ("minimumTransactionIntervalMs", minimumTransactionIntervalMs));

    /// <summary>The fields DeviceUpsert passes when it creates a Omron device:
    /// the driver takes host, serialLineId, unitId of them; any other one given is refused.</summary>
    private static bool ModifyingBusAccess(
        string? host, int? port, int? rack, int? slot, string? s7Access, string? controllerFamily, string? amsNetId,
        string? plcAmsNetId, int? deviceId, string? matterNodeId, string? identifier, string? username,
        string? password, string? bearerToken, string? framing, string? serialLineId, int? unitId,
        string? mqttBrokerId, string? mqttMode, string? sparkplugGroupId, string? sparkplugEdgeNodeId,
        string? sparkplugDeviceId, string? transport, string? notation, string? messageEnd, string? startMarker,
        string? terminator, int? messageLength, int? silenceGapMs, int? responseTimeoutMs, string? checksum,
        string? checksumFormat, string? checksumPlacement, int? checksumSkipFirst, int? checksumSkipLast,
        int? silenceTimeoutSeconds, string? visaResource, string? setupCommands, string? writeCheck,
        string? daqmxDevice, string? snmpVersion, string? snmpCommunity, string? snmpSecurityLevel,
        string? snmpAuthProtocol, string? snmpPrivacyProtocol, string? snmpPrivacyPassword, int? snmpRetries,
        string? fileFolder, string? fileName, string? fileMode, string? fileFormat, string? fileEncoding,
        string? fileSeparator, string? fileDecimal, int? fileHeaderRow, bool? fileWrites, string? fileHeaderText,
        string? fileLineEnd, string? databaseKind, string? databaseName, string? databaseInstance,
        bool? databaseWindowsSignIn, string? databaseEncryption, string? databaseFile, string? databaseOdbc,
        int? netDaqBaseChannel, string? netDaqScanSpeed, int? minimumTransactionIntervalMs,
        out object? error) =>
        ForeignFieldGiven(out error,
            ("port", port), ("rack", rack), ("slot", slot), ("s7Access", s7Access),
            ("controllerFamily", controllerFamily), ("amsNetId", amsNetId), ("plcAmsNetId", plcAmsNetId),
            ("deviceId", deviceId), ("matterNodeId", matterNodeId), ("identifier", identifier), ("username", username),
            ("password", password), ("bearerToken", bearerToken), ("framing", framing), ("mqttBrokerId", mqttBrokerId),
            ("mqttMode", mqttMode), ("sparkplugGroupId", sparkplugGroupId),
            ("sparkplugEdgeNodeId", sparkplugEdgeNodeId), ("sparkplugDeviceId", sparkplugDeviceId),
            ("transport", transport), ("notation", notation), ("messageEnd", messageEnd), ("startMarker", startMarker),
            ("terminator", terminator), ("messageLength", messageLength), ("silenceGapMs", silenceGapMs),
            ("responseTimeoutMs", responseTimeoutMs), ("checksum", checksum), ("checksumFormat", checksumFormat),
            ("checksumPlacement", checksumPlacement), ("checksumSkipFirst", checksumSkipFirst),
            ("checksumSkipLast", checksumSkipLast), ("silenceTimeoutSeconds", silenceTimeoutSeconds),
            ("visaResource", visaResource), ("setupCommands", setupCommands), ("writeCheck", writeCheck),
            ("daqmxDevice", daqmxDevice), ("snmpVersion", snmpVersion), ("snmpCommunity", snmpCommunity),
            ("snmpSecurityLevel", snmpSecurityLevel), ("snmpAuthProtocol", snmpAuthProtocol),
            ("snmpPrivacyProtocol", snmpPrivacyProtocol), ("snmpPrivacyPassword", snmpPrivacyPassword),
            ("snmpRetries", snmpRetries), ("fileFolder", fileFolder), ("fileName", fileName), ("fileMode", fileMode),
            ("fileFormat", fileFormat), ("fileEncoding", fileEncoding), ("fileSeparator", fileSeparator),
            ("fileDecimal", fileDecimal), ("fileHeaderRow", fileHeaderRow), ("fileWrites", fileWrites),
            ("fileHeaderText", fileHeaderText), ("fileLineEnd", fileLineEnd), ("databaseKind", databaseKind),
            ("databaseName", databaseName), ("databaseInstance", databaseInstance),
            ("databaseWindowsSignIn", databaseWindowsSignIn), ("databaseEncryption", databaseEncryption),
            ("databaseFile", databaseFile), ("databaseOdbc", databaseOdbc), ("netDaqBaseChannel", netDaqBaseChannel),
            ("netDaqScanSpeed", netDaqScanSpeed), ("minimumTransactionIntervalMs", minimumTransactionIntervalMs));

    /// <summary>The fields DeviceUpsert passes when it creates a Siemens, ModbusTcp, Rockwell, Beckhoff, Matter, BacNet, Http, AvevaPi, Ocpp and OpcUa device:
    /// the driver takes host, port, controllerFamily, amsNetId, deviceId, identifier, username, password, bearerToken, framing, unitId, minimumTransactionIntervalMs of them; any other one given is refused.</summary>
    private static bool ModifyingBusAccess(
        string? host, int? port, int? rack, int? slot, string? s7Access, string? controllerFamily, string? amsNetId,
        string? plcAmsNetId, int? deviceId, string? matterNodeId, string? identifier, string? username,
        string? password, string? bearerToken, string? framing, string? serialLineId, int? unitId,
        string? mqttBrokerId, string? mqttMode, string? sparkplugGroupId, string? sparkplugEdgeNodeId,
        string? sparkplugDeviceId, string? transport, string? notation, string? messageEnd, string? startMarker,
        string? terminator, int? messageLength, int? silenceGapMs, int? responseTimeoutMs, string? checksum,
        string? checksumFormat, string? checksumPlacement, int? checksumSkipFirst, int? checksumSkipLast,
        int? silenceTimeoutSeconds, string? omronProtocol, string? finsTransport, int? finsNetwork, int? finsNode,
        int? finsUnit, int? finsSourceNode, int? finsResponseTimeoutMs, string? visaResource, string? setupCommands,
        string? writeCheck, string? daqmxDevice, string? snmpVersion, string? snmpCommunity, string? snmpSecurityLevel,
        string? snmpAuthProtocol, string? snmpPrivacyProtocol, string? snmpPrivacyPassword, int? snmpRetries,
        string? fileFolder, string? fileName, string? fileMode, string? fileFormat, string? fileEncoding,
        string? fileSeparator, string? fileDecimal, int? fileHeaderRow, bool? fileWrites, string? fileHeaderText,
        string? fileLineEnd, string? databaseKind, string? databaseName, string? databaseInstance,
        bool? databaseWindowsSignIn, string? databaseEncryption, string? databaseFile, string? databaseOdbc,
        int? netDaqBaseChannel, string? netDaqScanSpeed, int? minimumTransactionIntervalMs,
        out object? error) =>
        ForeignFieldGiven(out error,
            ("rack", rack), ("slot", slot), ("s7Access", s7Access), ("plcAmsNetId", plcAmsNetId),
            ("matterNodeId", matterNodeId), ("serialLineId", serialLineId), ("mqttBrokerId", mqttBrokerId),
            ("mqttMode", mqttMode), ("sparkplugGroupId", sparkplugGroupId),
            ("sparkplugEdgeNodeId", sparkplugEdgeNodeId), ("sparkplugDeviceId", sparkplugDeviceId),
            ("transport", transport), ("notation", notation), ("messageEnd", messageEnd), ("startMarker", startMarker),
            ("terminator", terminator), ("messageLength", messageLength), ("silenceGapMs", silenceGapMs),
            ("responseTimeoutMs", responseTimeoutMs), ("checksum", checksum), ("checksumFormat", checksumFormat),
            ("checksumPlacement", checksumPlacement), ("checksumSkipFirst", checksumSkipFirst),
            ("checksumSkipLast", checksumSkipLast), ("silenceTimeoutSeconds", silenceTimeoutSeconds),
            ("omronProtocol", omronProtocol), ("finsTransport", finsTransport), ("finsNetwork", finsNetwork),
            ("finsNode", finsNode), ("finsUnit", finsUnit), ("finsSourceNode", finsSourceNode),
            ("finsResponseTimeoutMs", finsResponseTimeoutMs), ("visaResource", visaResource),
            ("setupCommands", setupCommands), ("writeCheck", writeCheck), ("daqmxDevice", daqmxDevice),
            ("snmpVersion", snmpVersion), ("snmpCommunity", snmpCommunity), ("snmpSecurityLevel", snmpSecurityLevel),
            ("snmpAuthProtocol", snmpAuthProtocol), ("snmpPrivacyProtocol", snmpPrivacyProtocol),
            ("snmpPrivacyPassword", snmpPrivacyPassword), ("snmpRetries", snmpRetries), ("fileFolder", fileFolder),
            ("fileName", fileName), ("fileMode", fileMode), ("fileFormat", fileFormat), ("fileEncoding", fileEncoding),
            ("fileSeparator", fileSeparator), ("fileDecimal", fileDecimal), ("fileHeaderRow", fileHeaderRow),
            ("fileWrites", fileWrites), ("fileHeaderText", fileHeaderText), ("fileLineEnd", fileLineEnd),
            ("databaseKind", databaseKind), ("databaseName", databaseName), ("databaseInstance", databaseInstance),
            ("databaseWindowsSignIn", databaseWindowsSignIn), ("databaseEncryption", databaseEncryption),
            ("databaseFile", databaseFile), ("databaseOdbc", databaseOdbc), ("netDaqBaseChannel", netDaqBaseChannel),
            ("netDaqScanSpeed", netDaqScanSpeed));
}
