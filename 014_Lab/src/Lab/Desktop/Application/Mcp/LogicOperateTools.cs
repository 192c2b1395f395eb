/*
 * Exposes operator actions to MCP clients: writing memory variables and tags, running actions, and
 * acknowledging alarms. Each tool first resolves its target by name, against the logic runtime or
 * the communication service, and checks its input. A failed check returns an error object with a
 * hint rather than throwing, so the client learns why the call was refused. Accepted requests go
 * to ILogicRuntime with the MCP origin. The success replies read state back after the awaited call
 * (the variable's value, a refreshed tag snapshot, the alarm state before and after), so the
 * answer reflects what the call left behind.
 */
using System.ComponentModel;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using ModelContextProtocol.Server;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// MCP tools that operate the instance: write a variable, run an action,
/// acknowledge an alarm — the operator modes driven over MCP. Writes go
/// through the single funnel (coerce → retentive clause → write → journal);
/// actions and acknowledges enqueue on their lanes exactly like a click.
/// </summary>
[McpServerToolType]
public sealed class LogicOperateTools
{
    /// <summary>
    /// Passed as the origin on every runtime write, run and acknowledge, so the journal records
    /// these operations as coming from MCP.
    /// </summary>
    private const string Origin = "MCP";

    /// <summary>
    /// Variables, actions and alarms go through the runtime; tag lookup and refresh go through the
    /// communication service.
    /// </summary>
    public LogicOperateTools(ILogicRuntime runtime, ICommunicationService communication)
    {
        _runtime = runtime;
        _communication = communication;
    }

    private readonly ILogicRuntime _runtime;
    private readonly ICommunicationService _communication;

