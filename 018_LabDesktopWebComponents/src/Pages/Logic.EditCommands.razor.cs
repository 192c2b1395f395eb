using Serilog;
using Serilog.Context;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Dashboard;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Dashboard.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Components.Canvas;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Logic;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Pages;

public partial class Logic : ObservingComponent
{
    // ── Evaluation test (test-and-commit) ────────────────────────
    // A value is written only when 'Write to memory' is pressed.
    // The field keeps the TYPED text; blank clears the memory.
    public async Task WriteValueAsync()
    {
        VariableDefinition? variable = _selectedVariable;
        // Only memory variables take a direct write. This checks the stored definition's Kind,
        // while the button gate reads the editor's Kind field.
        if (variable is null || variable.Kind != VariableKind.Memory)
            return;
        // Runs after the kind check, so a non-memory selection returns quietly without a refusal
        // report.
        if (OperateRefused())
            return;

        // A number is cut to the station's decimal form before the
        // write; text keeps every character.
        string ? typed = string.IsNullOrWhiteSpace(WriteValue)
                        ? null : WriteValue.Trim();
        // Only Real and Integer values are cut to the station's decimal form; any other output
        // type keeps the trimmed text as typed.
        if (typed is not null && variable.OutputType is
            ApplicationDataType.Real or ApplicationDataType.Integer)
        {
            typed = StationDecimal.Take(
                typed, StationDecimal.Of(Localization));
        }
        // Checked only for typed text; a blank field (null) skips parsing and goes to the write as
        // a clear. Text that cannot take the output type is reported and never written.
        if (typed is not null && variable.CoerceToOutputType(typed) is null)
        {
            SetWriteStatus(variable,
                MemoryWriteAnswer.NotParsed(typed, variable.OutputType, L, Vocabulary));
            return;
        }

        // A null value is passed through on purpose, because a blank field clears the memory.
        LogicWriteOutcome outcome = await State.WriteMemoryAsync(variable, typed);
        SetWriteStatus(variable, MemoryWriteAnswer.For(outcome, L, Vocabulary));
    }

    /// <summary>
    /// Put the answer on screen only while the same definition is
    /// still selected.
    /// </summary>
    private void SetWriteStatus(VariableDefinition written, string answer)
    {
        VariableDefinition? current = _selectedVariable;
        // Compared by Id because the write is awaited; if the operator picked another definition
        // meanwhile, the answer is dropped rather than shown against the wrong one.
        if (current is not null && current.Id == written.Id)
            _writeStatus = answer;
    }

    /// <summary>
    /// Gates the button only; WriteValueAsync repeats its own checks before writing.
    /// </summary>
    public bool CanWriteValue =>
        _selectedVariable is not null && Kind == VariableKind.Memory &&
        LogicOperateSituationReason is null;

    public async Task DeleteSelectedAsync()
    {
        if (ConfigureRefused())
            return;

        try
        {
            await DeleteSelectedCoreAsync();
        }
        catch (EngineeringLockedException lockedException)
        {
            Report(lockedException, isError: true);
        }
        catch (StationReadOnlyException stationReadOnly)
        {
            Report(stationReadOnly, isError: true);
        }
    }

    private async Task DeleteSelectedCoreAsync()
    {
        await DeleteCurrentDefinitionAsync();
    }

