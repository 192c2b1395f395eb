using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Desktop.Application.Mcp;

/// <summary>device_upsert's update path: the supplied fields onto a copy of the device, checked, then saved.</summary>
public sealed partial class ConnectorConfigTools
{
    /// <summary>
    /// Changes only the fields the call supplied on an existing device; its driver never changes. A field the driver
    /// does not take is refused, and so is any value its driver refuses. The work is done on a detached copy, so a
    /// refusal or a failed save leaves the device as it was. A new folder is filed through the rename service, which
    /// rewrites every reference to the device's tag addresses.
    /// </summary>
    private async Task<object> ApplyUpdateAsync(Device existing, bool? enabled, string? host, int? port, int? unitId,
        int? pollingIntervalMs, int? loRaWanSilenceTimeoutSeconds, int? minimumTransactionIntervalMs,
        string? framing, string? serialLineId, string? mqttBrokerId, string? mqttMode, string? sparkplugGroupId,
        string? sparkplugEdgeNodeId, string? sparkplugDeviceId, int? rack, int? slot, string? s7Access,
        string? controllerFamily, string? amsNetId, string? plcAmsNetId, int? deviceId, string? matterNodeId,
        string? serverId, string? resourcePath, bool? usePlainHttp, bool? allowUnsecuredSession, string? identifier,
        string? username, string? password, string? bearerToken, string? transport, string? notation,
        string? messageEnd, string? startMarker, string? terminator, int? messageLength, int? silenceGapMs,
        int? responseTimeoutMs, string? checksum, string? checksumFormat, string? checksumPlacement,
        int? checksumSkipFirst, int? checksumSkipLast, int? silenceTimeoutSeconds, string? omronProtocol,
        string? finsTransport, int? finsNetwork, int? finsNode, int? finsUnit, int? finsSourceNode,
        int? finsResponseTimeoutMs, string? visaResource, string? setupCommands, string? writeCheck,
        string? daqmxDevice, string? snmpVersion, string? snmpCommunity, string? snmpSecurityLevel,
        string? snmpAuthProtocol, string? snmpPrivacyProtocol, string? snmpPrivacyPassword, int? snmpRetries,
        string? fileFolder, string? fileName, string? fileMode, string? fileFormat, string? fileEncoding,
        string? fileSeparator, string? fileDecimal, int? fileHeaderRow, bool? fileWrites, string? fileHeaderText,
        string? fileLineEnd, string? databaseKind, string? databaseName, string? databaseInstance,
        bool? databaseWindowsSignIn, string? databaseEncryption, string? databaseFile, string? databaseOdbc,
        string? folder, int? netDaqBaseChannel, string? netDaqScanSpeed, CancellationToken cancellationToken)
    {
        var kind = existing.DriverKind;
        var driver = existing.DriverInfo;

        // The folder is read first: a serial device is filed by its line, and a path deeper than two levels is refused.
        // The stored folder is kept aside, since filing the device moves the live one.
        var formerFolder = existing.FolderPath;
        string? filed = formerFolder;
        if (folder is not null)
        {
            if (existing.UsesSerialLine && folder.Trim().Length > 0)
                return Error($"Device '{existing.Name}' is on a serial line, which files it; it takes no folder.",
                    "Omit folder: the device shows under its serial line.");
            if (!DeviceFolderPath.TryNormalize(folder, out filed))
                return Error($"folder '{folder}' is deeper than two levels, or holds a control character.", "Pass at most two levels, e.g. 'Plant/Meters', or '' for the driver's own level.");
            // As on the Connector page, the spelling folds onto the folders drawn under the driver: those of its other
            // devices and the declared ones.
            IEnumerable<string> drawn = _communication.Connector.Devices
                .Where(other => other.Id != existing.Id && other.DriverKind == kind && other.FolderPath is not null)
                .Select(other => other.FolderPath);
            await using (var scope = _scopeFactory.CreateAsyncScope())
            {
                if (scope.ServiceProvider.GetService<IDeclaredFolderService>() is { } declared)
                    drawn = drawn.Concat(await declared.ListAsync(DeclaredFolderArea.ConnectorDevices, kind.ToString(), cancellationToken)
                        .ConfigureAwait(false));
                filed = DeviceFolderPath.Fold(filed, drawn.ToArray());
            }
        }

        // The Mqtt fields, and what an Mqtt device keeps none of, are the Mqtt helper's to refuse.
        if (MqttDeviceFieldRefusal(kind, mqttBrokerId, mqttMode, sparkplugGroupId, sparkplugEdgeNodeId, sparkplugDeviceId,
                host, port, unitId, serialLineId, rack, slot, amsNetId, deviceId, matterNodeId, serverId, resourcePath,
                identifier, username, password, bearerToken) is { } mqttRefusal)
            return mqttRefusal;

        // Every field no per-driver helper refuses is checked against the fields the driver takes. The port is left
        // to ApplyDeviceAddress, which knows the one port a driver without a port field always uses.
        var taken = DeviceFieldNames(driver).ToHashSet(StringComparer.Ordinal);
        if (kind == DriverKind.Omron)
        {
            // A Host Link PLC hangs on an Omron line and is addressed there by its unit number.
            taken.Add("serialLineId");
            if (existing.FinsTransport == FinsTransport.HostLink)
                taken.Add("unitId");
        }
        // A Rockwell controller's route is the slot alone.
        if (kind == DriverKind.Rockwell)
            taken.Remove("rack");
        (string Field, object? Value)[] shared =
        [
            ("host", host), ("unitId", unitId), ("serialLineId", serialLineId),
            ("minimumTransactionIntervalMs", minimumTransactionIntervalMs), ("framing", framing), ("rack", rack),
            ("slot", slot), ("controllerFamily", controllerFamily), ("amsNetId", amsNetId), ("plcAmsNetId", plcAmsNetId),
            ("deviceId", deviceId), ("matterNodeId", matterNodeId), ("serverId", serverId), ("resourcePath", resourcePath),
            ("usePlainHttp", usePlainHttp), ("allowUnsecuredSession", allowUnsecuredSession), ("identifier", identifier),
            ("username", username), ("password", password), ("bearerToken", bearerToken),
            ("loRaWanSilenceTimeoutSeconds", loRaWanSilenceTimeoutSeconds), ("transport", transport),
            ("terminator", terminator), ("responseTimeoutMs", responseTimeoutMs),
            ("silenceTimeoutSeconds", silenceTimeoutSeconds),
        ];
        if (ForeignFieldGiven(out var foreign, [.. shared.Where(field => !taken.Contains(field.Field))]))
            return foreign!;

        if (existing.UsesSerialLine && (host is not null || port is not null))
            return Error($"Device '{existing.Name}' is on a serial line; it takes no host or port.",
                "Omit host and port: the line names the equipment. A device never moves between a serial line and the network.");
        if (pollingIntervalMs is <= 0)
            return Error($"pollingIntervalMs {pollingIntervalMs} is not a positive interval.", "Pass the polling interval in ms, e.g. 1000.");
        if (loRaWanSilenceTimeoutSeconds is < 0)
            return Error($"loRaWanSilenceTimeoutSeconds {loRaWanSilenceTimeoutSeconds} is negative.", "Pass 0 to turn expiry off, or the seconds a sensor may stay silent.");
        if (rack is < 0 || slot is < 0 || deviceId is < 0)
            return Error("rack, slot and deviceId cannot be negative.", "Pass 0 or a positive number.");

        var copy = existing.CreateDetachedCopy();
        if (enabled is { } served)
            copy.Enabled = served;
        if (pollingIntervalMs is { } interval)
            copy.PollingIntervalMs = interval;

        // A Database device reads its host and port apart by its database kind, in its own helper.
        if (kind != DriverKind.Database && ApplyDeviceAddress(copy, host, port, resourcePath, usePlainHttp) is { } addressRefusal)
            return addressRefusal;

        // '' clears a credential. They go on before the helpers, which check the sign-in they make (Snmp V3).
        ApplyCredentials(copy, username, password, bearerToken);

        // Each helper applies its fields on its own driver and refuses them on another one. transport, terminator,
        // responseTimeoutMs and silenceTimeoutSeconds reach the GenericSerialTcp helper only on its own driver: Scpi,
        // Snmp and Mqtt take some of them too, and the field check above has refused them everywhere else.
        var generic = kind == DriverKind.GenericSerialTcp;
        if ((ApplyGenericDeviceFields(copy, false, generic ? transport : null, notation, messageEnd, startMarker,
                    generic ? terminator : null, messageLength, silenceGapMs, generic ? responseTimeoutMs : null, checksum,
                    checksumFormat, checksumPlacement, checksumSkipFirst, checksumSkipLast,
                    generic ? silenceTimeoutSeconds : null)
                ?? ApplyScpiDeviceFields(copy, false, transport, terminator, responseTimeoutMs, visaResource, setupCommands, writeCheck)
                ?? ApplyOmronDeviceFields(copy, false, port, unitId, omronProtocol, finsTransport, finsNetwork, finsNode,
                    finsUnit, finsSourceNode, finsResponseTimeoutMs)
                ?? ApplyDaqmxDeviceFields(copy, daqmxDevice)
                ?? ApplySnmpDeviceFields(copy, snmpVersion, snmpCommunity, snmpSecurityLevel, snmpAuthProtocol,
                    snmpPrivacyProtocol, snmpPrivacyPassword, responseTimeoutMs, snmpRetries)
                ?? ApplyFileDeviceFields(copy, fileFolder, fileName, fileMode, fileFormat, fileEncoding, fileSeparator,
                    fileDecimal, fileHeaderRow, fileWrites, fileHeaderText, fileLineEnd)
                ?? ApplyDatabaseDeviceFields(copy, host, port, username, password, databaseKind, databaseName,
                    databaseInstance, databaseWindowsSignIn, databaseEncryption, databaseFile, databaseOdbc)
                ?? ApplyNetDaqDeviceFields(copy, netDaqBaseChannel, netDaqScanSpeed)
                ?? ApplySiemensDeviceFields(copy, s7Access, rack, slot, username, password)) is { } driverRefusal)
            return driverRefusal;
        if (kind == DriverKind.Mqtt
            && await ApplyMqttDeviceFieldsAsync(copy, existing.Name, mqttBrokerId, mqttMode, sparkplugGroupId,
                sparkplugEdgeNodeId, sparkplugDeviceId, silenceTimeoutSeconds, cancellationToken).ConfigureAwait(false) is { } brokerRefusal)
            return brokerRefusal;

        // A Modbus unit id; an Omron Host Link unit number was taken by the Omron helper.
        if (unitId is { } unit && driver.UsesUnitId && ApplyUnitId(copy, unit) is { } badUnit)
            return badUnit;

        if (serialLineId is not null)
        {
            if (!copy.UsesSerialLine)
                return Error($"Device '{existing.Name}' is a network device; it cannot move onto a serial line.",
                    "Delete it (device_delete) and create it again on the line. A device never moves between a serial line and the network.");
            if (!TryParseLineId(serialLineId, required: true, out var lineId, out var lineRefusal))
                return lineRefusal!;
            var line = (await LoadSerialLinesAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(candidate => candidate.Id == lineId);
            if (line is null)
                return Error($"No serial line has id '{lineId}'.", "Call serial_line_list and pass one of its stable ids.");
            if (line.DriverKind != kind)
                return Error($"Serial line '{line.Name}' is a {Driver.For(line.DriverKind).DisplayName} line, and '{existing.Name}' is a {driver.DisplayName} device.",
                    $"Pass a line of driver {kind} from serial_line_list.");
            copy.SerialLineId = line.Id;
            copy.SerialLine = line;
        }

        // Two Host Link PLCs on one line cannot share a unit number; a Modbus RTU line's unit ids are checked by the save.
        if ((unitId is not null || serialLineId is not null) && kind == DriverKind.Omron && copy.UsesSerialLine
            && _communication.Connector.Devices.FirstOrDefault(other => other.Id != copy.Id && other.DriverKind == kind
                && other.SerialLineId == copy.SerialLineId && other.UnitId == copy.UnitId) is { } holder)
            return Error($"Unit {copy.UnitId} on this line is already device '{holder.Name}'.",
                "Pass the Host Link unit number (unitId, 0-31) no other PLC on the line uses.");

        if (((minimumTransactionIntervalMs is { } transactionInterval ? ApplyTransactionInterval(copy, transactionInterval) : null)
                ?? (framing is null ? null : ApplyFraming(copy, framing))
                ?? (controllerFamily is null ? null : ApplyControllerFamily(copy, controllerFamily))) is { } badModbusOrFamily)
            return badModbusOrFamily;
        // The slot routes through a backplane only on ControlLogix/CompactLogix; the family checked is the one saved.
        if (slot is not null && kind == DriverKind.Rockwell && !copy.ControllerFamily.RoutesThroughBackplane())
            return Error($"A {copy.ControllerFamily} controller answers on its own Ethernet port and has no backplane slot.",
                "Omit slot, or pass controllerFamily ControlLogix for a ControlLogix or CompactLogix controller.");
        if (rack is { } rackNumber)
            copy.Rack = rackNumber;
        if (slot is { } slotNumber)
            copy.Slot = slotNumber;

        if (amsNetId is not null)
            copy.AmsNetId = amsNetId.Trim().Length == 0 ? null : amsNetId.Trim();
        if (plcAmsNetId is not null && ApplyPlcAmsNetId(copy, plcAmsNetId) is { } badNetId)
            return badNetId;
        if (deviceId is { } objectId)
            copy.DeviceId = objectId;
        if (allowUnsecuredSession is { } unsecured)
            copy.AllowUnsecuredSession = unsecured;
        if (serverId is not null)
            copy.ServerId = serverId.Trim().Length == 0 ? null : serverId.Trim();
        if (identifier is not null)
            copy.Identifier = identifier.Trim().Length == 0 ? null : identifier.Trim();
        if (loRaWanSilenceTimeoutSeconds is { } silence)
            copy.LoRaWanSilenceTimeoutSeconds = silence;

        // A LoRaWAN device is a sensor ('device', its serverId the application key) or a concentrator ('gateway', its
        // serverId the radio region).
        if (kind == DriverKind.LoRaWan && (serverId is not null || resourcePath is not null))
        {
            if (copy.ResourcePath is { } role && !role.Equals(LoRaWanEndpoint.SensorEndpoint, StringComparison.OrdinalIgnoreCase)
                && !role.Equals(LoRaWanEndpoint.ConcentratorEndpoint, StringComparison.OrdinalIgnoreCase))
                return Error($"resourcePath '{role}' is not a LoRaWAN registration.", "Pass 'device' for a sensor or 'gateway' for a radio concentrator.");
            var concentrator = LoRaWanEndpoint.ParseRole(copy.ResourcePath) == LoRaWanRole.Concentrator;
            if (copy.ServerId is { } key && (concentrator
                    ? !LoRaWanEndpoint.TryParseRegion(key, out _)
                    : key.Length != 32 || !key.All(Uri.IsHexDigit)))
                return concentrator
                    ? Error($"serverId '{key}' is not a LoRaWAN region.", "Pass EU868, US915, AU915, AS923, CN470RP1 or CN470RP2.")
                    : Error("serverId is not a LoRaWAN application key.", "Pass the sensor's application key, 32 hexadecimal digits.");
        }

        if (matterNodeId is not null && await ApplyMatterNodeAsync(copy, matterNodeId, cancellationToken).ConfigureAwait(false) is { } badNode)
            return badNode;

        // Filing is an address change: as the Connector page does, the rename service moves the stored device and
        // rewrites every reference to its tag addresses. A save that fails afterwards files the device back.
        var refiled = !string.Equals(formerFolder ?? string.Empty, filed ?? string.Empty, StringComparison.Ordinal);
        if (refiled)
        {
            if (_renames is null)
                return Error("Filing a device in a folder is not available on this station.", "Omit folder, or file the device on the Connector page.");
            try
            {
                await _renames.RefileDeviceAsync(existing.Id, filed, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception failure)
            {
                return Error($"Filing device '{existing.Name}' under '{filed ?? string.Empty}' failed: {Credentials(existing).Redact(failure.Message)}",
                    "Pick a folder whose names no device or folder at that level already uses, and retry.");
            }
            copy.FolderPath = filed!;
        }

        var saved = await SaveUpsertedDeviceAsync(copy, created: false, cancellationToken).ConfigureAwait(false);
        if (refiled && saved.GetType().GetProperty("error") is not null)
        {
            try
            {
                await _renames!.RefileDeviceAsync(existing.Id, formerFolder, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception failure)
            {
                return Error($"Saving device '{existing.Name}' failed, and it stays filed under '{filed ?? string.Empty}': {Credentials(existing).Redact(failure.Message)}",
                    "Check the fields against driver_capabilities deviceFields, then retry with folder as well.");
            }
        }
        return saved;
    }
}