    [McpServerTool(Name = "variable_write", Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Writes a value into a Memory variable through the Logic write funnel (coerced to the "
        + "variable's output type, journaled, retained when the variable is retentive). "
        + "Expression variables are computed and cannot be written — write the memory variables or "
        + "tags they derive from. Pass the value as text; it is parsed per the output type "
        + "(e.g. '42.5', 'true', '2026-06-10T12:00:00Z').")]
    public async Task<object> VariableWrite(
        [Description("Variable name, as listed under Variables by logic_browse.")] string name,
        [Description("The value as text, parsed per the variable's output type.")] string value,
        CancellationToken cancellationToken = default)
    {
        // The name may carry a leading 'Variables.' root or omit it: 'Variables.Forno.Setpoint'
        // and 'Forno.Setpoint' both resolve the path 'Forno.Setpoint'.
        VariableDefinition? variable = _runtime.ResolveVariableByPath(StripRoot(name, LogicRoot.Variables));
        if (variable is null)
            return Error($"No variable matches '{name}'.", "Browse 'Variables' with logic_browse to list them.");
        // Only Memory variables hold a writable value, so any other kind is refused before the
        // runtime is asked to write.
        if (variable.Kind != VariableKind.Memory)
        {
            return Error(
                $"'{VariableAddress(variable)}' is an expression variable — it is computed, never written.",
                "Write the memory variables or tags its expression reads instead.");
        }

        // The text is trimmed and test-coerced up front so that a parse failure returns a hint
        // with an example for the output type. Null, empty and whitespace-only values fail here as
        // well.
        string? text = value?.Trim();
        if (string.IsNullOrEmpty(text) || variable.CoerceToOutputType(text) is null)
        {
            return Error(
                $"'{value}' could not be parsed as {variable.OutputType}.",
                $"Pass a value convertible to {variable.OutputType}, e.g. {ExampleFor(variable.OutputType)}.");
        }

        // The trimmed text goes to WriteMemoryAsync, not the coerced value; the check above only
        // decides whether the write is attempted.
        var outcome = await _runtime.WriteMemoryAsync(variable, text, Origin, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // The failure message uses the outcome's Reason when there is one, otherwise the name of
        // its Status.
        if (!outcome.Written)
        {
            return Error(
                $"Writing '{VariableAddress(variable)}' failed: {outcome.Reason ?? outcome.Status.ToString()}",
                "Retry, or check the Events page for details.");
        }

        // variable.Value is read after the awaited write, and JsonSafeValue converts it into a
        // form the JSON reply can carry.
        return new
        {
            ok = true,
            path = VariableAddress(variable),
            value = McpToolSupport.JsonSafeValue(variable.Value),
            type = variable.OutputType.ToString(),
            retentive = variable.Retentive
        };
    }

    [McpServerTool(Name = "tag_write", Destructive = true, Idempotent = true, OpenWorld = false)]
    [Description(
        "Writes an engineering value to a configured tag through the Logic write funnel (the operator "
        + "write seam): the value is reversed through the tag's conversion pipeline, coerced to the "
        + "device type, written and journaled with origin MCP. The address is the "
        + "Driver.Folders….Device.Tag alias from connector_browse (a device at the driver's own level "
        + "reads Driver.Device.Tag; a leading 'Connector.' is accepted). Pass the value as text; it "
        + "is parsed per the tag's type (e.g. '42.5', 'true'); a String tag takes the text as given, "
        + "spaces around it and an empty text included. The tag must be writable and the server running. An integer tag whose Scale or Calibration changes the value takes a real "
        + "(engineeringType Double: '23.5' on an Int16 scaled by 0.1 writes 235). On an integer tag "
        + "with no stage that changes the value, a fraction is rounded to the nearest whole number "
        + "(halves away from zero), not refused: '2.5' writes 3 and the answer's value carries the 3. The answer carries what the tag "
        + "presents once the write is through, read the way tag_read reports it: value, engineeringType, "
        + "quality (good), substitution ('None' when value is what the device reported, otherwise which "
        + "configured stand-in value is: 'NaNReplaced', 'LastGoodHeld' or 'ReadFailureReplaced') and "
        + "communicating (whether the device is still answering: false when the latest read failed or nothing "
        + "has been read yet). A reading that stood past the tag's polling cadence, plus a short margin, "
        + "without a new one counts as a failed read and answers as one, communicating false included. "
        + "For multi-step or computed writes, compose an action (action_upsert) and run it instead.")]
    public async Task<object> TagWrite(
        [Description("Tag alias as listed by connector_browse, e.g. 'Simulated.Pump.Setpoint' or 'Simulated.Plant.Pump.Setpoint' for a device filed under Plant.")] string address,
        [Description("The value as text, parsed per the tag's type.")] string value,
        CancellationToken cancellationToken = default)
    {
        // A null address becomes empty. One leading 'Connector.' is removed regardless of case, so
        // 'connector.Simulated.Pump.Setpoint' resolves as 'Simulated.Pump.Setpoint'.
        string alias = (address ?? string.Empty).Trim();
        if (alias.StartsWith("Connector.", StringComparison.OrdinalIgnoreCase))
            alias = alias.Substring("Connector.".Length);

        Tag? tag = _communication.ResolveTagByAlias(alias);
        if (tag is null)
        {
            return Error(
                $"No tag matches '{alias}'.",
                "Call connector_browse to list the configured tag aliases (Driver.Folders….Device.Tag).");
        }
        // A read-only tag gets a hint that depends on its driver. The first alias segment is
        // parsed case-insensitively as a DriverKind. When that driver has no tag-write path,
        // changing the tag's access would not help, so the hint says so instead.
        if (tag.AccessType == TagAccessType.ReadOnly)
        {
            DriverKind? kind = Enum.TryParse(alias.Split('.')[0], true, out DriverKind k) ? k : null;
            Driver? driver = kind is null ? null : Driver.For(kind.Value);
            // When the first segment is not a DriverKind, driver is null, the comparison yields
            // false, and the generic access hint is returned.
            if (driver?.SupportsTagWrites == false)
            {
                return Error(
                    $"'{tag.Alias ?? tag.Name}' is read-only.",
                    $"{driver.DisplayName} tags cannot be written — the driver has no tag-write path.");
            }
            return Error(
                $"'{tag.Alias ?? tag.Name}' is read-only.",
                "Set the tag's access to WriteOnly or ReadAndWrite (tag_upsert) before writing.");
        }

        // A String tag takes the text as given: spaces mean something there,
        // and an empty text is the empty string. Only the number, bool and
        // datetime types are whitespace-trimmed before parsing.
        bool text = tag.EngineeringType == OpcUaDataType.String;
        string? raw = text ? value : value?.Trim();
        // Null is refused for every type, but an empty result is refused only for non-String tags.
        // For example, '   ' fails on a Double tag, while a String tag receives the three spaces
        // as they are.
        if (raw is null || (raw.Length == 0 && !text))
            return Error("A value is required.", "Pass the value as text, parsed per the tag's type.");

        // Parsing the text per the tag's type is left to WriteTagAsync; this method only checks
        // for emptiness.
        var outcome = await _runtime.WriteTagAsync(tag, raw, Origin, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        if (!outcome.Written)
        {
            // DeviceRefused means the equipment answered, so its hint points at the value or the
            // tag's address and length. Every other status points at value convertibility and the
            // server state.
            return Error(
                $"Writing '{tag.Alias ?? tag.Name}' failed: {outcome.Reason ?? outcome.Status.ToString()}",
                outcome.Status == LogicWriteStatus.DeviceRefused
                    ? "The equipment answered and refused the value for the reason given: correct the "
                      + "value, or the tag's address or length (tag_upsert)."
                    : "Check the value is convertible to the tag's type and the server is running (server_status).");
        }

        // The refresh comes before the snapshot so the reply carries the tag's state after the
        // write, not a reading taken before it.
        _communication.RefreshTag(tag);
        TagSnapshot snapshot = tag.Snapshot();
        return new
        {
            ok = true,
            alias = tag.Device is { } owner ? TagAddressing.Alias(owner, tag) : null,
            value = McpToolSupport.JsonSafeValue(snapshot.Value),
            opcUaType = tag.OpcUaType.ToString(),
            engineeringType = tag.EngineeringType.ToString(),
            good = snapshot.Good,
            substitution = snapshot.Substitution.ToString(),
            communicating = snapshot.Communicating
        };
    }

    [McpServerTool(Name = "action_run", Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description(
        "Runs a Logic action once on the Logic actions lane and returns its outcome. The run is "
        + "journaled under origin MCP; a script error or timeout fails this run only. A disabled "
        + "action fails without running.")]
    public async Task<object> ActionRun(
        [Description("Action display name (case-insensitive).")] string name,
        CancellationToken cancellationToken = default)
    {
        // The requested name is trimmed and matched ignoring case. All matches are collected, so
        // duplicates are reported as ambiguous instead of one of them being run.
        string actionName = name?.Trim() ?? string.Empty;
        ActionDefinition[] byName = _runtime.Actions
            .Where(a => string.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (byName.Length > 1)
        {
            return Error(
                $"{byName.Length} actions are named '{actionName}' — the name is ambiguous.",
                "Rename the duplicates on the Logic page so the action can be addressed by name.");
        }

        ActionDefinition? action = byName.FirstOrDefault();
        if (action is null)
        {
            // The hint lists at most the first 20 action names, in the order the runtime yields
            // them.
            string[] existing = _runtime.Actions.Select(a => $"'{a.Name}'").Take(20).ToArray();
            return Error(
                $"No action matches '{name}'.",
                existing.Length == 0
                    ? "No actions exist yet — create one with action_upsert (Logic configure area)."
                    : $"Existing actions: {string.Join(", ", existing)}.");
        }

        // On failure the message carries the outcome's Error, followed by its Cause when one is
        // set.
        var outcome = await _runtime.RunActionAsync(action, Origin, cancellationToken).ConfigureAwait(false);
        if (!outcome.Success)
        {
            return Error(
                $"Action '{action.Name}' failed: {outcome.Error}"
                + (outcome.Cause is null ? string.Empty : $" The equipment answered: {outcome.Cause}"),
                "Fix the script with action_upsert (the same static validation applies) and run again.");
        }

        // The int cast truncates the duration, so 12.9 ms reports 12. lastRunAt is read from the
        // action after the run completes.
        return new
        {
            ok = true,
            name = action.Name,
            durationMs = (int)outcome.Duration.TotalMilliseconds,
            lastRunAt = action.LastRunAt
        };
    }

    [McpServerTool(Name = "alarm_ack", Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Acknowledges one alarm (the operator response): ActiveUnacked → ActiveAcked, or "
        + "ClearedUnacked → Normal (releasing the latch). A no-op when nothing is pending. Enqueued "
        + "on the Logic sweep lane and journaled under origin MCP.")]
    public async Task<object> AlarmAck(
        [Description("Alarm name, as listed under Alarms by logic_browse.")] string name,
        CancellationToken cancellationToken = default)
    {
        // As with variables, a leading 'Alarms.' root is optional.
        AlarmDefinition? alarm = _runtime.ResolveAlarmByPath(StripRoot(name, LogicRoot.Alarms));
        if (alarm is null)
            return Error($"No alarm matches '{name}'.", "Browse 'Alarms' with logic_browse to list them.");

        // The state is sampled on both sides of the awaited acknowledge. Equal states mean nothing
        // was pending, which is reported as a note rather than an error.
        AlarmState before = alarm.CurrentState;
        await _runtime.AcknowledgeAlarmAsync(alarm, Origin, cancellationToken).ConfigureAwait(false);
        AlarmState after = alarm.CurrentState;
        return new
        {
            name = alarm.Name,
            path = AlarmAddress(alarm),
            acknowledged = before != after,
            before = before.ToString(),
            after = after.ToString(),
            note = before == after ? "Nothing was pending — the alarm was not awaiting an acknowledge." : null
        };
    }

    [McpServerTool(Name = "alarm_ack_all", Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Acknowledges every alarm awaiting one (the summary grid's 'Ack all'): one logic-queue "
        + "item, each transition journaled under origin MCP.")]
    public async Task<object> AlarmAckAll(CancellationToken cancellationToken = default)
    {
        // The clamp keeps the count from going negative when unacknowledged alarms grow meanwhile:
        // 3 pending before and 5 after reports acknowledged 0 and stillPending 5.
        int pendingBefore = CountPending();
        await _runtime.AcknowledgeAllAlarmsAsync(Origin, cancellationToken).ConfigureAwait(false);
        int pendingAfter = CountPending();
        return new { acknowledged = Math.Max(0, pendingBefore - pendingAfter), stillPending = pendingAfter };
    }

    /// <summary>
    /// An alarm counts as pending whenever IsAcked is false.
    /// </summary>
    private int CountPending() => _runtime.Alarms.Count(a => !a.IsAcked);

    private static object Error(string error, string? hint) => McpToolSupport.Error(error, hint);

    /// <summary>
    /// Trims the name, then removes one leading '&lt;root&gt;.' built from the enum member's name,
    /// ignoring case; null becomes empty. A bare root without the dot, such as 'Alarms', is left
    /// unchanged.
    /// </summary>
    private static string StripRoot(string name, LogicRoot root)
    {
        string trimmed = name?.Trim() ?? string.Empty;
        string prefix = root + ".";
        return trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? trimmed.Substring(prefix.Length) : trimmed;
    }

    private string VariableAddress(VariableDefinition variable)
        => ItemAddress(LogicRoot.Variables, variable.FolderId, variable.Name);

    private string AlarmAddress(AlarmDefinition alarm)
        => ItemAddress(LogicRoot.Alarms, alarm.FolderId, alarm.Name);

    /// <summary>
    /// The address is built from the runtime's current folder list, so it reflects the folder the
    /// item is filed under at the time of the reply.
    /// </summary>
    private string ItemAddress(LogicRoot root, Guid? folderId, string name)
        => LogicFolderPath.Address(_runtime.Folders, root, folderId, name);

    /// <summary>An example value for the parse-failure hint, per output type.</summary>
    private static string ExampleFor(ApplicationDataType type) => type switch
    {
        ApplicationDataType.Bool => "'true' or 'false'",
        ApplicationDataType.Integer => "'42'",
        ApplicationDataType.Real => "'42.5'",
        ApplicationDataType.DateTime => "'2026-06-10T12:00:00Z'",
        _ => "any text"
    };
}