    /// <summary>
    /// Deleting an open definition lands in the right lane IN THE SAME
    /// turn. The landing is captured BEFORE the metadata is removed, and
    /// on every deletion path that could leave the editor open on a
    /// record that no longer exists. AFTER the delete the child folder is
    /// already out of the store, so the cascade is the step that would
    /// otherwise land on the root and skip the lane.
    /// </summary>
    private async Task DeleteCurrentDefinitionAsync()
    {
        // Captured before any delete call, because afterwards the definition's folder may already
        // be gone from the store and the landing could not be worked out.
        var place = OpenDefinitionPlace();

        if (_selectedVariable is { } variable)
        {
            // Cancelling the confirm returns before any state changes, so the editor stays open on
            // the same definition.
            if (!await _confirm.ConfirmAsync(
                L["Toolbar_DeleteVariable"],
                ConfirmDialog.DeleteMessage(
                    variable.Name, L["Delete_VariableDetail"],
                    SharedText)))
                return;

            await DeleteOwnDefinitionAsync(() => State.DeleteVariableAsync(variable.Id));
            // Cleared only after the delete returns; if the delete throws, the caller catches it
            // and the selection, and so the draft, stays on screen.
            _selectedVariable = null;
        }
        else if (_selectedAction is { } action)
        {
            if (!await _confirm.ConfirmAsync(
                L["Toolbar_DeleteAction"],
                ConfirmDialog.DeleteMessage(
                    action.Name, L["Delete_ActionDetail"], SharedText)))
                return;

            await DeleteOwnDefinitionAsync(() => State.DeleteActionAsync(action.Id));
            _selectedAction = null;
        }
        else if (_selectedTrigger is { } trigger)
        {
            if (!await _confirm.ConfirmAsync(
                L["Toolbar_DeleteTrigger"],
                ConfirmDialog.DeleteMessage(
                    trigger.Name, L["Delete_TriggerDetail"], SharedText)))
                return;

            await DeleteOwnDefinitionAsync(() => State.DeleteTriggerAsync(trigger.Id));
            _selectedTrigger = null;
        }
        else if (_selectedAlarm is { } alarm)
        {
            if (!await _confirm.ConfirmAsync(
                L["Toolbar_DeleteAlarm"],
                ConfirmDialog.DeleteMessage(
                    alarm.Name, L["Delete_AlarmDetail"], SharedText)))
                return;

            await DeleteOwnDefinitionAsync(() => State.DeleteAlarmAsync(alarm.Id));
            _selectedAlarm = null;
        }
        else
        {
            // With nothing selected there is no confirm, no editor close and no report.
            return;
        }

        // Reached only after one of the four deletes finished; a cancelled confirm or a thrown
        // refusal never closes the editor.
        CloseDefinitionEditor(place);
        Report(L["Feed_Deleted"], isError: false);
    }

    /// <summary>
    /// An own-definition metadata delete runs under the marker that makes
    /// the tag removal's echo a NO-OP: under this lock the shaping
    /// overlay is snapshotted for a rollback, and a mid-delete echo must
    /// not remap that snapshot onto this page's soon-emptied editor
    /// fields. A full metadata reload deliberately stays outside the
    /// marker: folder and kind were removed in the same round and else
    /// no lane could open.
    /// </summary>
    private async Task DeleteOwnDefinitionAsync(Func<Task> delete)
    {
        // Set before the delete and cleared in finally, so the echo of the tag removal is ignored
        // only while this delete runs, and a throwing delete cannot leave the marker set.
        _deletingOwnDefinition = true;
        try
        {
            await delete();
        }
        finally
        {
            _deletingOwnDefinition = false;
        }
    }

    /// <summary>
    /// The place the editor was open on, captured before its metadata is
    /// removed, or NULL when no editor was open. A folder in one kind's
    /// registry is never a folder of another.
    /// </summary>
    private (LogicSection Kind, Guid? FolderId)? OpenDefinitionPlace()
    {
        if (_selectedVariable is { } variable)
            return (LogicSection.Variables, variable.FolderId);
        if (_selectedAction is { } action)
            return (LogicSection.Actions, action.FolderId);
        if (_selectedTrigger is { } trigger)
            return (LogicSection.Triggers, trigger.FolderId);
        if (_selectedAlarm is { } alarm)
            return (LogicSection.Alarms, alarm.FolderId);
        return null;
    }

