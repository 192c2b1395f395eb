/*
 * Exposes three MCP tools that change the station's Modbus TCP server through
 * IModbusServerService: one sets the port and on/off state, one creates or edits a register map
 * row, and one deletes a row. Each tool checks its text arguments first and returns an error
 * object rather than throwing. Refusal turns the server's refusals, locked engineering and a
 * read-only station into error objects, while any other exception propagates. Upsert starts from a
 * new row or one built from the existing row, applies only the arguments given, binds the source
 * by id and then adds or saves it. Successful calls log through AppLog and answer with
 * ModbusServerMcp summaries.
 */
namespace Lab.Desktop.Application.Mcp;

using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using ModelContextProtocol.Server;
using System.ComponentModel;

/// <summary>
/// Lets an agent turn the station into a Modbus TCP server and tell it what to serve, through
/// <see cref="IModbusServerService"/>.
/// </summary>
/// <remarks>
/// The Modbus protocol carries no user and no password: anything on the network that can reach the
/// port reads the map and, where a row says so, writes it.
/// </remarks>
[McpServerToolType]
public sealed class ModbusServerConfigTools
{
    private readonly IModbusServerService _server;
    /// <summary>
    /// Both of these resolve source addresses in ResolveSource and are also handed to
    /// ModbusServerMcp to describe rows and the server.
    /// </summary>
    private readonly ICommunicationService _communication;
    private readonly ILogicRuntime _logic;

    public ModbusServerConfigTools(IModbusServerService server, ICommunicationService communication, ILogicRuntime logic)
    {
        _server = server;
        _communication = communication;
        _logic = logic;
    }

