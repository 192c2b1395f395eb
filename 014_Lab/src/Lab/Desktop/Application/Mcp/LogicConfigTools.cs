/*
 * Exposes MCP tools that create, update and delete Logic variables, actions, triggers, alarms and
 * the folders that organize each section. Every public tool first checks the optional mutation
 * gate; when the call does not already own it, the tool calls itself again through
 * RunEngineeringMutationAsync, so the real body runs serialized inside the gate. An upsert body
 * turns 'name' and the optional 'folder' into a SectionTarget and finds the existing item by path
 * or by name. It then edits a detached copy with only the supplied arguments, validates it, moves
 * it through the folder service if its folder changes, saves it through the service for its kind,
 * and returns a summary read back from the runtime. Lookup, parse and validation failures come
 * back as error objects with a hint rather than as exceptions.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using ModelContextProtocol.Server;
using Reporting;

namespace Lab.Desktop.Application.Mcp;

/// <summary>The management surface of the one engineering configuration (behind an LLM, not a person). Folders are
/// where people browse — this layer composes names, never paths; absent optional arguments leave their folder
/// alone, <c>""</c> means the section root. Same vocabulary as the Logic page.</summary>
[McpServerToolType]
public sealed class LogicConfigTools
{
    /// <summary>
    /// Live Logic model, used for path, id and name lookups, for folder listings and for reading
    /// back what a save stored.
    /// </summary>
    private readonly ILogicRuntime _runtime;
    /// <summary>
    /// Per-kind persistence services; each upsert or delete calls exactly one of these four after
    /// its checks pass.
    /// </summary>
    private readonly IVariableService _variables;
    private readonly IActionService _actions;
    private readonly ITriggerService _triggers;
    private readonly IAlarmService _alarms;
    /// <summary>
    /// Folder operations; rename, move and delete return a count of rewritten references, which the
    /// folder tools add up and echo as rewrittenAddresses.
    /// </summary>
    private readonly ILogicFolderService _folders;
    /// <summary>
    /// Checks variable expressions and alarm conditions; action scripts are validated by the
    /// runtime instead.
    /// </summary>
    private readonly IExpressionEvaluator _evaluator;
    /// <summary>
    /// Optional serializer for configuration changes; when it is null, every tool runs its body
    /// directly with no serialization and no engineering-lock check.
    /// </summary>
    private readonly ConfigurationMutationGate? _configurationMutations;

    /// <summary>
    /// Only stores the dependencies; the gate defaults to null when the container supplies none.
    /// </summary>
    public LogicConfigTools(ILogicRuntime runtime, IVariableService variables, IActionService actions,
        ITriggerService triggers, IAlarmService alarms, ILogicFolderService folders, IExpressionEvaluator evaluator,
        ConfigurationMutationGate? configurationMutations = null)
    {
        _runtime = runtime;
        _variables = variables;
        _actions = actions;
        _triggers = triggers;
        _alarms = alarms;
        _folders = folders;
        _evaluator = evaluator;
        _configurationMutations = configurationMutations;
    }

    /// <summary>
    /// Variables are found by address path, not by a name search, so the key is read from the
    /// section root and a folder prefix in the name is part of the lookup.
    /// </summary>
    [McpServerTool(Name = "variable_upsert", Destructive = false, Idempotent = true, OpenWorld = false),
     Description("Creates or updates a Logic variable. 'name' is the key, read from the section root: the " +
                 "sanitized name is the address ('Tank Level' → Variables.Tank_Level, and 'Forno.Tank Level' " +
                 "names the one filed in Forno) — renaming means delete + recreate. 'folder' is only where the " +
                 "variable ends up: the variable answering the key is moved there and every reference to its " +
                 "old address is rewritten, so filing never duplicates a point. On update, only the supplied " +
                 "parameters change. Two kinds: 'Expression' computes a single read-only JavaScript expression " +
                 "over the Logic address space (e.g. 'Connector.Simulated.Pump.Flow.ValueToReal() * 0.1'); " +
                 "'Memory' holds a writable value seeded from initialValue. The merged draft is fully " +
                 "validated — an invalid expression is rejected, never persisted. Read the result with " +
                 "logic_read at the echoed address.")]
    public async Task<object> VariableUpsert(
        [Description("Variable name, or its full path inside folders ('Forno.Tank Level'); the upsert key, " +
                     "read from the section root. Free display text — its sanitized form is the address " +
                     "segment. Spell the folder here to reach (or deliberately create) a homonym filed in it.")]
        string name,
        [Description("'Expression' (computed) or 'Memory' (writable). Default Expression on create.")] string? kind = null,
        [Description("Output type the value is coerced to: Bool, Integer, Real, String, DateTime, or the " +
                     "presentation types Image/Icon/Color (the value is an asset id / glyph / hex, typically " +
                     "returned by an Assets/Icons/Colors address). Default Real on create.")] string? outputType = null,
        [Description("Expression kind: the single JavaScript expression. Use logic_browse to find addresses " +
                     "(incl. Assets/Icons/Colors for presentation outputs).")] string? expression = null,
        [Description("Memory kind: the seed value as text, parsed per outputType (e.g. '42', 'true').")] string? initialValue = null,
        [Description("Memory kind: whether the last written value survives app restarts.")] bool? retentive = null,
        [Description("Engineering unit label, e.g. '°C'.")] string? unit = null,
        [Description("Operator notes.")] string? description = null,
        [Description("Where the variable ends up, never part of the key: an existing folder path, e.g. " +
                     "'Forno' or 'Forno.Zona1' (create it with logic_folder_upsert). An existing variable " +
                     "moves there and its references are rewritten. Empty string files it at the section " +
                     "root; omit to leave it where it is.")]
        string? folder = null,
        CancellationToken cancellationToken = default)
    {
        // The gate is read into a local once so the null check and the ownership check see the
        // same instance. Inside RunSerializedAsync the re-entered call must report ownership,
        // otherwise it would queue itself again without end.
        var gate = _configurationMutations;
        if (gate != null && !gate.IsOwnedByCurrentMutation)
            return await RunEngineeringMutationAsync(
                    () => VariableUpsert(name, kind, outputType, expression, initialValue, retentive, unit,
                        description, folder, cancellationToken), cancellationToken)
                .ConfigureAwait(false);

        // A leading 'Variables.' is dropped, so 'Variables.Forno.Tank Level' becomes 'Forno.Tank
        // Level'; a null or blank name becomes "" and is refused just below.
        var leaf = StripRoot(name, LogicRoot.Variables);
        if (leaf.Length == 0)
            return Error("A variable name is required.", "Pass a non-empty 'name'; it is the upsert key.");
        // Omitted kind and outputType stay null and leave the stored values alone; text that does
        // not parse returns the error built by TryParseOptional. The same 'invalid' slot is shared
        // by both parses.
        if (!McpToolSupport.TryParseOptional(kind, out VariableKind? parsedKind, out var invalid)
            || !McpToolSupport.TryParseOptional(outputType, out ApplicationDataType? parsedType, out invalid))
            return invalid!;
        // Splits the key, checks that its folder prefix exists, and resolves the optional
        // destination folder; any failure is returned as is.
        var (target, failure) = ResolveTarget(LogicSection.Variables, leaf, folder);
        if (failure != null) return failure;
        // Tries the key path first and then the destination path, so an item already filed at the
        // destination is updated rather than created a second time.
        var existing = ResolveExisting(target, _runtime.ResolveVariableByPath);
        var created = existing is null;
        // Edits go to a detached copy, so the live definition is untouched if validation fails. A
        // new variable takes the leaf name and the target folder, which is the destination folder
        // when 'folder' was passed and the key's folder otherwise.
        var draft = existing?.CreateDetachedCopy() ?? new VariableDefinition { Name = target.Name, FolderId = target.FolderId };
        // Applied before validation so the checks below judge the merged result of the stored
        // values and the caller's changes.
        ApplyScalars();
        // A Memory variable only needs its seed to parse as its output type; a blank seed is
        // accepted. Any other kind goes through the expression evaluator, whose non-null result is
        // the error text.
        if (draft.Kind == VariableKind.Memory)
        {
            if (!string.IsNullOrWhiteSpace(draft.InitialValue) && draft.ParseInitialValue() is null)
                return Error($"Initial value '{draft.InitialValue}' could not be parsed as {draft.OutputType}.",
                    "Pass an initialValue matching the outputType, or change the outputType.");
        }
        else if (_evaluator.Validate(draft) is { } invalidExpression)
        {
            return Error(invalidExpression,
                "Fix the expression — browse addresses with logic_browse; expressions are a single read-only JS expression.");
        }

        // A move happens only for an existing item, only when 'folder' was passed, and only when
        // its folder really differs. Creates are filed by the FolderId already set on the draft.
        if (existing != null && target.FolderSpecified && existing.FolderId != target.FolderId)
        {
            await _folders.MoveItemAsync(LogicSection.Variables, existing.Id, target.FolderId, cancellationToken)
                .ConfigureAwait(false);
            // The stored definition is re-read after the move, so the draft carries whatever the
            // move changed in it, and the caller's changes are then applied again on top. If the
            // id is no longer listed, the pre-move definition is used.
            draft = (_runtime.Variables.FirstOrDefault(item => item.Id == existing.Id) ?? existing)
                .CreateDetachedCopy();
            ApplyScalars();
        }

        // The save is the single persistence step for both create and update. Nothing is written
        // when validation fails earlier.
        await _variables.SaveVariableAsync(draft, cancellationToken).ConfigureAwait(false);
        AppLog.For(LogSource.Agent).Information("MCP variable_upsert: variable {Variable} {Outcome:l} ({Kind}, {OutputType})",
            draft.Name, created ? "created" : "updated", draft.Kind, draft.OutputType);
        // The summary prefers the runtime's copy, so the folder, address and live value reflect
        // what was stored; the draft is the fallback.
        var stored = _runtime.Variables.FirstOrDefault(item => item.Id == draft.Id) ?? draft;
        return new
        {
            created, updated = !created,
            variable = VariableSummary(stored),
            hint = $"Read the live value with logic_read at '{ItemAddress(LogicRoot.Variables, stored.FolderId, stored.Name)}'.",
        };

        // Closes over 'draft', so the call after the move writes into the reassigned copy. A null
        // argument leaves its field alone, but an empty string is stored as given; only 'folder'
        // treats "" specially.
        void ApplyScalars()
        {
            if (description != null) draft.Description = description;
            if (parsedKind is { } kindValue) draft.Kind = kindValue;
            if (parsedType is { } typeValue) draft.OutputType = typeValue;
            if (unit != null) draft.EngineeringUnit = unit;
            if (expression != null) draft.Expression = expression;
            if (initialValue != null) draft.InitialValue = initialValue;
            if (retentive is { } retentiveValue) draft.Retentive = retentiveValue;
        }
    }

    /// <summary>
    /// Resolves the same address forms that the upsert accepts. A name that matches nothing returns
    /// an error rather than succeeding silently.
    /// </summary>
    [McpServerTool(Name = "variable_delete", Destructive = true, Idempotent = true, OpenWorld = false),
     Description("Deletes a Logic variable by its address path (its retained value included). Channels bound " +
                 "to it lose their source.")]
    public async Task<object> VariableDelete(
        [Description("Variable name or path, as listed under Variables by logic_browse.")] string name,
        CancellationToken cancellationToken = default)
    {
        var gate = _configurationMutations;
        if (gate != null && !gate.IsOwnedByCurrentMutation)
            return await RunEngineeringMutationAsync(() => VariableDelete(name, cancellationToken),
                cancellationToken).ConfigureAwait(false);

        // 'Variables.' is stripped here too, so both the browse address and the path below the
        // root resolve to the same variable.
        var variable = _runtime.ResolveVariableByPath(StripRoot(name, LogicRoot.Variables));
        if (variable is null)
            return Error($"No variable matches '{name}'.", "Browse 'Variables' with logic_browse to list them.");
        await _variables.DeleteVariableAsync(variable.Id, cancellationToken).ConfigureAwait(false);
        AppLog.For(LogSource.Agent).Information("MCP variable_delete: variable {Variable} deleted", variable.Name);
        return new { deleted = true, variable = variable.Name };
    }

    /// <summary>
    /// Actions have no address, so the existing action is found by a case-insensitive name match
    /// rather than a path lookup, and duplicates are reported as ambiguous.
    /// </summary>
    [McpServerTool(Name = "action_upsert", Destructive = false, Idempotent = true, OpenWorld = false),
     Description("Creates or updates a Logic action. 'name' is the key, matched by display name " +
                 "(case-insensitive) across the whole section — or, when it spells folder levels " +
                 "('Forno.Heat'), inside that folder. 'folder' is only where the action ends up: the action " +
                 "answering the key is moved there, never duplicated. " +
                 "An action is a JavaScript statement block run on the Logic actions lane; it reads the Logic " +
                 "address space and writes through exactly two verbs: memory-variable assignment " +
                 "('Variables.X = 5;') and the engineering tag write ('Connector.Driver.Device.Tag.Write(5);'). " +
                 "The merged draft is statically validated (never executed): syntax, resolvable references, " +
                 "legal write targets. Run it with action_run (Logic operate area), or bind it to a trigger " +
                 "with trigger_upsert.")]
    public async Task<object> ActionUpsert(
        [Description("Action display name (case-insensitive), or its path inside folders ('Forno.Heat'); the " +
                     "upsert key. Spell the folder here to reach (or deliberately create) a homonym filed in it.")] string name,
        [Description("The JavaScript statement block. Required on create.")] string? script = null,
        [Description("Whether the action may run. Default true on create.")] bool? enabled = null,
        [Description("Operator notes.")] string? description = null,
        [Description("Where the action ends up, never part of the key: an existing folder path (create it " +
                     "with logic_folder_upsert). An existing action moves there. Empty string files it at the " +
                     "section root; omit to leave it where it is. Action folders organize the tree only — " +
                     "actions carry no address.")]
        string? folder = null,
        CancellationToken cancellationToken = default)
    {
        var gate = _configurationMutations;
        if (gate != null && !gate.IsOwnedByCurrentMutation)
            return await RunEngineeringMutationAsync(
                    () => ActionUpsert(name, script, enabled, description, folder, cancellationToken),
                    cancellationToken)
                .ConfigureAwait(false);

        // Trimmed here, and split again by ResolveTarget; 'Forno.Heat' therefore means the action
        // named Heat in folder Forno, not an action whose name contains a dot.
        var key = name?.Trim() ?? string.Empty;
        if (key.Length == 0)
            return Error("An action name is required.", "Pass a non-empty 'name'; it is the upsert key.");
        var (target, failure) = ResolveTarget(LogicSection.Actions, key, folder);
        if (failure != null) return failure;
        // Returns false only when two or more actions match; no match leaves 'existing' null,
        // which means create.
        if (!TryResolveExisting(_runtime.Actions, item => item.Name, item => item.FolderId, target, "action",
                out var existing, out var failure2)) return failure2!;
        var created = existing is null;
        // A new action starts from the definition's own defaults for Enabled and Script; only
        // supplied arguments override them.
        var draft = existing?.CreateDetachedCopy() ?? new ActionDefinition { Name = target.Name, FolderId = target.FolderId };
        if (description != null) draft.Description = description;
        if (enabled is { } enabledValue) draft.Enabled = enabledValue;
        if (script != null) draft.Script = script;

        // Static validation of the merged script; it is never executed here, and a non-null result
        // is the error text.
        if (_runtime.ValidateAction(draft) is { } invalid)
            return Error(invalid, "Fix the script — reads use logic_browse addresses; the only writes are " +
                                  "'Variables.X = value' and 'Connector.D.Dev.Tag.Write(value)'.");
        // Unlike variables and alarms, only FolderId is set on the draft after the move; the
        // stored copy is not re-read, because the draft already holds every other field.
        if (existing != null && target.FolderSpecified && existing.FolderId != target.FolderId)
        {
            await _folders.MoveItemAsync(LogicSection.Actions, existing.Id, target.FolderId, cancellationToken)
                .ConfigureAwait(false);
            draft.FolderId = target.FolderId;
        }

        // Saved after the move, so the stored action ends with the new folder and the merged
        // fields.
        await _actions.SaveActionAsync(draft, cancellationToken).ConfigureAwait(false);
        AppLog.For(LogSource.Agent).Information("MCP action_upsert: action {Action} {Outcome:l}",
            draft.Name, created ? "created" : "updated");
        // Read back by id so the summary shows the runtime's fields, such as the last run time and
        // last error.
        return new
        {
            created, updated = !created,
            action = ActionSummary(_runtime.ResolveActionById(draft.Id) ?? draft),
            hint = "Run it once with action_run, or fire it periodically by binding a trigger (trigger_upsert).",
        };
    }

    /// <summary>
    /// Matches by exact display name across the whole section, ignoring case; folder paths are not
    /// parsed here, so 'Forno.Heat' only matches an action literally named that way.
    /// </summary>
    [McpServerTool(Name = "action_delete", Destructive = true, Idempotent = true, OpenWorld = false),
     Description("Deletes a Logic action by display name. Triggers bound to it idle (the binding is loose).")]
    public async Task<object> ActionDelete(
        [Description("Action display name (case-insensitive).")] string name,
        CancellationToken cancellationToken = default)
    {
        var gate = _configurationMutations;
        if (gate != null && !gate.IsOwnedByCurrentMutation)
            return await RunEngineeringMutationAsync(() => ActionDelete(name, cancellationToken),
                cancellationToken).ConfigureAwait(false);

        // Passing a null hint makes an ambiguity error advise renaming the duplicates on the Logic
        // page.
        if (!TryFindByName(_runtime.Actions, item => item.Name, name?.Trim() ?? string.Empty, "action", null,
                out var action, out var failure))
            return failure!;
        // A missing action is an error that lists up to 20 existing names.
        if (action is null)
            return Error($"No action matches '{name}'.",
                ExistingNamesHint("action", _runtime.Actions.Select(item => item.Name)));
        await _actions.DeleteActionAsync(action.Id, cancellationToken).ConfigureAwait(false);
        AppLog.For(LogSource.Agent).Information("MCP action_delete: action {Action} deleted", action.Name);
        return new { deleted = true, action = action.Name };
    }

    /// <summary>
    /// Same name and folder resolution as actions; the trigger also binds to an action, looked up
    /// by name but stored by id.
    /// </summary>
    [McpServerTool(Name = "trigger_upsert", Destructive = false, Idempotent = true, OpenWorld = false),
     Description("Creates or updates a Logic trigger. 'name' is the key, matched by display name " +
                 "(case-insensitive) across the whole section — or, when it spells folder levels " +
                 "('Forno.Every second'), inside that folder; 'folder' is only where the trigger ends up, and " +
                 "the trigger answering the key is moved there rather than duplicated. v1 triggers are " +
                 "Interval-kind: every intervalMs (≥ 100) the bound action is fired on the Logic actions " +
                 "lane; a tick during a pending run is skipped, not queued. The action binding is loose and by " +
                 "name — an unbound trigger (or one bound to a disabled/deleted action) idles.")]
    public async Task<object> TriggerUpsert(
        [Description("Trigger display name (case-insensitive), or its path inside folders ('Forno.Every second'); the upsert key. Spell the folder here to reach (or deliberately create) a homonym filed in it.")] string name,
        [Description("Firing period in milliseconds; minimum 100 (the scheduler's resolution). Default 1000 on create.")] int? intervalMs = null,
        [Description("Display name of the action to fire (case-insensitive). Pass an empty string to unbind.")] string? action = null,
        [Description("Whether the scheduler fires this trigger. Default true on create.")] bool? enabled = null,
        [Description("Operator notes.")] string? description = null,
        [Description("Where the trigger ends up, never part of the key: an existing folder path (create it " +
                     "with logic_folder_upsert). An existing trigger moves there. Empty string files it at the " +
                     "section root; omit to leave it where it is. Trigger folders organize the tree only.")]
        string? folder = null,
        CancellationToken cancellationToken = default)
    {
        var gate = _configurationMutations;
        if (gate != null && !gate.IsOwnedByCurrentMutation)
            return await RunEngineeringMutationAsync(
                    () => TriggerUpsert(name, intervalMs, action, enabled, description, folder, cancellationToken),
                    cancellationToken)
                .ConfigureAwait(false);

        // A null or blank name is refused before any lookup happens.
        var key = name?.Trim() ?? string.Empty;
        if (key.Length == 0)
            return Error("A trigger name is required.", "Pass a non-empty 'name'; it is the upsert key.");
        var (target, failure) = ResolveTarget(LogicSection.Triggers, key, folder);
        if (failure != null) return failure;
        if (!TryResolveExisting(_runtime.Triggers, item => item.Name, item => item.FolderId, target, "trigger",
                out var existing, out var failure2)) return failure2!;
        var created = existing is null;
        var draft = existing?.CreateDetachedCopy() ?? new TriggerDefinition { Name = target.Name, FolderId = target.FolderId };
        // Checked after the merge, so a stored interval below 100 is refused even when intervalMs
        // is omitted. For example, 50 fails and 100 passes.
        if (intervalMs is { } interval) draft.IntervalMs = interval;
        if (draft.IntervalMs < 100)
            return Error($"intervalMs {draft.IntervalMs} is below the minimum.",
                "The scheduler scans every 100 ms — pass intervalMs ≥ 100.");
        // A null 'action' keeps the current binding and a blank one unbinds. Otherwise the name
        // must match exactly one action in the whole section, or the call fails with an ambiguity
        // or not-found error.
        if (action != null)
        {
            if (action.Trim().Length == 0)
                draft.ActionId = null;
            else if (!TryFindByName(_runtime.Actions, item => item.Name, action.Trim(), "action", null,
                         out var bound, out var failure3))
                return failure3!;
            else if (bound is null)
                return Error($"No action matches '{action}'.",
                    "Create it first with action_upsert. " +
                    ExistingNamesHint("action", _runtime.Actions.Select(item => item.Name)));
            else
                draft.ActionId = bound.Id;
        }

        // Description and enabled are merged only when supplied, like the other scalar arguments.
        if (description != null) draft.Description = description;
        if (enabled is { } enabledValue) draft.Enabled = enabledValue;
        // Interval is the only kind written, so every save forces it whatever kind the stored
        // trigger had.
        draft.Kind = TriggerKind.Interval;
        // Same move rule as actions: only FolderId changes on the draft, after the folder service
        // has moved the stored trigger.
        if (existing != null && target.FolderSpecified && existing.FolderId != target.FolderId)
        {
            await _folders.MoveItemAsync(LogicSection.Triggers, existing.Id, target.FolderId, cancellationToken)
                .ConfigureAwait(false);
            draft.FolderId = target.FolderId;
        }

        // Saved after the binding and interval checks pass and after any move.
        await _triggers.SaveTriggerAsync(draft, cancellationToken).ConfigureAwait(false);
        AppLog.For(LogSource.Agent).Information("MCP trigger_upsert: trigger {Trigger} {Outcome:l} ({IntervalMs} ms)",
            draft.Name, created ? "created" : "updated", draft.IntervalMs);
        // The bound action is resolved only to choose the hint; if its id no longer resolves, the
        // hint is null.
        var bound2 = draft.ActionId is { } actionId ? _runtime.ResolveActionById(actionId) : null;
        // The hint is null when the bound action is enabled; it warns when there is no binding, or
        // when the bound action is disabled.
        return new
        {
            created, updated = !created,
            trigger = TriggerSummary(_runtime.ResolveTriggerById(draft.Id) ?? draft),
            hint = draft.ActionId is null
                ? "The trigger idles until an action is bound — pass 'action' with an action's display name."
                : bound2 is not null && !bound2.Enabled
                    ? $"The bound action '{bound2.Name}' is disabled — the trigger idles until it is enabled."
                    : null,
        };
    }

    /// <summary>
    /// Deletes by exact display name with an ambiguity check; the bound action is left untouched.
    /// </summary>
    [McpServerTool(Name = "trigger_delete", Destructive = true, Idempotent = true, OpenWorld = false),
     Description("Deletes a Logic trigger by display name. The bound action itself is untouched.")]
    public async Task<object> TriggerDelete(
        [Description("Trigger display name (case-insensitive).")] string name,
        CancellationToken cancellationToken = default)
    {
        var gate = _configurationMutations;
        if (gate != null && !gate.IsOwnedByCurrentMutation)
            return await RunEngineeringMutationAsync(() => TriggerDelete(name, cancellationToken),
                cancellationToken).ConfigureAwait(false);

        // The name is trimmed before matching; a null name becomes "" and so matches no trigger.
        if (!TryFindByName(_runtime.Triggers, item => item.Name, name?.Trim() ?? string.Empty, "trigger", null,
                out var trigger, out var failure))
            return failure!;
        if (trigger is null)
            return Error($"No trigger matches '{name}'.",
                ExistingNamesHint("trigger", _runtime.Triggers.Select(item => item.Name)));
        // Deleted by id once exactly one trigger matches the name.
        await _triggers.DeleteTriggerAsync(trigger.Id, cancellationToken).ConfigureAwait(false);
        AppLog.For(LogSource.Agent).Information("MCP trigger_delete: trigger {Trigger} deleted", trigger.Name);
        return new { deleted = true, trigger = trigger.Name };
    }

    /// <summary>
    /// Alarms follow the variable flow: the key is an address path, the existing alarm is found by
    /// path, and after a move the stored copy is re-read and the changes are applied again.
    /// </summary>
    [McpServerTool(Name = "alarm_upsert", Destructive = false, Idempotent = true, OpenWorld = false),
     Description("Creates or updates a Logic alarm. 'name' is the key, read from the section root: the " +
                 "sanitized name is the address (Alarms.<segment>, and 'Forno.High level' names the one " +
                 "filed in Forno). 'folder' is only where the alarm ends up: the alarm answering the key is " +
                 "moved there and every reference to its old address is rewritten, so filing never " +
                 "duplicates an alarm. The condition is a single Bool JavaScript expression over the Logic " +
                 "address space (e.g. 'Variables.Level.ValueToReal() > 90') — it must not reference Alarms.*. " +
                 "The alarm drives an ISA-lite state machine (Normal → ActiveUnacked → ActiveAcked → Normal, " +
                 "with a ClearedUnacked latch when requiresAck). Saving a changed condition/timing resets " +
                 "the running state machine. The merged draft is fully validated.")]
    public async Task<object> AlarmUpsert(
        [Description("Alarm name, or its full path inside folders ('Forno.High level'); the upsert key, read " +
                     "from the section root. Free display text — its sanitized form is the address segment. " +
                     "Spell the folder here to reach (or deliberately create) a homonym filed in it.")]
        string name,
        [Description("The watched condition: a single Bool JS expression. Required on create.")] string? condition = null,
        [Description("Severity: Low, Medium, High or Critical. Default Medium on create.")] string? priority = null,
        [Description("Operator text shown while active.")] string? message = null,
        [Description("The condition must hold true this long (ms) before raising. Default 0.")] int? onDelayMs = null,
        [Description("The condition must hold false this long (ms) before clearing. Default 0.")] int? offDelayMs = null,
        [Description("Whether the operator must acknowledge. Default true; false = annunciate-only, no latch.")] bool? requiresAck = null,
        [Description("How an activation annunciates: Sticky (default), Timed or StatusBar.")] string? notification = null,
        [Description("Whether the sweep evaluates this alarm. Default true on create.")] bool? enabled = null,
        [Description("Operator notes.")] string? description = null,
        [Description("Where the alarm ends up, never part of the key: an existing folder path, e.g. " +
                     "'Forno' or 'Forno.Zona1' (create it with logic_folder_upsert). An existing alarm " +
                     "moves there and its references are rewritten. Empty string files it at the section " +
                     "root; omit to leave it where it is.")]
        string? folder = null,
        CancellationToken cancellationToken = default)
    {
        var gate = _configurationMutations;
        if (gate != null && !gate.IsOwnedByCurrentMutation)
            return await RunEngineeringMutationAsync(
                    () => AlarmUpsert(name, condition, priority, message, onDelayMs, offDelayMs, requiresAck,
                        notification, enabled, description, folder, cancellationToken),
                    cancellationToken)
                .ConfigureAwait(false);

        // A leading 'Alarms.' is accepted and dropped, so browse addresses work as keys.
        var leaf = StripRoot(name, LogicRoot.Alarms);
        if (leaf.Length == 0)
            return Error("An alarm name is required.", "Pass a non-empty 'name'; it is the upsert key.");
        // Omitted priority and notification keep their stored values; text that does not parse is
        // returned as the parse error.
        if (!McpToolSupport.TryParseOptional(priority, out AlarmPriority? parsedPriority, out var invalid)
            || !McpToolSupport.TryParseOptional(notification, out AlarmNotificationKind? parsedNotification, out invalid))
            return invalid!;
        // A null delay does not match 'is < 0', so omitted delays pass; zero is allowed and only
        // negative values are refused.
        if ((onDelayMs is < 0) || (offDelayMs is < 0))
            return Error("Delays must be non-negative.", "Pass onDelayMs/offDelayMs ≥ 0 (resolution is the 100 ms sweep).");
        var (target, failure) = ResolveTarget(LogicSection.Alarms, leaf, folder);
        if (failure != null) return failure;
        // Key path first, then destination path, as for variables.
        var existing = ResolveExisting(target, _runtime.ResolveAlarmByPath);
        var created = existing is null;
        // A new alarm takes the leaf name and the target folder; other fields start from the
        // definition's defaults.
        var draft = existing?.CreateDetachedCopy() ?? new AlarmDefinition { Name = target.Name, FolderId = target.FolderId };
        ApplyScalars();

        // The merged condition is always validated, whether or not 'condition' was supplied, so a
        // stored condition that no longer validates blocks any other edit.
        if (_evaluator.ValidateCondition(draft.Condition) is { } invalidCondition)
        {
            return Error(invalidCondition,
                "Fix the condition — a single JS expression evaluating to Bool, over logic_browse addresses (never Alarms.*).");
        }

        // Moved only when an existing alarm is re-filed to a different folder.
        if (existing != null && target.FolderSpecified && existing.FolderId != target.FolderId)
        {
            await _folders.MoveItemAsync(LogicSection.Alarms, existing.Id, target.FolderId, cancellationToken)
                .ConfigureAwait(false);
            // The stored copy is re-read after the move and the caller's changes are applied to it
            // again, falling back to the pre-move alarm if the id is not listed.
            draft = (_runtime.Alarms.FirstOrDefault(item => item.Id == existing.Id) ?? existing)
                .CreateDetachedCopy();
            ApplyScalars();
        }

        // The single persistence step for both create and update; nothing is written when a check
        // above fails.
        await _alarms.SaveAlarmAsync(draft, cancellationToken).ConfigureAwait(false);
        AppLog.For(LogSource.Agent).Information("MCP alarm_upsert: alarm {Alarm} {Outcome:l} ({Priority})",
            draft.Name, created ? "created" : "updated", draft.Priority);
        // The summary uses the runtime's copy so that its state and address match what was stored.
        var stored = _runtime.Alarms.FirstOrDefault(item => item.Id == draft.Id) ?? draft;
        return new
        {
            created, updated = !created,
            alarm = AlarmSummary(stored),
            hint = $"Watch it with logic_read at '{ItemAddress(LogicRoot.Alarms, stored.FolderId, stored.Name)}' (value = IsActive).",
        };

        // Writes into whichever draft is current; null arguments leave their fields alone, and
        // empty strings are stored as given.
        void ApplyScalars()
        {
            if (description != null) draft.Description = description;
            if (enabled is { } enabledValue) draft.Enabled = enabledValue;
            if (condition != null) draft.Condition = condition;
            if (parsedPriority is { } priorityValue) draft.Priority = priorityValue;
            if (message != null) draft.Message = message;
            if (onDelayMs is { } onDelay) draft.OnDelayMs = onDelay;
            if (offDelayMs is { } offDelay) draft.OffDelayMs = offDelay;
            if (requiresAck is { } ackValue) draft.RequiresAck = ackValue;
            if (parsedNotification is { } notificationValue) draft.Notification = notificationValue;
        }
    }

    /// <summary>
    /// Path lookup as in alarm_upsert; an unknown path returns an error.
    /// </summary>
    [McpServerTool(Name = "alarm_delete", Destructive = true, Idempotent = true, OpenWorld = false),
     Description("Deletes a Logic alarm by its address path. An active annunciation is cleared first — it " +
                 "never outlives its alarm.")]
    public async Task<object> AlarmDelete(
        [Description("Alarm name or path, as listed under Alarms by logic_browse.")] string name,
        CancellationToken cancellationToken = default)
    {
        var gate = _configurationMutations;
        if (gate != null && !gate.IsOwnedByCurrentMutation)
            return await RunEngineeringMutationAsync(() => AlarmDelete(name, cancellationToken),
                cancellationToken).ConfigureAwait(false);

        // 'Alarms.' is stripped so both address forms resolve to the same alarm.
        var alarm = _runtime.ResolveAlarmByPath(StripRoot(name, LogicRoot.Alarms));
        if (alarm is null)
            return Error($"No alarm matches '{name}'.", "Browse 'Alarms' with logic_browse to list them.");
        await _alarms.DeleteAlarmAsync(alarm.Id, cancellationToken).ConfigureAwait(false);
        AppLog.For(LogSource.Agent).Information("MCP alarm_delete: alarm {Alarm} deleted", alarm.Name);
        return new { deleted = true, alarm = alarm.Name };
    }

    /// <summary>
    /// Creates a folder when the path names none; otherwise it renames or re-parents the folder and
    /// reports how many references the folder service rewrote.
    /// </summary>
    [McpServerTool(Name = "logic_folder_upsert", Destructive = false, Idempotent = true, OpenWorld = false),
     Description("Creates, renames or re-files an organizing folder of one Logic section (Variables, " +
                 "Alarms, Actions or Triggers). Folders nest at most three levels and never mix sections. For " +
                 "Variables and Alarms the folder path is part of the address — a variable in 'Forno' reads " +
                 "Variables.Forno.Setpoint — so renaming or moving a folder rewrites every expression, " +
                 "script, condition and dashboard binding beneath it. Actions and Triggers are referenced by " +
                 "id, so their folders only organize the tree.")]
    public async Task<object> LogicFolderUpsert(
        [Description("Section the folder belongs to: Variables, Alarms, Actions or Triggers.")] string section,
        [Description("Folder path, e.g. 'Forno' or 'Forno.Zona1'. Unknown last level = create it; known = update it.")] string path,
        [Description("New display name for an existing folder. Omit to keep it; a path naming no folder is refused rather than created under this name.")] string? newName = null,
        [Description("Path of the folder to file this one under. Empty string moves it to the section root; omit to leave it where it is.")] string? parent = null,
        CancellationToken cancellationToken = default)
    {
        var gate = _configurationMutations;
        if (gate != null && !gate.IsOwnedByCurrentMutation)
            return await RunEngineeringMutationAsync(
                    () => LogicFolderUpsert(section, path, newName, parent, cancellationToken),
                    cancellationToken)
                .ConfigureAwait(false);

        // A null section parses to null and is refused just below; text that is not a section name
        // returns the parse error.
        if (!McpToolSupport.TryParseOptional(section, out LogicSection? parsedSection, out var invalid))
            return invalid!;
        if (parsedSection is not { } targetSection)
            return Error("A section is required.", "Pass 'Variables', 'Alarms', 'Actions' or 'Triggers'.");
        // '.' and '/' both separate levels, so 'Forno/Zona1' and 'Forno.Zona1' are the same path.
        var segments = SplitPath(path);
        if (segments.Length == 0)
            return Error("A folder path is required.", "Pass 'Forno' or 'Forno.Zona1'.");
        // parentSpecified tells an omitted parent (keep the current one) apart from one that is
        // empty or only separators, which keeps requestedParent null and so means the section
        // root.
        Guid? requestedParent = null;
        var parentSpecified = parent != null;
        if (parent != null)
        {
            var parentSegments = SplitPath(parent);
            if (parentSegments is { Length: > 0 })
            {
                // A named parent must already exist in the same section; an unknown parent is
                // refused and the existing folders are listed.
                var parentFolder = FindFolder(targetSection, parentSegments);
                if (parentFolder is null) return UnknownFolder(targetSection, parent);
                requestedParent = parentFolder.Id;
            }
        }

        // Only InvalidOperationException from the folder service is turned into an error object;
        // other exceptions propagate.
        try
        {
            var existing = FindFolder(targetSection, segments);
            if (existing is null)
            {
                // A rename of a path that does not exist is refused rather than creating a folder
                // under the new name.
                if (newName != null) return UnknownFolder(targetSection, path);
                // With no parent argument, the leading segments must name an existing folder,
                // which becomes the parent; 'Forno.Zona1' with no Forno fails and names 'Forno'.
                // With a parent argument those leading segments are ignored for the create.
                if (!parentSpecified && segments.Length > 1)
                {
                    var ancestor = FindFolder(targetSection, segments[..^1]);
                    if (ancestor is null) return UnknownFolder(targetSection, string.Join('.', segments[..^1]));
                    requestedParent = ancestor.Id;
                }

                // Only the last segment becomes the new folder's name.
                var created = await _folders.CreateFolderAsync(targetSection, segments[^1], requestedParent,
                    cancellationToken: cancellationToken).ConfigureAwait(false);
                AppLog.For(LogSource.Agent).Information("MCP logic_folder_upsert: {Section} folder {Folder} created",
                    targetSection, created.Name);
                return new
                {
                    created = true, updated = false, folder = FolderSummary(created), rewrittenAddresses = 0,
                };
            }

            // The trimmed new name is compared ordinally, so a case-only change counts as a
            // rename; the untrimmed value is what gets passed to the service.
            var rewrote = 0;
            if (newName != null && !string.Equals(newName.Trim(), existing.Name, StringComparison.Ordinal))
                rewrote += await _folders.RenameFolderAsync(existing.Id, newName, cancellationToken)
                    .ConfigureAwait(false);
            // Runs after any rename. Moving to the root is a real change when the folder has a
            // parent, because requestedParent is then null.
            if (parentSpecified && existing.ParentId != requestedParent)
                rewrote += await _folders.MoveFolderAsync(existing.Id, requestedParent, cancellationToken)
                    .ConfigureAwait(false);
            AppLog.For(LogSource.Agent).Information(
                "MCP logic_folder_upsert: {Section} folder {Folder} updated ({Rewritten} reference(s) rewritten)",
                targetSection, existing.Name, rewrote);
            // Read back by id so the summary shows the renamed or moved folder, falling back to
            // the copy found before the change.
            return new
            {
                created = false, updated = true, folder = FolderSummary(_runtime.ResolveFolderById(existing.Id) ?? existing),
                rewrittenAddresses = rewrote,
            };
        }
        catch (InvalidOperationException ex)
        {
            // The service's message is returned, with a hint that lists the folder rules the
            // service enforces.
            return Error(ex.Message,
                "Folders nest at most three levels, never mix sections, and share their level's names with " +
                "the definitions filed there.");
        }
    }

    /// <summary>
    /// The folder must already exist; its contents are handled entirely by the folder service's
    /// delete.
    /// </summary>
    [McpServerTool(Name = "logic_folder_delete", Destructive = true, Idempotent = true, OpenWorld = false),
     Description("Deletes an organizing folder of one Logic section. Nothing it held is destroyed: its items and " +
                 "subfolders are re-filed one level up first, and — for Variables and Alarms — every reference " +
                 "to their old addresses is rewritten. The delete is refused when a re-filed name would " +
                 "collide at the destination.")]
    public async Task<object> LogicFolderDelete(
        [Description("Section the folder belongs to: Variables, Alarms, Actions or Triggers.")] string section,
        [Description("Folder path, e.g. 'Forno' or 'Forno.Zona1'.")] string path,
        CancellationToken cancellationToken = default)
    {
        var gate = _configurationMutations;
        if (gate != null && !gate.IsOwnedByCurrentMutation)
            return await RunEngineeringMutationAsync(() => LogicFolderDelete(section, path, cancellationToken),
                cancellationToken).ConfigureAwait(false);

        if (!McpToolSupport.TryParseOptional(section, out LogicSection? parsedSection, out var invalid))
            return invalid!;
        if (parsedSection is not { } targetSection)
            return Error("A section is required.", "Pass 'Variables', 'Alarms', 'Actions' or 'Triggers'.");
        var segments = SplitPath(path);
        // An empty path and an unknown path give the same unknown-folder error with the list of
        // existing folders.
        if (segments.Length == 0 || FindFolder(targetSection, segments) is not { } folder)
            return UnknownFolder(targetSection, path);
        try
        {
            // Returns the number of references rewritten while the contents were re-filed.
            var rewrote = await _folders.DeleteFolderAsync(folder.Id, cancellationToken).ConfigureAwait(false);
            AppLog.For(LogSource.Agent).Information(
                "MCP logic_folder_delete: {Section} folder {Folder} deleted ({Rewritten} reference(s) rewritten)",
                targetSection, folder.Name, rewrote);
            return new { deleted = true, folder = folder.Name, rewrittenAddresses = rewrote };
        }
        catch (InvalidOperationException ex)
        {
            // Refusals from the service come back as an error with its message.
            return Error(ex.Message, "Rename the colliding item, then delete the folder again.");
        }
    }

    /// <summary>
    /// The absolute address exists only for Variables and Alarms folders; for segments Forno and
    /// Zona1 under Variables it is 'Variables.Forno.Zona1'. The display path is turned into dotted
    /// form by replacing ' / ' with '.'.
    /// </summary>
    private object FolderSummary(LogicFolder folder)
    {
        var absolute = LogicWorkspaceRootOf(folder.Section) is { } root
            ? $"{root}.{string.Join('.', LogicFolderPath.Segments(_runtime.Folders, folder.Id))}"
            : null;
        return new
        {
            folder.Name,
            section = folder.Section.ToString(),
            path = LogicFolderPath.DisplayPath(_runtime.Folders, folder.Id).Replace(" / ", "."),
            address = absolute,
        };
    }

    /// <summary>
    /// Actions and Triggers map to null because their folders form no address.
    /// </summary>
    private static LogicRoot? LogicWorkspaceRootOf(LogicSection section) => section switch
    {
        LogicSection.Variables => LogicRoot.Variables,
        LogicSection.Alarms => LogicRoot.Alarms,
        _ => null,
    };

    /// <summary>
    /// Callers invoke this only after checking that the gate is non-null, which is what the '!'
    /// relies on.
    /// </summary>
    private async Task<object> RunEngineeringMutationAsync(
        Func<Task<object>> mutation,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _configurationMutations!.RunSerializedAsync(mutation, cancellationToken).ConfigureAwait(false);
        }
        catch (EngineeringLockedException ex)
        {
            // An engineering lock is reported as an error object with a retry hint; any other
            // exception propagates to the caller.
            return Error(ex.Message, "Finish every active Unit run, then retry the Logic configuration change.");
        }
    }

    private static object Error(string error, string hint) => McpToolSupport.Error(error, hint);

    /// <summary>'Variables.X.…' on a leaf tool's name field means the full address shown by logic_browse; the
    /// section root is implied by the tool, so it is accepted and dropped (case-insensitively).</summary>
    private static string StripRoot(string name, LogicRoot root)
    {
        // Only one prefix is removed, ignoring case, and only when the dot follows:
        // 'variables.Tank' gives 'Tank', while 'Variables' alone stays as it is.
        var trimmed = name?.Trim() ?? string.Empty;
        var prefix = $"{root}.";
        return trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? trimmed[prefix.Length..] : trimmed;
    }

    /// <summary>
    /// Name is the leaf; KeyPath is the dotted key, or null when its folder prefix is unknown;
    /// KeyFolderId and KeyQualified describe that prefix. FolderId is where the item ends up,
    /// FolderSpecified tells whether 'folder' was passed, and DestinationPath is the destination
    /// folder plus leaf, null when it equals KeyPath.
    /// </summary>
    private readonly record struct SectionTarget(
        string Name,
        string? KeyPath,
        Guid? KeyFolderId,
        bool KeyQualified,
        Guid? FolderId,
        bool FolderSpecified,
        string? DestinationPath);

    /// <summary>
    /// 'Forno.Tank Level' with 'folder' 'Linea' gives KeyPath 'Forno.Tank Level', FolderId of
    /// Linea, and DestinationPath 'Linea.Tank Level'. 'Tank Level' with 'folder' "" gives a
    /// destination equal to the key, so DestinationPath is null.
    /// </summary>
    private (SectionTarget Target, object? Error) ResolveTarget(LogicSection section, string path, string? folderOverride)
    {
        var segments = SplitPath(path);
        if (segments.Length == 0)
            return (default, Error("A name is required.", "Pass a non-empty 'name'; it is the upsert key."));
        var leaf = segments[^1];
        // Measured on the leaf only; folder segments are not counted toward the 128-character
        // limit.
        if (leaf.Length > 128)
            return (default, Error(ValidationRules.FormatLengthRefusal("This", leaf.Length),
                "The address this is read by is composed from the name, so it has to be one a person would give."));
        var parentPath = segments[..^1];
        var parent = parentPath.Length == 0 ? null : FindFolder(section, parentPath);
        var keyQualified = parentPath.Length > 0;
        // An unknown key folder is an error only when no destination is given; with one, KeyPath
        // becomes null and the lookup falls back to the destination alone.
        if (keyQualified && parent is null && folderOverride == null)
            return (default, UnknownFolder(section, string.Join('.', parentPath)));
        var keyPath = keyQualified && parent is null ? null : string.Join('.', segments);
        // Without a folder argument, the item stays where the key says: FolderId equals the key's
        // folder and there is no separate destination.
        if (folderOverride == null)
            return (new SectionTarget(leaf, keyPath, parent?.Id, keyQualified, parent?.Id, false, null), null);

        Guid? folderId = null;
        // An empty or separator-only 'folder' leaves folderId null, which files the item at the
        // section root.
        var destinationSegments = SplitPath(folderOverride);
        if (destinationSegments.Length > 0)
        {
            if (FindFolder(section, destinationSegments) is not { } destination)
                return (default, UnknownFolder(section, folderOverride));
            folderId = destination.Id;
        }

        // Compared with plain string equality against the key, so the same path spelled with
        // different case still counts as a separate destination.
        var destinationPath = destinationSegments.Length == 0 ? leaf : string.Join('.', destinationSegments) + '.' + leaf;
        return (new SectionTarget(leaf, keyPath, parent?.Id, keyQualified, folderId, true,
                destinationPath == keyPath ? null : destinationPath), null);
    }

    /// <summary>
    /// Key first, then destination; each delegate is called only when its path is present.
    /// </summary>
    private static T? ResolveExisting<T>(SectionTarget target, Func<string, T?> resolve) where T : class =>
        (target.KeyPath is { } keyPath ? resolve(keyPath) : null)
        ?? (target.DestinationPath is { } destination ? resolve(destination) : null);

    /// <summary>
    /// A qualified key searches only its own folder and an unqualified key searches the whole
    /// section, so equal names in two folders are ambiguous unless qualified. A null KeyPath
    /// searches nothing.
    /// </summary>
    private static bool TryResolveExisting<T>(IReadOnlyList<T> items, Func<T, string> nameOf, Func<T, Guid?> folderOf,
        SectionTarget target, string noun, out T? match, out object? error) where T : class
    {
        var hint = $"Qualify 'name' with the folder the {noun} is filed in ('Forno.{target.Name}'), " +
                   "or rename the duplicates on the Logic page.";
        var keyCandidates = target.KeyPath is null
            ? Array.Empty<T>()
            : target.KeyQualified
                ? items.Where(item => folderOf(item) == target.KeyFolderId).ToArray()
                : items;
        if (!TryFindByName(keyCandidates, nameOf, target.Name, noun, hint, out match, out error)) return false;
        // Falls back to the destination folder only for a qualified key with a folder argument
        // that found nothing, so re-filing does not create a duplicate beside an item already at
        // the destination.
        if (match is not null || !target.FolderSpecified || !target.KeyQualified) return true;
        return TryFindByName(items.Where(item => folderOf(item) == target.FolderId).ToArray(), nameOf, target.Name,
            noun, hint, out match, out error);
    }

    /// <summary>
    /// Each segment is mapped through TagAddressing.Segment before LogicFolderPath.Find, so folders
    /// are matched in that form rather than by the raw text.
    /// </summary>
    private LogicFolder? FindFolder(LogicSection section, IReadOnlyList<string> segments) =>
        LogicFolderPath.Find(_runtime.Folders, section,
            new ListReadOnlyWrapper<string>(new List<string>(segments.Select(TagAddressing.Segment))));

    /// <summary>
    /// Lists every folder of the section in dotted form, or suggests creating one when none exist.
    /// </summary>
    private object UnknownFolder(LogicSection section, string path)
    {
        var existing = LogicFolderPath.InSection(_runtime.Folders, section)
            .Select(folder => LogicFolderPath.DisplayPath(_runtime.Folders, folder.Id).Replace(" / ", "."))
            .ToArray();
        return Error($"No {section} folder matches '{path}'.",
            existing.Length == 0
                ? $"No {section} folders exist yet — create one with logic_folder_upsert."
                : $"Existing {section} folders: {string.Join(", ", existing.Select(item => $"'{item}'"))}.");
    }

    /// <summary>
    /// A null path gives an empty array; entries are trimmed and empty ones dropped, so '
    /// Forno//Zona1. ' becomes ['Forno', 'Zona1'].
    /// </summary>
    private static string[] SplitPath(string path) => (path ?? string.Empty)
        .Split(['.', '/'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>The full browse address of a variable or alarm — the same string logic_browse emits.</summary>
    private string ItemAddress(LogicRoot root, Guid? folderId, string name) =>
        LogicFolderPath.Address(_runtime.Folders, root, folderId, name);

    /// <summary>Resolves a display name that the application expects to be unique, without guessing between
    /// genuine duplicates. Case-insensitive.</summary>
    private static bool TryFindByName<T>(IReadOnlyList<T> items, Func<T, string> nameOf, string name, string noun,
        string? ambiguityHint, out T? match, out object? error) where T : class
    {
        // Returns false only for two or more matches; zero matches returns true with a null match,
        // leaving it to the caller whether that means create or error.
        var matches = items.Where(item => string.Equals(nameOf(item), name, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (matches.Length > 1)
        {
            match = null;
            error = McpToolSupport.Error($"{matches.Length} {noun}s are named '{name}' — the name is ambiguous.",
                ambiguityHint ?? $"Rename the duplicates on the Logic page so the {noun} can be addressed by name.");
            return false;
        }

        match = matches.FirstOrDefault();
        error = null;
        return true;
    }

    /// <summary>Name list for the "available" hint on a failed name lookup, truncated so a large configuration
    /// keeps the error readable.</summary>
    private static string ExistingNamesHint(string noun, IEnumerable<string> names)
    {
        // Takes 21 names to detect overflow and shows 20: 25 names show 20 followed by '…', while
        // exactly 20 names show all of them with no ellipsis.
        var all = names.Take(21).ToArray();
        if (all.Length == 0) return $"No {noun}s exist yet — create one with {noun}_upsert.";
        var shown = string.Join(", ", all.Take(20).Select(n => $"'{n}'"));
        return all.Length <= 20 ? $"Existing {noun}s: {shown}." : $"Existing {noun}s include: {shown}, …";
    }

    /// <summary>
    /// Kind-specific fields are null for the other kind; the live value from Snapshot is made
    /// JSON-safe before it is returned.
    /// </summary>
    private object VariableSummary(VariableDefinition variable)
    {
        var snapshot = variable.Snapshot();
        return new
        {
            variable.Name,
            folder = LogicFolderPath.DisplayPath(_runtime.Folders, variable.FolderId),
            address = ItemAddress(LogicRoot.Variables, variable.FolderId, variable.Name),
            kind = variable.Kind.ToString(),
            outputType = variable.OutputType.ToString(),
            unit = variable.EngineeringUnit,
            expression = variable.Kind == VariableKind.Expression ? variable.Expression : null,
            initialValue = variable.Kind == VariableKind.Memory ? variable.InitialValue : null,
            retentive = variable.Kind == VariableKind.Memory ? variable.Retentive : (bool?)null,
            value = McpToolSupport.JsonSafeValue(snapshot.Value),
            good = snapshot.Good,
        };
    }

    /// <summary>
    /// Includes the script and the last run outcome, so an action_upsert reply shows the stored
    /// state.
    /// </summary>
    private object ActionSummary(ActionDefinition action) => new
    {
        action.Name,
        folder = LogicFolderPath.DisplayPath(_runtime.Folders, action.FolderId),
        action.Enabled,
        action.Script,
        lastRunAt = action.LastRunAt,
        lastError = action.LastError,
    };

    /// <summary>
    /// The bound action appears as an id, not a name, with the scheduling fields as the runtime
    /// reports them.
    /// </summary>
    private object TriggerSummary(TriggerDefinition trigger) => new
    {
        trigger.Name,
        folder = LogicFolderPath.DisplayPath(_runtime.Folders, trigger.FolderId),
        trigger.Enabled,
        kind = trigger.Kind.ToString(),
        trigger.IntervalMs,
        actionId = trigger.ActionId,
        lastFiredAt = trigger.LastFiredAt,
        nextDueAt = trigger.NextDueAt,
        skipCount = trigger.SkipCount,
    };

    /// <summary>
    /// Reports the state machine's current state together with its active and acknowledged flags,
    /// beside the configured fields.
    /// </summary>
    private object AlarmSummary(AlarmDefinition alarm) => new
    {
        alarm.Name,
        folder = LogicFolderPath.DisplayPath(_runtime.Folders, alarm.FolderId),
        address = ItemAddress(LogicRoot.Alarms, alarm.FolderId, alarm.Name),
        alarm.Enabled,
        alarm.Condition,
        priority = alarm.Priority.ToString(),
        alarm.Message,
        alarm.OnDelayMs,
        alarm.OffDelayMs,
        alarm.RequiresAck,
        notification = alarm.Notification.ToString(),
        state = alarm.CurrentState.ToString(),
        isActive = alarm.IsActive,
        isAcked = alarm.IsAcked,
    };
}