    /// <summary>
    /// Close the editor AFTER the metadata and the tag are gone, never
    /// before the command: a misconfiguration refusal must find the
    /// draft still in place or the entry would be silently lost. Then
    /// land on the parent of the place the editor was open on.
    /// </summary>
    private void CloseDefinitionEditor((LogicSection Kind, Guid? FolderId)? place)
    {
        _selectedVariable = null;
        _selectedAction = null;
        _selectedTrigger = null;
        _selectedAlarm = null;
        _selectedNode = null;
        _currentContext = LogicSelectionContext.None;
        _showFolderPanel = false;
        _showPointDetails = false;
        _showEmptyState = true;

        // With no editor open, place is null and the view does not move.
        if (place is { } previous)
            LandOnParent(State.ParentLandingOf(previous.Kind, previous.FolderId));
    }

    public Task CopyNodeAsync(LogicNode node) =>
        CopyCoreAsync(node.Variable, node.Action, node.Trigger, node.Alarm);

    public Task CopySelectedAsync() =>
        CopyCoreAsync(_selectedVariable, _selectedAction, _selectedTrigger, _selectedAlarm);

    private async Task CopyCoreAsync(
        VariableDefinition? sourceVariable, ActionDefinition? sourceAction,
        TriggerDefinition? sourceTrigger, AlarmDefinition? sourceAlarm)
    {
        if (ConfigureRefused())
            return;

        try
        {
            // Under the same engineering lock as New and Delete, so a
            // copy cannot add a point during package creation or a save.
            if (sourceVariable is { } variable)
            {
                VariableDefinition? copy = await State.CopyVariableAsync(variable);
                // A null copy means nothing was created: nothing is landed on and nothing is
                // reported.
                if (copy is not null)
                {
                    LandOn(copy);
                    Report(L["Copy_Done", copy.Name], isError: false);
                }
            }
            else if (sourceAction is { } action)
            {
                ActionDefinition? copy = await State.CopyActionAsync(action);
                if (copy is not null)
                {
                    LandOn(copy);
                    Report(L["Copy_Done", copy.Name], isError: false);
                }
            }
            else if (sourceTrigger is { } trigger)
            {
                TriggerDefinition? copy = await State.CopyTriggerAsync(trigger);
                if (copy is not null)
                {
                    LandOn(copy);
                    Report(L["Copy_Done", copy.Name], isError: false);
                }
            }
            else if (sourceAlarm is { } alarm)
            {
                AlarmDefinition? copy = await State.CopyAlarmAsync(alarm);
                if (copy is not null)
                {
                    LandOn(copy);
                    Report(L["Copy_Done", copy.Name], isError: false);
                }
            }
        }
        catch (InvalidOperationException ex)
        {
            Report(ex, isError: true);
        }
    }

    // ── Context-menu node operations (mirror asset ones) ─────────

    private async Task DeleteNodeAsync(LogicNode node)
    {
        if (node.Variable is { } variable)
            SelectVariableInternal(variable);
        else if (node.Action is { } action)
            SelectActionInternal(action);
        else if (node.Trigger is { } trigger)
            SelectTriggerInternal(trigger);
        else if (node.Alarm is { } alarm)
            SelectAlarmInternal(alarm);
        // Set after the Select call so the node that was acted on stays the selected node for the
        // delete.
        _selectedNode = node;
        await DeleteSelectedAsync();
    }

    // ── Connection types (display and appearance only) ───────────
    //
    // The registry holds the catalog and the customized rows.  The page
    // reads merged rows, validates before the command (the store refuses
    // invalid input independently), and refreshes after each save.

    /// <summary>
    /// The addressable connection-type rows in the engine's fixed
    /// selection order: catalog order first, customized others after.
    /// </summary>
    public IReadOnlyList<ConnectionTypeAppearance> ConnectionTypeRows => ConnectionTypes.Types;