    /// <summary>
    /// Turns the Modbus server on or off and may move it to another port. With both arguments omitted
    /// the call changes nothing and answers with an error.
    /// </summary>
    [McpServerTool(Name = "modbus_server_configure", Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Turns the station's Modbus TCP server on or off, or moves it to another port. Turned on, it listens on every "
            + "address of this computer while the runtime runs, answers any unit id and serves the register map "
            + "(modbus_map_upsert); turned off, it closes its port and drops every client. The Modbus protocol carries no "
            + "user and no password, so turn it on only when the map holds what PLCs on the network may read, and keep every "
            + "row ReadOnly unless a client must write it. A port the web server, agent access, the OPC UA server or the "
            + "station's MQTT broker is set to, and a port another program holds, are refused. Windows Firewall is never "
            + "changed: for other machines to connect, the operator allows inbound TCP on the port. Pass port first if both "
            + "change: the server opens on the new port.")]
    public async Task<object> ModbusServerConfigure(
        [Description("true turns the server on, false turns it off. Omit to leave it as it is.")] bool? enabled = null,
        [Description("TCP port, 1 to 65535 (502 is the Modbus standard). Omit to keep the current one.")] int? port = null,
        CancellationToken cancellationToken = default)
    {
        // Omitting both is refused before any service call, so an empty call never reaches the
        // server.
        if (enabled is null && port is null)
        {
            return Error("Nothing to change.", "Pass enabled, port or both.");
        }

        try
        {
            // The port is set first, so enabling in the same call opens the server on the new
            // port. If SetPortAsync throws, enabled is never applied.
            if (port is int number)
            {
                await _server.SetPortAsync(number, cancellationToken).ConfigureAwait(false);
            }

            if (enabled is bool wanted)
            {
                await _server.SetEnabledAsync(wanted, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (Refusal(exception) is { } refusal)
        {
            // The filter runs Refusal before unwinding. Exceptions it maps to null are not caught
            // here and propagate out of the tool.
            return refusal;
        }

        // This is read after the calls, so the log shows the state the server took, including the
        // unchanged port when only enabled was passed.
        var configuration = _server.Configuration;
        AppLog.For(LogSource.Connector).Information(
            "MCP modbus_server_configure: Modbus server {State:l} on port {Port}",
            configuration.Enabled ? "on" : "off", configuration.Port);
        return ModbusServerMcp.Summary(_server, _communication, _logic);
    }

    /// <summary>Creates a row of the Modbus server's register map, or updates one by id.</summary>
    [McpServerTool(Name = "modbus_map_upsert", Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Creates a row of the Modbus server's register map, or updates one by id. A row serves one Connector tag, one "
            + "Logic variable or one state of a Logic alarm at a register (or a coil) a client addresses, laid out with exactly a "
            + "Modbus tag's fields and rules: registerClass HoldingRegister (the default), InputRegister, Coil or DiscreteInput; "
            + "register, 0-based; type Boolean, Int16, UInt16, Int32, Float (the default) or String, a coil or a discrete input "
            + "carrying Boolean alone; length, the registers a String takes (default 4); mostSignificantByte and "
            + "mostSignificantWord (default true, the specification's order; the word order matters for Int32 and Float only). "
            + "Rows of one class may not share a register, and a row may not run past 65535. access is ReadOnly (the default for "
            + "every new row) or ReadAndWrite, which only a HoldingRegister or a Coil takes, and only from a source that takes "
            + "writes (a tag with write access or a memory variable); a client's write then goes through the Logic write funnel "
            + "and is journaled with the client's address. A client reads the source's engineering value converted to the "
            + "row's type (integers rounded and held at the type's bounds); a source with no good value is answered with "
            + "exception 04. A row that serves an alarm is always ReadOnly and serves the state alarmValue names: Active "
            + "(Boolean, the default), Acked (Boolean) or State (0 normal, 1 active and unacknowledged, 2 active and "
            + "acknowledged, 3 cleared and unacknowledged).")]
    public async Task<object> ModbusMapUpsert(
        [Description("Row id from modbus_server_status. Omit to create a row.")] string? id = null,
        [Description("The source: a Connector tag by its address ('Connector.Simulated.Pump.Speed', or the alias without 'Connector.' as connector_browse lists it), a Logic variable ('Variables.Folder.Name') or a Logic alarm ('Alarms.Folder.Name'). Required on create.")] string? source = null,
        [Description("HoldingRegister, InputRegister, Coil or DiscreteInput. Default on create: HoldingRegister.")] string? registerClass = null,
        [Description("The 0-based register (or coil) number, 0 to 65535. Required on create.")] int? register = null,
        [Description("Boolean, Int16, UInt16, Int32, Float or String. Default on create: Float, or Boolean in a coil or a discrete input.")] string? type = null,
        [Description("Registers a String takes, 1 to 65535. Default 4. Read for a String only.")] int? length = null,
        [Description("Most significant byte first inside each register. Default true.")] bool? mostSignificantByte = null,
        [Description("Most significant word first across the two registers of an Int32 or a Float. Default true.")] bool? mostSignificantWord = null,
        [Description("ReadOnly or ReadAndWrite. Default on create: ReadOnly.")] string? access = null,
        [Description("For a row that serves an alarm: Active, Acked or State. Default on create: Active.")] string? alarmValue = null,
        CancellationToken cancellationToken = default)
    {
        Guid? rowId = null;
        // A blank id means create. A non-blank id must parse as a Guid or the call stops here.
        if (!string.IsNullOrWhiteSpace(id))
        {
            if (!Guid.TryParse(id, out var parsed))
            {
                return Error($"'{id}' is not a row id.", "Pass an id from modbus_server_status, or omit id to create a row.");
            }

            rowId = parsed;
        }

        // All four enum arguments are parsed before any lookup, so a bad value ends the call with
        // the valid names listed and no row touched. A null result means the field keeps its
        // current value.
        if (!McpToolSupport.TryParseOptional<ModbusRegisterEntity>(registerClass, out var parsedClass, out var classError))
        {
            return classError!;
        }

        if (!McpToolSupport.TryParseOptional<OpcUaDataType>(type, out var parsedType, out var typeError))
        {
            return typeError!;
        }

        if (!McpToolSupport.TryParseOptional<TagAccessType>(access, out var parsedAccess, out var accessError))
        {
            return accessError!;
        }

        if (!McpToolSupport.TryParseOptional<ServedAlarmValue>(alarmValue, out var parsedAlarmValue, out var alarmValueError))
        {
            return alarmValueError!;
        }

        // WriteOnly is a defined member of TagAccessType, so it passes TryParseOptional and needs
        // this separate check.
        if (parsedAccess == TagAccessType.WriteOnly)
        {
            return Error("A row of the register map is never write only: a client can always read it.", "Pass ReadOnly or ReadAndWrite.");
        }

        var existing = rowId is { } wanted ? _server.Configuration.Entries.FirstOrDefault(entry => entry.Id == wanted) : null;
        // An id that parses but matches no row is an error rather than a create, so a stale id
        // never produces a new row.
        if (rowId is not null && existing is null)
        {
            return Error($"No row of the register map has id '{rowId}'.", "Call modbus_server_status for the rows, or omit id to create one.");
        }

        var created = existing is null;

        // Only a create demands register and source. An update keeps the row's current value for
        // every argument left out.
        if (created && (register is null || string.IsNullOrWhiteSpace(source)))
        {
            return Error("A new row needs its register and its source.", "Pass register and source.");
        }

        // Edits go into a ModbusMapEntry that is either new or built from the existing row. That
        // entry is what AddEntryAsync or SaveEntryAsync receives.
        var entry = existing is null ? new ModbusMapEntry() : new ModbusMapEntry(existing);

        if (parsedClass is { } area)
        {
            entry.Area = area;
        }

        if (parsedType is { } dataType)
        {
            entry.DataType = dataType;
        }
        else if (created && ModbusPointShape.IsBitClass(entry.Area))
        {
            // The Boolean default applies only on create with no type given, using the area just
            // set or the new row's own default. For example, registerClass=Coil alone gives
            // Boolean, while moving an existing Float row to Coil without a type passes Float on
            // to the service.
            entry.DataType = OpcUaDataType.Boolean;
        }

        if (register is int at)
        {
            entry.Register = at;
        }

        if (length is not null)
        {
            // Length is set whatever the type; the tool text says only a String reads it.
            entry.Length = length;
        }

        if (mostSignificantByte is bool mostSignificant)
        {
            entry.MostSignificantByte = mostSignificant;
        }

        if (mostSignificantWord is bool mostSignificantWordFirst)
        {
            entry.MostSignificantWord = mostSignificantWordFirst;
        }

        if (parsedAccess is { } serverAccess)
        {
            // Access becomes a flag: ReadOnly clears Writable and ReadAndWrite sets it. WriteOnly
            // was already refused above.
            entry.Writable = serverAccess == TagAccessType.ReadAndWrite;
        }

        if (parsedAlarmValue is { } served)
        {
            entry.AlarmValue = served;
        }

        // The source is bound by its id, so the row keeps serving it after a later rename.
        if (!string.IsNullOrWhiteSpace(source))
        {
            // An unknown source fails before any save. A source passed on update rebinds the row
            // to the newly resolved id.
            if (ResolveSource(source) is not { } resolved)
            {
                return Error(
                    $"No tag, variable or alarm answers to '{source}'.",
                    "Pass a tag address from connector_browse ('Connector.' and the alias), a variable address from logic_browse ('Variables.' and its path) or an alarm address ('Alarms.' and its path).");
            }

            // ResolveSource yields only Tag, Alarm or Variable, so the default branch is the
            // Variable case.
            switch (resolved.Kind)
            {
                case ServedSourceKind.Tag:
                    entry.BindToTag(resolved.Id);
                    break;
                case ServedSourceKind.Alarm:
                    entry.BindToAlarm(resolved.Id);
                    break;
                default:
                    entry.BindToVariable(resolved.Id);
                    break;
            }
        }

        ModbusMapEntry saved;
        try
        {
            // The entry the service returns, not the local one, is what gets logged and described
            // in the answer.
            saved = created
                ? await _server.AddEntryAsync(entry, cancellationToken).ConfigureAwait(false)
                : await _server.SaveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (Refusal(exception) is { } refusal)
        {
            return refusal;
        }

        AppLog.For(LogSource.Connector).Information(
            "MCP modbus_map_upsert: Modbus server row {Place} {Outcome:l}, {Access:l}",
            saved.Place, created ? "created" : "updated", saved.Writable ? "read and write" : "read only");

        // created and updated are always opposite. note is set only for a new row while the server
        // is off, and is null otherwise.
        return new
        {
            created,
            updated = !created,
            row = ModbusServerMcp.Row(_server, saved, _communication, _logic),
            note = created && !_server.Configuration.Enabled
                ? "The server is off: turn it on with modbus_server_configure enabled=true when the map is ready."
                : (string?)null,
        };
    }

    /// <summary>Deletes a row of the register map by id.</summary>
    [McpServerTool(Name = "modbus_map_delete", Destructive = true, Idempotent = true, OpenWorld = false)]
    [Description(
        "Deletes a row of the Modbus server's register map by id. A client reading its registers is answered with "
            + "exception 02 from then on. The tag or the variable it served is not touched.")]
    public async Task<object> ModbusMapDelete(
        [Description("Row id from modbus_server_status.")] string id,
        CancellationToken cancellationToken = default)
    {
        // Here id is required. A null, non-Guid or unknown id ends the call as an error, never as
        // a no-op.
        if (!Guid.TryParse(id, out var rowId))
        {
            return Error($"'{id}' is not a row id.", "Pass an id from modbus_server_status.");
        }

        // The row is kept so its Place can still be logged and returned after the delete.
        var existing = _server.Configuration.Entries.FirstOrDefault(entry => entry.Id == rowId);
        if (existing is null)
        {
            return Error($"No row of the register map has id '{rowId}'.", "Call modbus_server_status for the rows.");
        }

        try
        {
            await _server.DeleteEntryAsync(rowId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (Refusal(exception) is { } refusal)
        {
            return refusal;
        }

        AppLog.For(LogSource.Connector).Information("MCP modbus_map_delete: Modbus server row {Place} deleted", existing.Place);
        return new { deleted = true, id = rowId, place = existing.Place };
    }

    /// <summary>
    /// Resolves an address to the quantity it names: a Logic variable ('Variables.' and its
    /// path), a Logic alarm ('Alarms.' and its path) or a Connector tag (by its address, or the alias
    /// without 'Connector.'), or null when nothing answers to it.
    /// </summary>
    private (ServedSourceKind Kind, Guid Id)? ResolveSource(string source)
    {
        // Prefixes are matched case-insensitively and tried in order: Variables., then Alarms.,
        // then Connector. Text with none of them is taken as a tag alias, so
        // 'connector.Simulated.Pump.Speed' and 'Simulated.Pump.Speed' reach the same lookup.
        var text = source.Trim();
        if (text.StartsWith("Variables.", StringComparison.OrdinalIgnoreCase))
        {
            // The prefix is cut off first, so 'Variables.Folder.Name' is looked up as
            // 'Folder.Name'. A path that resolves to nothing gives null.
            return _logic.ResolveVariableByPath(text["Variables.".Length..]) is { } variable
                ? (ServedSourceKind.Variable, variable.Id)
                : null;
        }

        if (text.StartsWith("Alarms.", StringComparison.OrdinalIgnoreCase))
        {
            return _logic.ResolveAlarmByPath(text["Alarms.".Length..]) is { } resolved
                ? (ServedSourceKind.Alarm, resolved.Id)
                : null;
        }

        var alias = text.StartsWith("Connector.", StringComparison.OrdinalIgnoreCase)
            ? text["Connector.".Length..]
            : text;
        return _communication.ResolveTagByAlias(alias) is { } tag
            ? (ServedSourceKind.Tag, tag.Id)
            : null;
    }

    /// <summary>The tool's reading of refusals the server or the station makes (a held port, a row outside the register map, locked or read-only engineering), or null for any other exception.</summary>
    private static object? Refusal(Exception exception)
    {
        // Returns an error object for three exception types and null for all others. The null
        // makes the catch filters in the tools false.
        if (exception is ModbusServerRefusalException refusal)
        {
            // The first arm is a range with equal bounds, so it matches PortInUse alone. Reasons
            // with no arm of their own get the generic hint with ModbusServerMcp.Vocabulary
            // appended.
            var hint = refusal.Refusal.Reason switch
            {
                >= ModbusServerRefusalReason.PortInUse and <= ModbusServerRefusalReason.PortInUse => "Pick another port.",
                ModbusServerRefusalReason.RowGone => "Call modbus_server_status for the rows that exist.",
                ModbusServerRefusalReason.Overlap => "Move the row to a free register (modbus_server_status lists what each row takes).",
                _ => $"Correct the row. {ModbusServerMcp.Vocabulary()}.",
            };
            return Error(refusal.Message, hint);
        }

        if (exception is EngineeringLockedException locked)
        {
            return Error(locked.Message, "Finish every active Unit run, then retry the configuration change.");
        }

        return exception is StationReadOnlyException ? Error(exception.Message, "Restart the complete runtime to make changes.") : null;
    }

    /// <summary>
    /// A local shorthand, so the tools' errors keep the same error and hint shape as
    /// McpToolSupport.
    /// </summary>
    private static object Error(string error, string hint) => McpToolSupport.Error(error, hint);
}
