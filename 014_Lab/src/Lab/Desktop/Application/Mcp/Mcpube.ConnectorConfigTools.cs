/*
 * Implements the serial_line_upsert MCP tool, which creates or edits one serial line and reports
 * every refusal as a returned error object instead of throwing. Outside the configuration mutation
 * gate it re-runs itself through RunEngineeringMutationAsync. It then parses and range-checks the
 * arguments and loads all lines. Supplied fields are applied onto a new SerialLine or a detached
 * copy of the existing one, subject to the driver, family, enabled-lock, format-mode and
 * unique-port rules. Finally it saves through _provisioning, reloads the saved line, logs, adds
 * the driver's communication for a new line, and returns a summary with a next-step hint.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using App.Mqtt;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using AppLog = Lab.Desktop.Application.Diagnostics.AppLog;

namespace Lab.Desktop.Application.Mcp;

public sealed partial class ConnectorConfigTools
{
    // The serial formats SerialLineFormat accepts, in its display order; the 7-bit ones are
    // offered only in Ascii mode.
    private const string SerialFormatWords = "8N1, 8N2, 8E1, 8E2, 8O1, 8O2, 7N2, 7E1, 7E2 or 7O1 (7 data bits only in Ascii mode)";

    /// <summary>
    /// Create or update a serial line; only the supplied fields change.
    /// </summary>
    [McpServerTool(Name = "serial_line_upsert")]
    [Description(
        "Create (omit id) or update a serial line; omitted fields keep their value, so a " +
        "first upsert for a new port must give serialPort -- the port and a name are all a " +
        "line needs. A line serves one driver family, fixed once created: 'driver' accepts " +
        "'ModbusRtu' (the default for a new line), 'GenericSerialTcp', 'Scpi' or 'Omron'. " +
        "A family's wire format, stop/start bits and timeouts are pinned by the driver and " +
        "stored regardless; supply 'serialFormat' only to document intent, it must agree " +
        "with the family. Generic line settings are the port's default baud rate and byte " +
        "order; protocol timing belongs to the selected external device. Modbus serial " +
        "fields are 'serialPort', 'baudRate', 'serialFormat' (" + SerialFormatWords + "), " +
        "'mode' (Rtu or Ascii), 'responseTimeoutMs' and " +
        "'minimumTransactionIntervalMs' (a settled silence between transactions); they are " +
        "accepted only by a Modbus RTU line. Modbus devices, PLCs, the Omron Host Link unit " +
        "number, OPC server mappings and deliberately groups devices use serialLineId, not " +
        "this " +
        "line-global id. Changing a LIVE line's serialFormat or mode reframes every frame on " +
        "it: two devices on the line must agree or none answers; switching " +
        "ASCII<->RTU also changes the meaning of every station number (each device's " +
        "stationId and the Host Link unitId of its PLC), and device_upsert reports how many " +
        "devices that renumbers. Disable-first safety applies to a line that already exists: " +
        "if it is enabled its physical settings are locked; first call this tool with " +
        "enabled=false and no other fields, then call it again with the selected physical " +
        "settings. Returns the line with its id and whether it was created.")]
    public async Task<object> UpsertSerialLineAsync(
        [Description(
            "Line id to update; omit it to create a new line. If several retained lines name " +
            "the same trimmed, case-insensitive port, supply this id: the call is refused " +
            "otherwise rather than choosing one.")]
        string? id = null,
        [Description(
            "Friendly name in the current Datacode; required when creating a line.")]
        string? name = null,
        [Description("Whether the line is opened and its devices polled.")]
        bool? enabled = null,
        [Description("Operating-system serial port, case-insensitive, for example 'COM3'; required when creating a line.")]
        string? serialPort = null,
        [Description("Supported serial baud: 300, 600, 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 or 921600.")]
        int? baudRate = null,
        [Description("Supported line format: " + SerialFormatWords + ". Accepted only by a Modbus RTU line; on any other family the format is fixed by the driver.")]
        string? serialFormat = null,
        [Description("Modbus serial transmission mode: Rtu or Ascii. Accepted only by a Modbus RTU line.")]
        string? mode = null,
        [Description("Default time in milliseconds to wait for a reply on a Modbus serial line; each device can override the line default. Accepted only by a Modbus RTU line; other families' timing is fixed by their drivers.")]
        int? responseTimeoutMs = null,
        [Description("Modbus serial silence in milliseconds after a settled transaction before another command may start; 0 disables it. Accepted only by a Modbus RTU line.")]
        int? minimumTransactionIntervalMs = null,
        [Description("Driver family the line serves: ModbusRtu, GenericSerialTcp, Scpi or Omron. Omitted on a new line = ModbusRtu; on an existing line it must name its current family.")]
        string? driver = null,
        CancellationToken cancellationToken = default)
    {
        // Outside the engineering mutation gate, run the whole upsert again inside it.
        var gate = _configurationMutations;
        // A null gate means no gate is configured, so the upsert runs directly; a gate already
        // owned by the current mutation also runs directly.
        if (gate is not null && !gate.IsOwnedByCurrentMutation)
        {
            // The delegate passes every argument unchanged, so the nested call repeats all
            // validation from the start while inside the gate.
            return await RunEngineeringMutationAsync(
                () => UpsertSerialLineAsync(
                    id,
                    name,
                    enabled,
                    serialPort,
                    baudRate,
                    serialFormat,
                    mode,
                    responseTimeoutMs,
                    minimumTransactionIntervalMs,
                    driver,
                    cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }

        // With required false, an omitted id yields a null lineId, which later means "create";
        // each Try helper hands back an error object that is returned as is.
        if (!TryParseLineId(id, required: false, out var lineId, out var error)) return error;
        // An omitted driver leaves targetDriver null, so only an explicitly named family is
        // checked against SerialLine.Serves below.
        if (!TryParseDriver(driver, out var targetDriver, out var driverError)) return driverError;
        if (targetDriver is { } family && !SerialLine.Serves(family))
        {
            return Error(
                $"A {family} device does not hang on a serial line.",
                "Pass driver ModbusRtu, GenericSerialTcp, Scpi or Omron, or omit it for ModbusRtu.");
        }

        // requestedFormat exists only to receive the out value; format stays null when
        // serialFormat is omitted, which later leaves the stored format untouched.
        SerialLineFormat requestedFormat = default;
        SerialLineFormat? format = null;
        if (serialFormat != null)
        {
            if (!SerialLineFormat.TryParse(serialFormat, out requestedFormat))
            {
                return Error(
                    SerialLineFormat.InvalidMessage(serialFormat),
                    "Pass one of: " + string.Join(", ", SerialLineFormat.All) + ".");
            }

            format = requestedFormat;
        }

        // modbusMode stays null when mode is omitted, so the line's current mode is kept.
        ModbusSerialMode? modbusMode = null;
        if (mode != null)
        {
            if (!TryParseTransmissionMode(mode, out var modbus))
            {
                return Error(
                    $"Unknown Modbus serial transmission mode '{mode}'.",
                    "Pass Rtu or Ascii.");
            }

            modbusMode = modbus;
        }

        // The pattern is false for null, so only a supplied baud rate of zero or less is refused;
        // positivity is the only check made here.
        if (baudRate is <= 0)
        {
            return Error(
                "baudRate must be positive.",
                "Pass a positive baud rate supported by the serial equipment.");
        }

        // These bounds are checked before the driver family is known, so an out-of-range value is
        // refused even on a line that would reject the field anyway: 99 fails, while 100 and 60000
        // pass.
        if (responseTimeoutMs is < 100 or > 60_000)
        {
            return Error(
                "responseTimeoutMs must be between 100 and 60000.",
                "Choose a timeout in the supported range and retry.");
        }

        // Zero is accepted and turns the silence off, so 0 and 1000 pass and -1 or 1001 fail.
        if (minimumTransactionIntervalMs is < 0 or > 1_000)
        {
            return Error(
                "minimumTransactionIntervalMs must be between 0 and 1000.",
                "Choose a configured interval in the supported range and retry.");
        }

        // This one snapshot serves both the id lookup and the duplicate-port check; it is loaded
        // again after saving.
        var lines = await LoadSerialLinesAsync(cancellationToken).ConfigureAwait(false);
        var existing = lineId is null ? null : lines.FirstOrDefault(item => item.Id == lineId);
        // A supplied id that matches no line is an error and never falls back to creating a line.
        if (lineId is not null && existing is null)
        {
            return Error(
                $"No serial line has id '{lineId}'.",
                "Call serial_line_list and pass one of its stable ids, or omit id to create a line.");
        }

        // A line's driver cannot change.
        if (existing is not null && targetDriver is { } requestedDriver && requestedDriver != existing.DriverKind)
        {
            // This only triggers when a driver is both supplied and different; repeating the
            // line's own family, or omitting driver, passes.
            return Error(
                $"Serial line '{existing.Name}' belongs to driver {existing.DriverKind}; " +
                    "a line's driver cannot change.",
                "Omit driver, or delete the line (serial_line_delete) and create one under the other driver.");
        }

        // A new line's driver is what serves it; an existing line keeps its own.
        var targetDriverKind = existing?.DriverKind ?? targetDriver ?? DriverKind.ModbusRtu;

        // Mode and Modbus timing are settings of a Modbus RTU line only.
        if (targetDriverKind is not DriverKind.ModbusRtu
            && (mode is not null || responseTimeoutMs is not null || minimumTransactionIntervalMs is not null))
        {
            // Example: mode=Ascii on an Omron line is refused here. A new line with driver omitted
            // defaults to ModbusRtu, so it may take these fields.
            return Error(
                "mode, responseTimeoutMs and minimumTransactionIntervalMs are settings of a Modbus RTU line.",
                $"Omit them: each {targetDriverKind} device on the line sets how its messages end and its own " +
                "responseTimeoutMs (device_upsert).");
        }

        // This first reflects only whether an id was found; the value returned by the save
        // replaces it later.
        var creating = existing is null;
        SerialLine? target;
        if (creating)
        {
            // For a new line, name and port must both be present before any field is applied; they
            // are trimmed or normalized again further down, which yields the same result.
            var lineName = name?.Trim() ?? string.Empty;
            var port = SerialLine.NormalizeSerialPort(serialPort);
            if (lineName.Length == 0)
            {
                return Error("Serial line name is required.", "Pass a non-empty friendly 'name'.");
            }

            if (port.Length == 0)
            {
                return Error(
                    "Serial port is required.",
                    "Pass the operating-system port name, for example 'COM3'.");
            }

            // The format comes from the family default, so a non-Modbus line starts with its
            // driver's format unless serialFormat is supplied.
            target = new SerialLine
            {
                Name = lineName,
                DriverKind = targetDriverKind,
                SerialPort = port,
                SerialFormat = SerialLine.DefaultFormatFor(targetDriverKind),
            };
        }
        else
        {
            var current = existing!;

            // An enabled line's physical settings are locked.
            target = current.CreateDetachedCopy();
            // The lock compares against the stored line and its stored Enabled flag. A single call
            // that both disables the line and changes its port is therefore still refused.
            // minimumTransactionIntervalMs is not part of this check, so it stays editable on an
            // enabled line.
            if (current.Enabled && PhysicalLineFieldsChange(
                    current, serialPort, baudRate, format, modbusMode, responseTimeoutMs))
            {
                return Error(
                    $"Serial line '{current.Name}' is enabled; its physical settings are locked.",
                    "First call serial_line_upsert with enabled=false only, then change serialPort/baudRate/serialFormat/mode/responseTimeoutMs in a second call.");
            }
        }

        // A whitespace-only name trims to empty and is refused; on an existing line this is the
        // only name check.
        if (name is not null)
        {
            target!.Name = name.Trim();
            if (target.Name.Length == 0)
            {
                return Error("Serial line name is required.", "Pass a non-empty friendly 'name'.");
            }
        }

        // From here on, each supplied argument overwrites the target and each omitted one keeps
        // the value already on it.
        if (enabled is { } requestedEnabled)
        {
            target!.Enabled = requestedEnabled;
        }

        if (serialPort is not null)
        {
            target!.SerialPort = SerialLine.NormalizeSerialPort(serialPort);
        }

        if (baudRate is { } requestedBaud)
        {
            target!.BaudRate = requestedBaud;
        }

        if (format is not null)
        {
            target!.SerialFormat = format.Value;
        }

        if (modbusMode is not null)
        {
            target!.Mode = modbusMode.Value;
        }

        if (responseTimeoutMs is not null)
        {
            target!.ResponseTimeoutMs = responseTimeoutMs.Value;
        }

        // A Modbus line's format must be one offered for its mode.
        if (target!.IsModbus && !target.SerialFormat.IsOfferedFor(target.Mode))
        {
            // The check runs on the merged result. Example: an existing Ascii line in 7E1 given
            // only mode=Rtu is refused, because its kept 7-bit format cannot travel in RTU.
            return Error(
                $"Serial format {target.SerialFormat.Code} has 7 data bits, which an RTU frame cannot carry.",
                $"Pass a format with 8 data bits ({string.Join(", ", SerialLineFormat.For(ModbusSerialMode.Rtu))}), or mode=Ascii.");
        }

        // This is applied after the format check and outside the enabled lock, so it changes even
        // on an enabled line.
        if (minimumTransactionIntervalMs is { } minimumInterval)
        {
            target!.MinimumTransactionIntervalMs = minimumInterval;
        }

        // On an update this catches a serialPort argument that normalizes to empty, since only
        // creation checked the port earlier.
        if (target.NormalizedSerialPort.Length == 0)
        {
            return Error(
                "Serial port is required.",
                "Pass the operating-system port name, for example 'COM3'.");
        }

        // The line's own id is excluded so it can keep its port. The comparison ignores case, so a
        // new line on "com3" clashes with an existing "COM3".
        var duplicate = lines.FirstOrDefault(item =>
            item.Id != target.Id
            && string.Equals(item.NormalizedSerialPort, target.NormalizedSerialPort, StringComparison.OrdinalIgnoreCase));
        if (duplicate is not null)
        {
            return Error(
                $"Serial port {target.NormalizedSerialPort} already belongs to line '{duplicate.Name}'.",
                "Choose another physical port or edit the existing line returned by serial_line_list.");
        }

        try
        {
            // The save's own answer decides whether this counts as a creation, and that answer
            // drives the log, the driver setup and the reply.
            creating = await _provisioning.SaveSerialLineAsync(target, cancellationToken).ConfigureAwait(false);
        }
        catch (PortInUseException saveError)
        {
            // A port-in-use failure gets a dedicated hint; every other exception falls through to
            // the generic catch below, and both end as error results.
            return Error($"Saving serial line '{target.Name}' failed: {saveError.Message}", SerialPortConflictHint(saveError));
        }
        catch (Exception saveError)
        {
            return Error(
                $"Saving serial line '{target.Name}' failed: {saveError.Message}",
                "Check the line fields and current configuration, then retry.");
        }

        // Re-read the saved line to report what was persisted.
        lines = await LoadSerialLinesAsync(cancellationToken).ConfigureAwait(false);
        // If the reloaded list lacks the id, the in-memory target is reported instead.
        var saved = lines.FirstOrDefault(line => line.Id == target.Id) ?? target;

        // The outcome word is logged with the :l format, so it appears without quotes.
        var log = AppLog.For(LogSource.Agent);
        log.Information(
            "MCP serial_line_upsert: {Driver} serial line {Line} {Outcome:l}",
            Driver.For(saved.DriverKind).DisplayName,
            saved.Name,
            creating ? "created" : "updated");

        // Driver communication is added only when the save reported a creation, never on an
        // update.
        if (creating)
        {
            // A new line's driver gets its own communication as well.
            await AddDriverOfCreationAsync(saved.DriverKind, cancellationToken).ConfigureAwait(false);
        }

        // created and saved are always opposites; nextStep is null after an update.
        return (object)new
        {
            // The hint depends on the family: Modbus lines need only serialLineId, Omron PLCs also
            // need HostLink and a unit number from 0 to 31, and other families need
            // transport=SerialLine.
            created = creating,
            saved = !creating,
            line = SerialLineSummary(saved),
            nextStep = creating
                ? saved.IsModbus
                    ? "Create devices on this line with device_upsert and serialLineId."
                    : saved.DriverKind == DriverKind.Omron
                        ? "Create PLCs on this line with device_upsert driver=Omron finsTransport=HostLink " +
                            "serialLineId=<this id> unitId=<its Host Link unit number, 0-31>."
                        : $"Create devices on this line with device_upsert driver={saved.DriverKind} " +
                            "transport=SerialLine serialLineId=<this id>."
                : null
        };
    }
}