    /// <summary>
    /// Display only, never a lookup key and never exported: the
    /// vocabulary set at load time, else the type key itself.
    /// </summary>
    public string ConnectionTypeName(
        ConnectionTypeAppearance type)
    {
        ArgumentNullException.ThrowIfNull(type);
        // Falls back to the raw type key when the vocabulary has no name for it.
        return ConnectionTypeNames.NameOf(type.TypeKey, ConnectionTypeWords) ?? type.TypeKey;
    }

    /// <summary>
    /// The permission pair for a connection-kind change: the changing
    /// side holds engineering-config, and the system lock is plainly
    /// away. The lock drives the BLOCK of the button and the REFUSAL in
    /// <see cref="ConnectionTypeEditRefused"/>; the permission pair is
    /// the visibility gate of the command.
    /// </summary>
    public bool CanEditConnectionTypes =>
        !EngineeringLocked && !AssetCommandBusy && HasLogicConfigure;

    /// <summary>
    /// The reason the kind-change button is blocked, or empty while it is
    /// not: the permission pair gates the control before it is offered,
    /// exactly as the asset registration commands do.
    /// </summary>
    public string ConnectionTypeEditBlockReason
    {
        get
        {
            // The lock reason comes first, so a locked page never shows the role message, even to
            // a user without the permission.
            if (EngineeringLocked)
                return MutationBlockReason!;
            if (!HasLogicConfigure)
                return L["ConnectionType_RoleDenied"];
            return string.Empty;
        }
    }

    /// <summary>
    /// The reset control's hint: the restore meaning while something was
    /// customized, the lock reason while the edit is barred, and the
    /// already-default note when there is nothing to change.
    /// </summary>
    public string ConnectionTypeResetTooltip(
        ConnectionTypeAppearance type)
    {
        ArgumentNullException.ThrowIfNull(type);
        // The lock reason wins over both the restore and the already-default hints.
        if (EngineeringLocked)
            return MutationBlockReason!;
        return type.IsOverridden
            ? L["ConnectionType_RestoreTooltip", ConnectionTypeName(type)]
            : L["ConnectionType_AlreadyDefaultTooltip", ConnectionTypeName(type)];
    }

    /// <summary>
    /// Save a color for a catalog key. The value is normalized and
    /// validated before the service hears it; a refused value is
    /// reported with the reason.
    /// </summary>
    public async Task UpdateConnectionTypeColorAsync(
        string typeKey, string value)
    {
        if (ConnectionTypeEditRefused())
            return;
        // A blank color is ignored without a report, and the stored color stays.
        if (string.IsNullOrWhiteSpace(value))
            return;
        // Normalize returns null for anything that is not a hex color; that case is reported and
        // the service is never called.
        string ? normalized = HexColor.Normalize(value);
        if (normalized is null)
        {
            Report(
                HexColor.FormatReason(Vocabulary),
                isError: true);
            return;
        }

        await RunConnectionTypeCommandAsync(
            () => ConnectionTypes.UpdateAsync(
                typeKey, color: normalized, strokeWidth: null),
            L["ConnectionType_ColorSaved"]);
    }

    /// <summary>
    /// Browsers emit lower-case values, the stored form is upper-case,
    /// and the field keeps the typed draft until the save says otherwise.
    /// </summary>
    internal static bool IsHexColor(string value) => HexColor.IsValid(value);

    /// <summary>
    /// Save a thickness.  The service clamps the value on its side and
    /// reports the clamped result as the event; the page surfaces the
    /// save regardless so the operator always sees the command complete.
    /// </summary>
    public async Task UpdateConnectionTypeThicknessAsync(
        string typeKey, double thickness)
    {
        if (ConnectionTypeEditRefused())
            return;

        await RunConnectionTypeCommandAsync(
            () => ConnectionTypes.UpdateAsync(
                typeKey, color: null, strokeWidth: thickness),
            L["ConnectionType_ThicknessSaved"]);
    }

