/*
 * Two MCP tools create, update and delete rows of the OPC UA server's served list, which the list
 * service holds. Upsert parses the optional id and access and finds the row in list.Entries. It
 * then turns the source text into a kind and id through ResolveSource, which uses the Logic
 * runtime for variables and alarms, the Connector's devices for commands and the communication
 * service for tags. It binds that source onto the row and adds or saves it. Delete checks that the
 * id names a row before asking the service to remove it. Both map the service's known refusal
 * exceptions to error answers through Refusal and log a successful change to the agent log.
 */
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.OpcUa;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using ModelContextProtocol.Server;
using System.ComponentModel;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// A coding agent's hands on the embedded OPC UA server's list (Gate 3a): the signals and the
/// commands the server serves. Creating and editing a row resolves a source the same way
/// connector_browse hands it out; deleting one is the page's.
/// </summary>
/// <param name="list">The list in live memory and on disk.</param>
/// <param name="communication">The station's communication: resolving a source, and housekeeping a
/// row whose source went away.</param>
/// <param name="logic">The Logic variable registry: resolving a source.</param>
[McpServerToolType]
public sealed class ServerListTools(
    IOpcUaServedListService list,
    ICommunicationService communication,
    ILogicRuntime logic)
{
    [McpServerTool(Name = "server_list_upsert", Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Creates a row of the embedded OPC UA server's list, or updates one by id. The server serves the "
        + "list and nothing else: a station starts with it empty, and while it is empty an OPC UA client sees "
        + "nothing of the station. A row serves one source: a Connector tag (a client finds it where it has "
        + "always been, in its device's namespace under the tag's name), a Logic variable (in the Logic folder, "
        + "under its Logic address, typed by the station's conversion, its quality as the node's status), a "
        + "Logic alarm (in the Alarms folder, one object with Active, Acked, State, Priority and Message, all "
        + "read only) or a device command (a method beside the device's tags, callable while it is listed). "
        + "access is ReadOnly (the default for every new row) or ReadAndWrite, which only a tag with write "
        + "access on a driver that writes, or a memory variable, takes: a client's write then goes through the "
        + "Logic write funnel and is journaled with the client's session. A source may be listed once. The "
        + "answer carries node, the address a client is configured with.")]
    public async Task<object> ServerListUpsert(
        [Description("Row id from server_status (list). Omit to create a row.")] string? id = null,
        [Description("The source: a Connector tag ('Connector.Simulated.Pump.Speed', or the alias as "
        + "connector_browse lists it), a Logic variable ('Variables.Folder.Name'), a Logic alarm "
        + "('Alarms.Folder.Name') or a device command ('Connector.Simulated.Pump.Restart()', the device's "
        + "address, a dot, the command's name and '()'). Required on create.")]
        string? source = null,
        [Description("ReadOnly or ReadAndWrite. Default on create: ReadOnly.")] string? access = null,
        CancellationToken cancellationToken = default)
    {
        // wanted stays null when id is null, empty or whitespace, which means create; any other id
        // must parse as a Guid or the call is refused.
        Guid? wanted = null;
        if (!string.IsNullOrWhiteSpace(id))
        {
            if (!Guid.TryParse(id, out var parsed))
                return Error($"'{id}' is not a row id.", "Pass an id from server_status, or omit id to create a row.");
            wanted = parsed;
        }
        // A failed parse returns the helper's own error answer; accessType may come back without a
        // value, in which case Writable is left untouched below.
        if (!McpToolSupport.TryParseOptional<TagAccessType>(access, out var accessType, out var accessError))
            return accessError!;
        // WriteOnly parses as a TagAccessType but is refused, so only ReadOnly and ReadAndWrite
        // reach the row.
        if (accessType == TagAccessType.WriteOnly)
            return Error("A row of the list is never write only: a client can always read it.", "Pass ReadOnly or ReadAndWrite.");

        // A given id must match a row already in list.Entries; an unknown id is an error, never a
        // create, so created is true only when id was omitted.
        var existing = wanted.HasValue ? list.Entries.FirstOrDefault(entry => entry.Id == wanted.Value) : null;
        if (wanted.HasValue && existing is null)
            return Error($"No row of the list has id '{wanted}'.", "Call server_status for the rows, or omit id to create one.");
        var created = existing is null;
        // Source is required only on create; an update that omits it keeps the row's current
        // binding.
        if (created && string.IsNullOrWhiteSpace(source))
            return Error("A new row needs its source.", "Pass source.");

        // For an update the row object taken from list.Entries is changed directly, and
        // SaveEntryAsync below hands it back to the service.
        var entry = existing ?? new OpcUaServedEntry();
        if (!string.IsNullOrWhiteSpace(source))
        {
            // An unresolvable source returns before the row is bound or its access set, so an
            // existing row has not been changed yet.
            var resolved = ResolveSource(source);
            if (resolved is null)
                return Error($"No tag, variable, alarm or command answers to '{source}'.",
                    "Pass a tag address from connector_browse ('Connector.' and the alias), a variable "
                    + "('Variables.' and its path), an alarm ('Alarms.' and its path) or a command (the "
                    + "device's address, a dot, its name and '()').");
            entry.Bind(resolved.Value.kind, resolved.Value.id);
        }
        // Access changes Writable only when given: ReadAndWrite sets it, ReadOnly clears it.
        // Whether the source may take write access is not checked here.
        if (accessType.HasValue)
            entry.Writable = accessType.Value == TagAccessType.ReadAndWrite;

        OpcUaServedEntry saved;
        try
        {
            // A new row is added and an existing one saved; saved is the row the service returns,
            // and the log and the answer use it rather than the local entry.
            saved = created
                ? await list.AddEntryAsync(entry, cancellationToken).ConfigureAwait(false)
                : await list.SaveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (Refusal(ex) is { } refusal)
        {
            // The filter catches only exceptions that Refusal recognises; any other exception
            // leaves the tool uncaught.
            return refusal;
        }

        // When an update gives no source, the log names the row by its id in hyphenated D format
        // instead.
        AppLog.For(LogSource.Agent).Information(
            "MCP server_list_upsert: OPC UA server row {Source:l} {Outcome:l}, {Access:l}",
            source?.Trim() ?? saved.Id.ToString("D"), created ? "created" : "updated",
            saved.Writable ? "read and write" : "read only");
        // created and updated are always opposites; the row is described through
        // OpcUaServedListMcp.Row with the communication and Logic services.
        return new
        {
            created,
            updated = !created,
            entry = OpcUaServedListMcp.Row(saved, communication, logic),
        };
    }

    [McpServerTool(Name = "server_list_delete", Destructive = true, Idempotent = true, OpenWorld = false)]
    [Description("Deletes a row of the embedded OPC UA server's list by id. A client no longer finds its node, "
        + "and a client subscribed to it is told the address space changed. The tag, variable, alarm or command "
        + "it served is not touched.")]
    public async Task<object> ServerListDelete(
        [Description("Row id from server_status (list).")] string id,
        CancellationToken cancellationToken = default)
    {
        // Existence is checked against list.Entries first, so an unknown id is answered without
        // calling the service.
        if (!Guid.TryParse(id, out var rowId))
            return Error($"'{id}' is not a row id.", "Pass an id from server_status.");
        var existing = list.Entries.FirstOrDefault(entry => entry.Id == rowId);
        if (existing is null)
            return Error($"No row of the list has id '{rowId}'.", "Call server_status for the rows.");

        try
        {
            await list.DeleteEntryAsync(rowId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (Refusal(ex) is { } refusal)
        {
            return refusal;
        }

        AppLog.For(LogSource.Agent)
            .Information("MCP server_list_delete: OPC UA server row {Row} deleted", existing.Id);
        // The answer echoes the parsed Guid, not the raw id text.
        return new { deleted = true, id = rowId };
    }

    /// <summary>
    /// Resolves a source as MCP answers one: a Connector tag address from connector_browse ("Tag",
    /// "Folder.Tag" or the device's alias, "Connector." in front or not), a Logic variable path
    /// ("Variables.Folder.Name"), a Logic alarm path ("Alarms.Folder.Name") or a device command;
    /// null when nothing does.
    /// </summary>
    private (ServedSourceKind kind, Guid id)? ResolveSource(string source)
    {
        // Prefixes are matched ignoring case after trimming. "Variables." and "Alarms." are tested
        // before "Connector." is stripped, so "Connector.Variables.X" is looked up as a tag or
        // command.
        var text = source.Trim();
        if (text.StartsWith("Variables.", StringComparison.OrdinalIgnoreCase))
        {
            var variable = logic.ResolveVariableByPath(text["Variables.".Length..]);
            return variable is null ? null : (ServedSourceKind.Variable, variable.Id);
        }
        if (text.StartsWith("Alarms.", StringComparison.OrdinalIgnoreCase))
        {
            var alarm = logic.ResolveAlarmByPath(text["Alarms.".Length..]);
            return alarm is null ? null : (ServedSourceKind.Alarm, alarm.Id);
        }
        // The "Connector." prefix is optional: "Connector.Simulated.Pump.Speed" and
        // "Simulated.Pump.Speed" resolve to the same address.
        var address = text.StartsWith("Connector.", StringComparison.OrdinalIgnoreCase)
            ? text["Connector.".Length..]
            : text;
        // A command is Device.Command() (connector_browse lists it under the device's tags): its
        // addressed device's alias, a dot, the command's name and the parentheses.
        if (address.EndsWith("()", StringComparison.Ordinal))
        {
            // For " connector.Simulated.Pump.Restart() " the trimmed, prefix-stripped address
            // drops its "()" to become "Simulated.Pump.Restart". That is compared, ignoring case,
            // with the alias TagAddressing builds for each command of each device, and the first
            // match wins.
            var commandAddress = address[..^2];
            foreach (var device in communication.Connector.Devices)
            foreach (var command in ServedDeviceCommands.Of(device))
            {
                if (string.Equals(TagAddressing.Alias(device.DriverKind, device.FolderPath, device.Name, command.Name),
                        commandAddress, StringComparison.OrdinalIgnoreCase))
                    return (ServedSourceKind.Command, command.Id);
            }
            // A source ending in "()" with no matching command resolves to null; it never falls
            // through to the tag lookup.
            return null;
        }
        // Everything else is resolved as a tag alias by the communication service, with the
        // "Connector." prefix already removed.
        var tag = communication.ResolveTagByAlias(address);
        return tag is null ? null : (ServedSourceKind.Tag, tag.Id);
    }

    /// <summary>
    /// Turns the ways the list refuses a save into a coding agent's answer; what is for someone
    /// else returns null. Each says the refusal's own sentence and the fix, like every MCP error.
    /// </summary>
    private static object? Refusal(Exception exception) => exception switch
    {
        OpcUaServedRefusalException refusal => Error(refusal.Message, refusal.Refusal.Reason switch
        {
            OpcUaServedRefusalReason.Duplicate => "Call server_status for the row that serves it, and edit that one.",
            OpcUaServedRefusalReason.RowGone => "Call server_status for the rows that exist.",
            _ => "Keep the row ReadOnly, or pick a tag with write access or a memory variable.",
        }),
        EngineeringLockedException locked => Error(locked.Message, "Finish every active Unit run, then retry the configuration change."),
        StationReadOnlyException readOnly => Error(readOnly.Message, "Restart the complete runtime to make changes."),
        _ => null,
    };

    /// <summary>An MCP error answer the tool's other refusals share.</summary>
    private static object Error(string error, string hint) => McpToolSupport.Error(error, hint);
}
