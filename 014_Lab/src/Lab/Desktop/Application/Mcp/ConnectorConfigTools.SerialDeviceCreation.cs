using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Mcp;

/// <summary>How device_upsert creates the devices of the drivers that may hang on a serial line: Modbus RTU,
/// GenericSerialTcp, Scpi and Omron.</summary>
public sealed partial class ConnectorConfigTools
{
    /// <summary>
    /// Creates a Modbus RTU device on a Modbus line: its unit id is 1-247 and free on the line, the first free one
    /// when omitted, as the Connector page numbers a new device.
    /// </summary>
    private async Task<object> CreateSerialModbusDeviceAsync(string displayName, bool enabled, int? unitId,
        int? pollingIntervalMs, string? framing, string? serialLineId, CancellationToken cancellationToken)
    {
        if (framing is not null)
            return Error("framing applies only to ModbusTcp devices: a Modbus RTU device speaks the frame of its serial line.",
                "Omit framing; the line's mode (serial_line_upsert mode) chooses Rtu or Ascii.");
        if (pollingIntervalMs is <= 0)
            return Error($"pollingIntervalMs {pollingIntervalMs} is not above 0.",
                "Pass the default polling interval of the device's tags in milliseconds, e.g. 1000, or omit it.");
        if (unitId is < 1 or > 247)
            return Error($"unitId {unitId} is outside 1-247, the Modbus RTU unit ids.",
                "Pass the unit id set on the device, 1-247, or omit it for the first one free on the line.");

        var (line, lineError) = await LoadCreationLineAsync(serialLineId, DriverKind.ModbusRtu, cancellationToken).ConfigureAwait(false);
        if (line is null)
            return lineError!;

        int unit;
        if (unitId is { } given)
        {
            if (line.Devices.FirstOrDefault(device => device.UnitId == given) is { } holder)
                return Error($"Unit id {given} on serial line '{line.Name}' is already device '{holder.Name}'.",
                    "Pass a unit id free on the line, or omit unitId for the first free one.");
            unit = given;
        }
        else
        {
            // 0 is no Modbus RTU unit id, so it stands for "every id is taken".
            var used = line.Devices.Select(device => device.UnitId).ToHashSet();
            unit = Enumerable.Range(1, 247).FirstOrDefault(candidate => !used.Contains((byte)candidate));
            if (unit == 0)
                return Error($"Serial line '{line.Name}' has no unit id free.",
                    "Delete a device from the line, or create another serial line.");
        }

        var device = NewDevice(displayName, enabled, DriverKind.ModbusRtu);
        device.UnitId = (byte)unit;
        if (pollingIntervalMs is { } interval)
            device.PollingIntervalMs = interval;
        PutOnLine(device, line);
        return await SaveUpsertedDeviceAsync(device, created: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates a GenericSerialTcp device: on a GenericSerialTcp line when transport is SerialLine or, omitted, when
    /// serialLineId is given (no host or port then), else over TcpClient (the default) or UdpListen at host and port.
    /// </summary>
    private async Task<object> CreateGenericSerialDeviceAsync(string displayName, bool enabled, string? host, int? port,
        string? transport, string? notation, string? messageEnd, string? startMarker, string? terminator, int? messageLength,
        int? silenceGapMs, int? responseTimeoutMs, string? checksum, string? checksumFormat, string? checksumPlacement,
        int? checksumSkipFirst, int? checksumSkipLast, int? silenceTimeoutSeconds, string? serialLineId,
        CancellationToken cancellationToken)
    {
        if (!TryParseOptional(transport, out GenericTransport? chosen, out var badTransport))
            return badTransport!;
        var onLine = chosen == GenericTransport.SerialLine || (chosen is null && !string.IsNullOrWhiteSpace(serialLineId));

        var device = NewDevice(displayName, enabled, DriverKind.GenericSerialTcp);
        SerialLine? line = null;
        if (onLine)
        {
            if (host is not null || port is not null)
                return Error("A GenericSerialTcp device on a serial line takes no host or port.",
                    "Omit host and port: the line names the serial port the equipment is wired to.");
            (line, var lineError) = await LoadCreationLineAsync(serialLineId, DriverKind.GenericSerialTcp, cancellationToken).ConfigureAwait(false);
            if (line is null)
                return lineError!;
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(serialLineId))
                return Error($"A GenericSerialTcp device on transport {chosen} takes no serial line.",
                    "Pass serialLineId with transport SerialLine (or without transport), or omit it for TcpClient and UdpListen.");
            // The address goes first, so the generic check below sees the port the device keeps.
            if (ApplyDeviceAddress(device, host, port, null, null) is { } badAddress)
                return badAddress;
        }

        if (ApplyGenericDeviceFields(device, created: true,
                transport: (onLine ? GenericTransport.SerialLine : chosen ?? GenericTransport.TcpClient).ToString(),
                notation: notation, messageEnd: messageEnd, startMarker: startMarker, terminator: terminator, messageLength: messageLength,
                silenceGapMs: silenceGapMs, responseTimeoutMs: responseTimeoutMs, checksum: checksum, checksumFormat: checksumFormat,
                checksumPlacement: checksumPlacement, checksumSkipFirst: checksumSkipFirst, checksumSkipLast: checksumSkipLast,
                silenceTimeoutSeconds: silenceTimeoutSeconds) is { } badFields)
            return badFields;
        if (line is not null)
            PutOnLine(device, line);
        return await SaveUpsertedDeviceAsync(device, created: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates a Scpi device: on a Scpi line when transport is SerialLine or, omitted, when serialLineId is given;
    /// else over Tcp (the default, host and port 5025) or Visa (visaResource). Host and port belong to Tcp only,
    /// visaResource to Visa only.
    /// </summary>
    private async Task<object> CreateScpiDeviceAsync(string displayName, bool enabled, string? host, int? port,
        string? transport, string? terminator, int? responseTimeoutMs, string? setupCommands, string? writeCheck,
        string? visaResource, string? serialLineId, CancellationToken cancellationToken)
    {
        if (!TryParseOptional(transport, out ScpiTransport? chosen, out var badTransport))
            return badTransport!;
        var wanted = chosen ?? (string.IsNullOrWhiteSpace(serialLineId) ? ScpiTransport.Tcp : ScpiTransport.SerialLine);
        if (wanted != ScpiTransport.Tcp && (host is not null || port is not null))
            return Error($"A Scpi device on transport {wanted} takes no host or port.",
                wanted == ScpiTransport.Visa
                    ? "Omit host and port: visaResource names the instrument, e.g. TCPIP0::192.168.0.20::inst0::INSTR."
                    : "Omit host and port: the line names the serial port the instrument is wired to.");
        if (wanted != ScpiTransport.Visa && visaResource is not null)
            return Error($"visaResource applies only to a Scpi device on transport Visa, not {wanted}.",
                "Omit visaResource, or pass transport Visa.");
        if (wanted != ScpiTransport.SerialLine && !string.IsNullOrWhiteSpace(serialLineId))
            return Error($"A Scpi device on transport {wanted} takes no serial line.",
                "Pass serialLineId with transport SerialLine (or without transport), or omit it for Tcp and Visa.");

        var device = NewDevice(displayName, enabled, DriverKind.Scpi);
        SerialLine? line = null;
        if (wanted == ScpiTransport.SerialLine)
        {
            (line, var lineError) = await LoadCreationLineAsync(serialLineId, DriverKind.Scpi, cancellationToken).ConfigureAwait(false);
            if (line is null)
                return lineError!;
        }
        else if (wanted == ScpiTransport.Tcp && ApplyDeviceAddress(device, host, port, null, null) is { } badAddress)
        {
            return badAddress;
        }

        if (ApplyScpiDeviceFields(device, created: true, wanted.ToString(), terminator, responseTimeoutMs,
                visaResource, setupCommands, writeCheck) is { } badFields)
            return badFields;
        if (line is not null)
            PutOnLine(device, line);
        return await SaveUpsertedDeviceAsync(device, created: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Creates an Omron NJ/NX device, read by tag name over EtherNet/IP at its host alone.</summary>
    private async Task<object> CreateOmronNjNxDeviceAsync(string displayName, bool enabled, string? host,
        CancellationToken cancellationToken)
    {
        var device = NewDevice(displayName, enabled, DriverKind.Omron);
        var storedPort = device.Port;
        if (ApplyDeviceAddress(device, host, null, null, null) is { } badAddress)
            return badAddress;
        // A port written into the host is refused like a port passed on its own: NjNx answers on its fixed port.
        if (ApplyOmronDeviceFields(device, created: true, device.Port != storedPort ? device.Port : null, null,
                OmronProtocol.NjNx.ToString(), null, null, null, null, null, null) is { } badFields)
            return badFields;
        return await SaveUpsertedDeviceAsync(device, created: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates an Omron device read over FINS in Host Link frames on an Omron line. Its Host Link unit number is
    /// 0-31 and unique on the line, the first one free when omitted, as the Connector page numbers a new device.
    /// </summary>
    private async Task<object> CreateOmronSerialDeviceAsync(string displayName, bool enabled, int? unitId,
        string? serialLineId, CancellationToken cancellationToken)
    {
        var (line, lineError) = await LoadCreationLineAsync(serialLineId, DriverKind.Omron, cancellationToken).ConfigureAwait(false);
        if (line is null)
            return lineError!;

        var used = line.Devices.Select(device => (int)device.UnitId).ToHashSet();
        // Unit 0 is a Host Link unit number, so "none free" is null.
        var unit = unitId ?? Enumerable.Range(0, 32).Where(candidate => !used.Contains(candidate))
            .Select(candidate => (int?)candidate).FirstOrDefault();
        if (unit is null)
            return Error($"Serial line '{line.Name}' has no Host Link unit number free (0-31).",
                "Delete a device from the line, or create another serial line.");

        var device = NewDevice(displayName, enabled, DriverKind.Omron);
        if (ApplyOmronDeviceFields(device, created: true, null, unit, OmronProtocol.Fins.ToString(),
                FinsTransport.HostLink.ToString(), null, null, null, null, null) is { } badFields)
            return badFields;
        if (unitId is not null && line.Devices.FirstOrDefault(other => other.UnitId == unitId) is { } holder)
            return Error($"Host Link unit number {unitId} on serial line '{line.Name}' is already device '{holder.Name}'.",
                "Pass a unit number free on the line, or omit unitId for the first free one.");
        PutOnLine(device, line);
        return await SaveUpsertedDeviceAsync(device, created: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Creates an Omron device read over FINS on UDP or TCP at its host, on port 9600 unless port says otherwise.</summary>
    private async Task<object> CreateOmronDeviceAsync(string displayName, bool enabled, string? host, int? port,
        FinsTransport finsTransport, int? finsNetwork, int? finsNode, int? finsUnit, int? finsSourceNode,
        int? finsResponseTimeoutMs, CancellationToken cancellationToken)
    {
        var device = NewDevice(displayName, enabled, DriverKind.Omron);
        if (ApplyDeviceAddress(device, host, port, null, null) is { } badAddress)
            return badAddress;
        if (ApplyOmronDeviceFields(device, created: true, port, null, OmronProtocol.Fins.ToString(),
                finsTransport.ToString(), finsNetwork, finsNode, finsUnit, finsSourceNode, finsResponseTimeoutMs) is { } badFields)
            return badFields;
        return await SaveUpsertedDeviceAsync(device, created: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The serial line a new device of the driver hangs on, read from the stored lines with their devices; null with
    /// the error when serialLineId is missing or unreadable, names no line, or names a line of another driver.
    /// </summary>
    private async Task<(SerialLine? Line, object? Error)> LoadCreationLineAsync(string? serialLineId, DriverKind kind,
        CancellationToken cancellationToken)
    {
        if (!TryParseLineId(serialLineId, required: true, out var lineId, out var badId))
            return (null, badId);
        var lines = await LoadSerialLinesAsync(cancellationToken).ConfigureAwait(false);
        var line = lines.FirstOrDefault(candidate => candidate.Id == lineId);
        if (line is null)
            return (null, Error($"No serial line has id '{serialLineId}'.", "Call serial_line_list and pass one of its stable ids."));
        // A line serves the one driver it was created for (a Modbus line is the one IsModbus).
        if (line.DriverKind != kind)
            return (null, Error(
                $"Serial line '{line.Name}' is a {Driver.For(line.DriverKind).DisplayName} line, not a {Driver.For(kind).DisplayName} one.",
                $"Pass the id of a {kind} line from serial_line_list, or create one with serial_line_upsert driver={kind}."));
        return (line, null);
    }

    /// <summary>Hangs the device on the line, with a copy of the line's settings (no devices) for its summary, as the Connector page does.</summary>
    private static void PutOnLine(Device device, SerialLine line)
    {
        device.SerialLineId = line.Id;
        device.SerialLine = line.CreateDetachedCopy();
    }
}