    /// <summary>
    /// Put one row back to its catalog value.  A key whose override is
    /// already absent is a successful no-op and is reported as such.
    /// </summary>
    public Task ResetConnectionTypeAsync(string typeKey)
    {
        // Returns a finished task so a refused reset completes without awaiting anything.
        if (ConnectionTypeEditRefused())
            return Task.CompletedTask;

        return RunConnectionTypeCommandAsync(
            () => ConnectionTypes.ResetAsync(typeKey),
            L["ConnectionType_Restored"]);
    }

    /// <summary>
    /// The single refusal gate of the page-side command path: the edit
    /// is refused while it is not allowed, and the block reason, when
    /// there is one, is reported.
    /// </summary>
    private bool ConnectionTypeEditRefused()
    {
        // When refused only because a command is busy, the block reason is empty and the refusal
        // is silent.
        if (CanEditConnectionTypes)
            return false;

        string reason = ConnectionTypeEditBlockReason;
        if (!string.IsNullOrEmpty(reason))
            Report(reason, isError: true);
        return true;
    }

    /// <summary>
    /// Run one connection-type command with the page marked busy, report
    /// the outcome, and re-render the page once the service has finished.
    /// </summary>
    private async Task RunConnectionTypeCommandAsync(
        Func<Task> command, string success)
    {
        // The busy flag takes part in CanEditConnectionTypes, so while one command runs, another
        // edit is refused.
        _assetCommandBusy = true;
        try
        {
            try
            {
                await command();
                Report(success, isError: false);
            }
            catch (Exception ex)
            {
                // Known refusals get their localized text; any other exception falls back to its
                // own message.
                Report(
                    DashboardRefusalText.Of(ex, ConnectionTypeRefusals) ?? ex.Message,
                    isError: true);
            }
        }
        finally
        {
            // Cleared in finally so a failed command cannot leave the page marked busy, and the
            // page re-renders after every outcome.
            _assetCommandBusy = false;
            // Goes through InvokeAsync because the continuation after the await may not be on the
            // renderer's context.
            await InvokeAsync(StateHasChanged);
        }
    }

    // ── Formatting helpers ───────────────────────────────────────

    /// <summary>
    /// Six decimals, invariant, so the round trip through the card's
    /// HTML cannot smuggle a locale separator into the service.
    /// </summary>
    public static string FormatConnectionThickness(double value) =>
        value.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);

    private void RebuildReferences()
    {
        // Cleared first so tags from the previous expression do not linger.
        _referencedTags.Clear();
        foreach (LogicAddress address in Evaluator.ReferencedAddresses(_expression))
        {
            _referencedTags.Add(
                new ReferencedTagRow(address.ToExpressionText()) { Address = address });
        }
    }

    /// <summary>
    /// A blank name becomes "Variable" and a blank description or unit becomes null.
    /// </summary>
    private VariableDefinition BuildVariableDraft(Guid id) => new()
    {
        Id = id,
        FolderId = _selectedVariable?.FolderId,
        Name = string.IsNullOrWhiteSpace(Name) ? "Variable" : Name.Trim(),
        Description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim(),
        Kind = Kind,
        // The grid's dropdown value moves through unchanged, and
        // `Expression` stays exactly what the operator typed.
        OutputType = OutputType,
        EngineeringUnit = string.IsNullOrWhiteSpace(EngineeringUnit) ? null : EngineeringUnit.Trim(),
        Expression = Expression ?? string.Empty,
        // Blank clears the possession; a typed value is checked against
        // the output type on save. A number is cut to the station's ways
        // before the save; text keeps every letter, comma and semicolon.
        InitialValue = string.IsNullOrWhiteSpace(InitialValue)
            ? null : InitialValueKept(InitialValue.Trim()),
        Retentive = Retentive
    };

    /// <summary>
    /// The initial value is a number for two output types, and that
    /// number is thousand-grouped when the station uses the grouping:
    /// cut a value that reaches the save from the field, for example
    /// one a recipe blend set, back to the station's grouping instead
    /// of letting the group sign sit in the stored number. The
    /// grouping then travels with the value into the tag's crossing
    /// copy, as on the design-data surface.
    /// </summary>
    private bool InitialValueIsNumber =>
        OutputType is ApplicationDataType.Real or ApplicationDataType.Integer;

    /// <summary>
    /// Example: for a Real type, a grouped value is cut back to the station's form before saving.
    /// Text types keep every character.
    /// </summary>
    private string InitialValueKept(string typed) =>
        InitialValueIsNumber ? StationDecimal.Take(typed, StationDecimal.Of(Localization)) : typed;

    /// <summary>
    /// What the initial-value field SHOWS of a stored value: the same
    /// form the upload kept it in, the station reading built once for
    /// the whole pass.
    /// </summary>
    private static string? InitialValueShown(
        VariableDefinition variable, ILocalizationService localization)
    {
        string? stored = variable.InitialValue;
        bool isNumber = stored is not null &&
            variable.OutputType is ApplicationDataType.Real or ApplicationDataType.Integer;
        // Only a non-null Real or Integer value is reshaped for display; every other value is
        // shown exactly as stored.
        return isNumber ? StationDecimal.Show(stored!, StationDecimal.Of(localization)) : variable.InitialValue;
    }

    /// <summary>
    /// The action name is trimmed without a fallback, so the empty-name check in ActionNameRefusal
    /// still catches a blank name.
    /// </summary>
    private ActionDefinition BuildActionDraft(Guid id) => new()
    {
        Id = id,
        FolderId = _selectedAction?.FolderId,
        Name = ActionName.Trim(),
        Description = string.IsNullOrWhiteSpace(ActionDescription) ? null : ActionDescription.Trim(),
        Enabled = ActionEnabled,
        Script = Script ?? string.Empty
    };

    /// <summary>
    /// The draft carries the header form's values; a delay that does
    /// not parse keeps the stored one.
    /// </summary>
    private AlarmDefinition BuildAlarmDraft(AlarmDefinition current) => new()
    {
        Id = current.Id,
        FolderId = current.FolderId,
        Name = string.IsNullOrWhiteSpace(AlarmName) ? "Alarm" : AlarmName.Trim(),
        Description = string.IsNullOrWhiteSpace(AlarmDescription) ? null : AlarmDescription.Trim(),
        Enabled = AlarmEnabled,
        Condition = Condition ?? string.Empty,
        Priority = AlarmPriority,
        Message = string.IsNullOrWhiteSpace(AlarmMessage) ? null : AlarmMessage.Trim(),
        OnDelayMs = int.TryParse(OnDelayText, out int onDelay) && onDelay >= 0
            ? onDelay : current.OnDelayMs,
        OffDelayMs = int.TryParse(OffDelayText, out int offDelay) && offDelay >= 0
            ? offDelay : current.OffDelayMs,
        RequiresAck = AlarmRequiresAck,
        // Rides the editor save too: the one form the checkbox sits in.
        Notification = AlarmNotification
    };

    /// <summary>
    /// Only the header form's parts (name, description, enabled, mode,
    /// interval, action).
    /// </summary>
    private TriggerDefinition BuildTriggerDraft(TriggerDefinition current) => new()
    {
        Id = current.Id,
        FolderId = current.FolderId,
        Name = TriggerName.Trim(),
        Description = string.IsNullOrWhiteSpace(TriggerDescription) ? null : TriggerDescription.Trim(),
        Enabled = TriggerEnabled,
        Kind = TriggerKind,
        IntervalMs = int.TryParse(TriggerIntervalText, out int ms) && ms >= 100 ? ms : current.IntervalMs,
        ActionId = TriggerActionId
    };

    // ── Draft validation ─────────────────────────────────────────
    //
    // Header edits save directly against the persisted record, so
    // validation checks the RESULT of a change, never the draft alone:
    // otherwise a duplicate name in the inspector would block a valid
    // expression edit (and vice versa).

    private string? ValidateVariableDraft(VariableDefinition draft)
    {
        // A name that would surface under one address prefix twice is
        // refused whole, not silently shadowed in the exchange surface.
        string? collision = State.AddressCollision(
            LogicSection.Variables, draft.Id, draft.Name, draft.FolderId, LayerText);
        // The collision check runs before the expression check, so a clashing name is reported
        // even if the expression is also wrong.
        if (collision is not null)
            return collision;

        // A memory variable has no expression to check; only a typed
        // initial value must parse as the output type.
        if (draft.Kind == VariableKind.Memory)
        {
            // A blank initial value is always accepted; only a typed one has to parse.
            return string.IsNullOrWhiteSpace(draft.InitialValue) ||
                draft.ParseInitialValue() is not null
                    ? null
                    : L["Draft_InitialValueNotParsed", ValueCategoryNames.Lowercase(draft.OutputType, Vocabulary)].Value;
        }

        return Evaluator.Validate(draft);
    }

    private string? ActionNameRefusal(ActionDefinition draft)
    {
        if (string.IsNullOrWhiteSpace(draft.Name))
            return L["Draft_NameRequired"];

        return State.AddressCollision(
            LogicSection.Actions, draft.Id, draft.Name, draft.FolderId, LayerText);
    }

    private string? ValidateActionDraft(ActionDefinition draft) =>
        ActionNameRefusal(draft) ?? State.Runtime.ValidateAction(draft);

    private string? TriggerNameRefusal()
    {
        if (string.IsNullOrWhiteSpace(TriggerName))
            return L["Draft_NameRequired"];
        // With no trigger selected, only the empty-name rule applies.
        if (_selectedTrigger is null)
            return null;

        return State.AddressCollision(
            LogicSection.Triggers, _selectedTrigger.Id, TriggerName.Trim(),
            _selectedTrigger.FolderId, LayerText);
    }

    private string? ValidateTriggerDraft()
    {
        string? nameRefusal = TriggerNameRefusal();
        if (nameRefusal is not null)
            return nameRefusal;
        // The same floor as in BuildTriggerDraft: 100 passes, 99 or non-numeric text is refused.
        if (!int.TryParse(TriggerIntervalText, out int interval) || interval < 100)
            return L["Draft_IntervalTooSmall"];
        if (TriggerActionId is null)
            return L["Draft_BindAnAction"];

        ActionDefinition? action = State.Runtime.ResolveActionById(TriggerActionId.Value);
        if (action is null)
            return L["Draft_BoundActionGone"];
        // Mirrors IsConfigured in the registry contract.
        if (!action.Enabled)
            return L["Draft_BoundActionDisabled", action.Name].Value;

        return null;
    }

    private string? ValidateAlarmCondition()
    {
        // The name is checked here too, so a name collision is refused
        // before the condition.
        string name = string.IsNullOrWhiteSpace(AlarmName) ? "Alarm" : AlarmName.Trim();
        // With no alarm selected, the collision check is skipped and only the condition is
        // validated.
        if (_selectedAlarm is { } current)
        {
            string? collision = State.AddressCollision(
                LogicSection.Alarms, current.Id, name, current.FolderId, LayerText);
            if (collision is not null)
                return collision;
        }

        return Evaluator.ValidateCondition(Condition);
    }

    private string? ValidateAlarmBehavior()
    {
        // Both delays must parse and be zero or more. For example, "-1" or "abc" in either field
        // refuses the pair.
        if (!int.TryParse(OnDelayText, out int onDelay) || onDelay < 0 ||
            !int.TryParse(OffDelayText, out int offDelay) || offDelay < 0)
        {
            return L["Draft_DelaysNonNegative"];
        }

        return null;
    }

    private void RefreshActionChoices()
    {
        // Rebuilt from scratch so renamed or removed actions drop out of the list.
        ActionChoices.Clear();
        foreach (ActionDefinition action in State.Runtime.Actions)
            ActionChoices.Add(new ActionChoice(action.Id, action.Name));
    }

    // ── Address preview (settings root in LAYER TERMS) ───────────

    /// <summary>
    /// The percent-free address an item has, or would have under the
    /// given name: the ROOT of the section, then the folder
    /// FIRST-ON-TOP chain, then the item.
    /// </summary>
    internal static string ItemAddressText(
        LogicRoot root,
        IReadOnlyList<LogicFolder> folders, Guid? folderId,
        string? name, string fallbackName)
    {
        // The leaf falls back to fallbackName when the name is blank. With no folders the result
        // is "{root}.{leaf}"; with folders A and B it is "{root}.A.B.{leaf}".
        string leaf = TagAddressing.Segment(string.IsNullOrWhiteSpace(name)
            ? fallbackName : name.Trim());
        IReadOnlyList<string> path = LogicFolderPath.Segments(folders, folderId);
        return path.Count == 0
            ? $"{root}.{leaf}"
            : $"{root}.{string.Join('.', path)}.{leaf}";
    }

    /// <summary>
    /// The catalog location readout: the section name, the folder
    /// chain, then the item name.
    /// </summary>
    internal static string ItemLocationText(
        string sectionName, IReadOnlyList<LogicFolder> folders,
        Guid? folderId, string? name, string fallbackName)
    {
        string leaf = string.IsNullOrWhiteSpace(name) ? fallbackName : name.Trim();
        string path = LogicFolderPath.DisplayPath(folders, folderId);
        // Example: with no folder path, section "Variables" and name "Pump" give "Variables /
        // Pump".
        return path.Length == 0 ? sectionName + " / " + leaf
            : $"{sectionName} / {path} / {leaf}";
    }

    /// <summary>
    /// The variable's display name. The parameter writes stay on the
    /// page: the validation and the save need the live controls.
    /// </summary>
    public string Name
    {
        get => _name;
    }

    public string VariableAddressText => ItemAddressText(
        LogicRoot.Variables, State.Runtime.Folders,
        _selectedVariable?.FolderId, Name, "Variable");

    public VariableKind Kind
    {
        get => _kind;
        set { if (_kind != value) { _kind = value; QueueAutoSave(); } }
    }

    /// <remarks>
    /// The grid's Type dropdown writes through this one property. A
    /// change discards the last preview image, glyph and color rather
    /// than leaving them displayed beside a different type.
    /// </remarks>
    public ApplicationDataType OutputType
    {
        get => _outputType;
        set
        {
            // Returns early so that setting the same type neither clears the preview nor queues a
            // save.
            if (_outputType == value)
                return;
            _outputType = value;
            _previewImagePath = null;
            _previewGlyph = null;
            _previewColor = null;
            QueueAutoSave();
        }
    }

    public string? EngineeringUnit
    {
        get => _unit;
        set { if (_unit != value) { _unit = value; QueueAutoSave(); } }
    }

    public string? Description
    {
        get => _description;
        set { if (_description != value) { _description = value; QueueAutoSave(); } }
    }

    /// <remarks>
    /// The single binding point of the variable editor: a change rebuilds
    /// the referenced tags and queues an auto-save.
    /// </remarks>
    public string? Expression
    {
        get => _expression;
        set
        {
            // The references are rebuilt before the save is queued, so they always match the
            // expression being saved.
            if (_expression != value)
            {
                _expression = value;
                RebuildReferences();
                QueueAutoSave();
            }
        }
    }

    /// <summary>
    /// The optional initial value, typed; blank clears the current
    /// possession.
    /// </summary>
    public string? InitialValue
    {
        get => _initialValue;
        set { if (_initialValue != value) { _initialValue = value; QueueAutoSave(); } }
    }
}
