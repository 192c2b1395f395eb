using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Markdig;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Pages;

// The logic editor at /logic: variables, actions, triggers and alarms, organised
// into folders. Layout lives in Logic.razor beside this file.
public partial class Logic : ObservingComponent
{
    // RETENTIVE is a STORed field, so it gets the change guard a store demands;
    // the draft itself is loaded by LoadVariable rather than mutated in place.
    public bool Retentive
    {
        get => _retentive;
        set
        {
            if (_retentive == value) return;
            _retentive = value;
            QueueAutoSave();
        }
    }

    // The toolbar's WRITE target is a free string.
    public string WriteValue
    {
        get => _writeValue;
        set => _writeValue = value;
    }

    // What the toolbar should tell the operator just happened.
    public string WriteStatus => _writeStatus;

    public string ResultValue => _resultValue;
    public string ValidationMessage => _validationMessage;

    // The Result layout's PREVIEW panel. All three are cleared whenever a
    // variable is loaded and set by UpdateVariableLive, never from markup.
    public string PreviewImagePath => _previewImagePath;
    public string PreviewGlyph => _previewGlyph;
    public string PreviewColor => _previewColor;

    // The tags the displayed variable references, rebuilt once per loaded variable.
    public IReadOnlyList<ReferencedTagRow> ReferencedTags => _referencedTags;

    public bool IsExpressionKind => Kind == VariableKind.Expression;
    public bool IsMemoryKind => Kind == VariableKind.Memory;

    // The OUTPUT TYPE rungs that render as an asset preview rather than a value.
    public bool IsPresentationOutput =>
        OutputType is ApplicationDataType.Color
            or ApplicationDataType.Image
            or ApplicationDataType.Icon;
    public bool IsImageOutput => OutputType == ApplicationDataType.Image;
    public bool IsIconOutput => OutputType == ApplicationDataType.Icon;
    public bool IsColorOutput => OutputType == ApplicationDataType.Color;

    // Loads the whole variable working draft; null resets to defaults. Every
    // programmatic write is guarded so loading a draft never queues a save of itself.
    private void LoadVariable(VariableDefinition? value)
    {
        // Raised before any field is written; every early return below must clear it again, or all
        // later edits to any editor would stop saving.
        _suspendAutoSave = true;

        if (value is null)
        {
            _name = string.Empty;
            _kind = VariableKind.Expression;
            _outputType = ApplicationDataType.Real;
            _unit = null;
            _description = null;
            _expression = string.Empty;
            _initialValue = null;
            _retentive = false;
            _writeValue = null;
            _writeStatus = null;
            _previewImagePath = null;
            _previewGlyph = null;
            _previewColor = null;
            _referencedTags.Clear();
            _resultValue = null;
            _validationMessage = null;
            _variableBaseline.Clear();
            // The null path returns early, so it has to lift the suspension itself.
            _suspendAutoSave = false;
            return;
        }

        _name = value.Name;
        _kind = value.Kind;
        _outputType = value.OutputType;
        _unit = value.EngineeringUnit;
        _description = value.Description;
        _expression = value.Expression;
        _initialValue = InitialValueShown(value, Localization);
        _retentive = value.Retentive;
        _writeValue = null;
        _writeStatus = null;
        RebuildReferences();
        // The baseline is taken after the fields are set, so the freshly loaded draft compares
        // equal to it and only later operator edits count as changes.
        LoadBaseline(_variableBaseline, VariableDraftFields, value);
        _resultValue = null;
        _previewImagePath = null;
        _previewGlyph = null;
        _previewColor = null;
        _validationMessage = null;

        // Re-seed the result read from the runtime's own instance rather than the copy
        // the tree selected, falling back to `value` when the id is absent from the
        // runtime's list.
        UpdateVariableLive(State.Runtime.Variables.FirstOrDefault(candidate => candidate.Id == value.Id) ?? value);
        // The flag is cleared only after UpdateVariableLive, so any property write it triggers
        // still sees the suspension and cannot queue a save of the draft being loaded.
        _suspendAutoSave = false;
    }

    public string ActionName
    {
        get => _actionName;
        set
        {
            if (_actionName == value) return;
            _actionName = value;
            QueueActionAutoSave();
        }
    }

    // Where the action being edited SITS in the hierarchy: its section and real
    // folder path, which for an action outside every folder is the bare section
    // name.
    public string ActionLocationText => ItemLocationText(SectionName(LogicSection.Actions),
        State.Runtime.Folders, _selectedAction?.FolderId, ActionName, SharedText["Kind_Action"]);

    // ENABLED, SCRIPT and DESCRIPTION are STOREd fields, so each gets the change
    // guard a store demands before writing and queueing one debounced auto-save.
    public bool ActionEnabled
    {
        get => _actionEnabled;
        set
        {
            if (_actionEnabled == value) return;
            _actionEnabled = value;
            QueueActionAutoSave();
        }
    }

    public string ActionDescription
    {
        get => _actionDescription;
        set
        {
            if (_actionDescription == value) return;
            _actionDescription = value;
            QueueActionAutoSave();
        }
    }

    public string Script
    {
        get => _script;
        set
        {
            if (_script == value) return;
            _script = value;
            QueueActionAutoSave();
        }
    }

    // Edit-time refusal, surfaced as red text under the editor.
    public string ActionValidationMessage => _actionValidationMessage;

    // Same shape as LoadVariable: null resets to defaults.
    private void LoadAction(ActionDefinition? value)
    {
        _suspendAutoSave = true;

        if (value is null)
        {
            _actionName = string.Empty;
            _actionEnabled = true;
            _actionDescription = null;
            _script = string.Empty;
            _actionValidationMessage = null;
            _actionBaseline.Clear();
            _suspendAutoSave = false;
            return;
        }

        _actionName = value.Name;
        _actionEnabled = value.Enabled;
        _actionDescription = value.Description;
        _script = value.Script;
        LoadBaseline(_actionBaseline, ActionDraftFields, value);
        _suspendAutoSave = false;
    }

    public string TriggerName
    {
        get => _triggerName;
        set
        {
            if (_triggerName == value) return;
            _triggerName = value;
            QueueTriggerAutoSave();
        }
    }

    // Where the trigger being edited SITS: its section and real folder path, or
    // the bare section for one outside every folder.
    public string TriggerLocationText => ItemLocationText(SectionName(LogicSection.Triggers),
        State.Runtime.Folders, _selectedTrigger?.FolderId, TriggerName, SharedText["Kind_Trigger"]);

    // Every trigger field is STOREd, so each setter gets the change guard a store
    // demands before writing and queueing - the draft itself is loaded by
    // LoadTrigger rather than mutated in place.
    public bool TriggerEnabled
    {
        get => _triggerEnabled;
        set
        {
            if (_triggerEnabled == value) return;
            _triggerEnabled = value;
            QueueTriggerAutoSave();
        }
    }

    public string TriggerDescription
    {
        get => _triggerDescription;
        set
        {
            if (_triggerDescription == value) return;
            _triggerDescription = value;
            QueueTriggerAutoSave();
        }
    }

    public TriggerKind TriggerKind
    {
        get => _triggerKind;
        set
        {
            if (_triggerKind == value) return;
            _triggerKind = value;
            QueueTriggerAutoSave();
        }
    }

    // Binds the raw text rather than a parsed number so invalid input never
    // clobbers the last-parsed value underneath.
    public string TriggerIntervalText
    {
        get => _triggerIntervalText;
        set
        {
            if (_triggerIntervalText == value) return;
            _triggerIntervalText = value;
            QueueTriggerAutoSave();
        }
    }

    public Guid? TriggerActionId
    {
        get => _triggerActionId;
        set
        {
            if (_triggerActionId == value) return;
            _triggerActionId = value;
            QueueTriggerAutoSave();
        }
    }

    // Edit-time refusals, surfaced as red text rather than inside the engine's
    // evaluation errors.
    public string TriggerValidationMessage => _triggerValidationMessage;

    // Same shape as LoadVariable: null resets to defaults.
    private void LoadTrigger(TriggerDefinition? value)
    {
        _suspendAutoSave = true;

        if (value is null)
        {
            _triggerName = string.Empty;
            _triggerEnabled = true;
            _triggerDescription = null;
            _triggerKind = TriggerKind.Interval;
            // The default interval is written as text because the field binds the raw string; it
            // parses to 1000 ms.
            _triggerIntervalText = "1000";
            _triggerActionId = null;
            _triggerValidationMessage = null;
            _triggerBaseline.Clear();
            _suspendAutoSave = false;
            return;
        }

        _triggerName = value.Name;
        _triggerEnabled = value.Enabled;
        _triggerDescription = value.Description;
        _triggerKind = value.Kind;
        _triggerIntervalText = value.IntervalMs.ToString();
        _triggerActionId = value.ActionId;
        LoadBaseline(_triggerBaseline, TriggerDraftFields, value);
        _suspendAutoSave = false;
    }

    // --- Alarms ---

    public string AlarmName => _alarmName;

    // Where the alarm being edited SITS: Alarms root plus its folder path, or the
    // bare root for one outside every folder.
    public string AlarmAddressText => ItemAddressText(LogicRoot.Alarms,
        State.Runtime.Folders, _selectedAlarm?.FolderId, AlarmName, "Alarm");

    // Every alarm field is STOREd, so each setter gets the change guard a store
    // demands before writing and queueing. The draft itself is loaded by
    // LoadAlarm rather than mutated anywhere else.
    public bool AlarmEnabled
    {
        get => _alarmEnabled;
        set
        {
            if (_alarmEnabled == value) return;
            _alarmEnabled = value;
            QueueAlarmAutoSave();
        }
    }

    public string AlarmDescription
    {
        get => _alarmDescription;
        set
        {
            if (_alarmDescription == value) return;
            _alarmDescription = value;
            QueueAlarmAutoSave();
        }
    }

    public string Condition
    {
        get => _condition;
        set
        {
            if (_condition == value) return;
            _condition = value;
            QueueAlarmAutoSave();
        }
    }

    public AlarmPriority AlarmPriority
    {
        get => _alarmPriority;
        set
        {
            if (_alarmPriority == value) return;
            _alarmPriority = value;
            QueueAlarmAutoSave();
        }
    }

    public string AlarmMessage
    {
        get => _alarmMessage;
        set
        {
            if (_alarmMessage == value) return;
            _alarmMessage = value;
            QueueAlarmAutoSave();
        }
    }

    // Integer milliseconds, bound as TEXT like a trigger's interval.
    public string OnDelayText
    {
        get => _onDelayText;
        set
        {
            if (_onDelayText == value) return;
            _onDelayText = value;
            QueueAlarmAutoSave();
        }
    }

    public string OffDelayText
    {
        get => _offDelayText;
        set
        {
            if (_offDelayText == value) return;
            _offDelayText = value;
            QueueAlarmAutoSave();
        }
    }

    public bool AlarmRequiresAck
    {
        get => _alarmRequiresAck;
        set
        {
            if (_alarmRequiresAck == value) return;
            _alarmRequiresAck = value;
            QueueAlarmAutoSave();
        }
    }

    public AlarmNotificationKind AlarmNotification
    {
        get => _alarmNotification;
        set
        {
            if (_alarmNotification == value) return;
            _alarmNotification = value;
            QueueAlarmAutoSave();
        }
    }

    // The refusal a save hit, when there was one.
    public string AlarmValidationMessage => _alarmValidationMessage;

    // The alarm condition's own edit-time complaint, kept apart from the save
    // warning above.
    public string AlarmConditionMessage => _alarmConditionMessage;

    // Same shape as LoadTrigger: null resets to defaults rather than leaving the
    // last draft on screen once nothing is selected, and every programmatic write
    // is guarded so loading a draft never queues a save of itself.
    private void LoadAlarm(AlarmDefinition? value)
    {
        _suspendAutoSave = true;

        if (value is null)
        {
            _alarmName = string.Empty;
            _alarmEnabled = true;
            _alarmDescription = null;
            _condition = string.Empty;
            _alarmPriority = AlarmPriority.Medium;
            _alarmMessage = null;
            // Both delays reset to the text "0", matching how loaded delays are shown through
            // ToString.
            _onDelayText = "0";
            _offDelayText = "0";
            _alarmRequiresAck = true;
            _alarmNotification = AlarmNotificationKind.Sticky;
            _alarmValidationMessage = null;
            _alarmConditionMessage = null;
            _alarmBaseline.Clear();
            _suspendAutoSave = false;
            return;
        }

        _alarmName = value.Name;
        _alarmEnabled = value.Enabled;
        _alarmDescription = value.Description;
        _condition = value.Condition;
        _alarmPriority = value.Priority;
        _alarmMessage = value.Message;
        _onDelayText = value.OnDelayMs.ToString();
        _offDelayText = value.OffDelayMs.ToString();
        _alarmRequiresAck = value.RequiresAck;
        _alarmNotification = value.Notification;
        LoadBaseline(_alarmBaseline, AlarmDraftFields, value);
        _suspendAutoSave = false;
    }

    private void QueueAutoSave()
    {
        // A null selection means the editor shows defaults with no record behind them, so there is
        // nothing to save to.
        if (_suspendAutoSave || _selectedVariable is null || !HasLogicConfigure) return;
        // When FollowVariable declines, the edit stays on screen but is not saved.
        if (!FollowVariable()) return;
        SaveFollowing(_variableBaseline, VariableDraftFields,
            BuildVariableDraft(_selectedVariable.Id), snapshot => State.SaveVariableAsync(snapshot));
    }

    private void QueueActionAutoSave()
    {
        if (_suspendAutoSave || _selectedAction is null || !HasLogicConfigure) return;
        if (!FollowAction()) return;
        var draft = BuildActionDraft(_selectedAction.Id);
        // The action address lives in the action draft. Guard it before the
        // debounce so a refused name never reaches the background save.
        var nameFailure = ActionNameRefusal(draft);
        if (nameFailure is not null)
        {
            _actionValidationMessage = nameFailure;
            return;
        }

        SaveFollowing(_actionBaseline, ActionDraftFields, draft,
            snapshot => State.SaveActionAsync(snapshot));
    }

    private void QueueTriggerAutoSave()
    {
        if (_suspendAutoSave || _selectedTrigger is null || !HasLogicConfigure) return;
        if (!FollowTrigger()) return;
        // The trigger name lives in the trigger draft. Guard it before the
        // debounce so a refused name never reaches the background save.
        var nameFailure = TriggerNameRefusal();
        if (nameFailure is not null)
        {
            _triggerValidationMessage = nameFailure;
            return;
        }

        SaveFollowing(_triggerBaseline, TriggerDraftFields, BuildTriggerDraft(_selectedTrigger),
            snapshot => State.SaveTriggerAsync(snapshot));
    }

    private void QueueAlarmAutoSave()
    {
        if (_suspendAutoSave || _selectedAlarm is null || !HasLogicConfigure) return;
        if (!FollowAlarm()) return;
        SaveFollowing(_alarmBaseline, AlarmDraftFields, BuildAlarmDraft(_selectedAlarm),
            snapshot => State.SaveAlarmAsync(snapshot));
    }

    private async Task AutoSaveAsync(Func<Task> persist, Action<bool> settle)
    {
        try
        {
            // Checked before the persist delegate runs, so a locked or read-only station refuses
            // the save without calling the store at all.
            StationMutations.ThrowIfMutationBlocked();
            await persist();
            // Success settles the marker only AFTER the write has landed. A refusal
            // below settles it as failed.
            settle(true);
            Report(L["Feed_Saved"]);
        }
        // A locked or read-only station refuses the save: revert to the selected
        // record, redraw, then tell the operator.
        catch (Exception ex) when (ex is EngineeringLockedException or StationReadOnlyException)
        {
            // The marker is settled as failed before the draft reloads, so the reload compares
            // against a settled state rather than a pending save.
            settle(false);
            // Reloading from the selected record discards the refused edit; LoadVariable and its
            // siblings suspend auto-save, so the revert does not queue another save.
            ReloadSelectedDraft();
            // The handler may resume off the render context after the awaited persist, so the
            // redraw is marshalled through InvokeAsync.
            await InvokeAsync(StateHasChanged);
            Report(ex, isError: true);
        }
        catch (Exception ex)
        {
            settle(false);
            Report(L["Editor_SaveFailed", ex.Message], isError: true);
        }
    }

    private void ReloadSelectedDraft()
    {
        // Only one editor is reloaded, checked in this order; with nothing selected this does
        // nothing.
        if (_selectedVariable is not null) LoadVariable(_selectedVariable);
        else if (_selectedAction is not null) LoadAction(_selectedAction);
        else if (_selectedTrigger is not null) LoadTrigger(_selectedTrigger);
        else if (_selectedAlarm is not null) LoadAlarm(_selectedAlarm);
    }

    // --- Folders ---

    // The selected FOLDER, when selection is one rather than a rung.
    public LogicFolder? SelectedFolder => _selectedFolder;
    public string FolderName => _selectedFolder?.Name ?? string.Empty;

    // The folder's own path, and its address prefix - null when the selected
    // node carries no address text.
    public string SelectedFolderPath => _selectedFolder is null
        ? string.Empty
        : State.FolderPath(_selectedFolder);

    /// <summary>
    /// The prefix is shown only when a folder is selected and its node carries non-empty expression
    /// text.
    /// </summary>
    public string? SelectedFolderAddressPrefix => _selectedFolder is not null
        && !string.IsNullOrEmpty(_selectedNode?.ExpressionText)
        ? _selectedNode!.ExpressionText
        : null;

    // Whether the folder's listing column shows addresses or names: the Actions
    // and Triggers roots decide by their section, a selected folder by its own.
    public bool FolderGridListsAddresses => _selectedNode is not null && State.IsActionsRoot(_selectedNode)
        ? LogicFolderGrid.ListsAddresses(LogicSection.Actions)
        : _selectedNode is not null && State.IsTriggersRoot(_selectedNode)
            ? LogicFolderGrid.ListsAddresses(LogicSection.Triggers)
            : _currentContext is LogicSelectionContext.Folder
                && _selectedFolder is not null
                    ? LogicFolderGrid.ListsAddresses(_selectedFolder.Section)
                    : true;

    private void LoadFolder(LogicFolder? folder)
    {
        _selectedFolder = folder;
    }

    // Renaming starts on a declared folder when the operator is configuring.
    private Task StartFolderRename(LogicNode node)
    {
        if (State.FolderFor(node) is not null && CanConfigureLogic)
            _renamingFolder = node;
        return Task.CompletedTask;
    }

    private void CancelFolderRename() => _renamingFolder = null;

    private async Task CommitFolderRenameAsync((LogicNode Node, string Value) rename)
    {
        var (node, value) = rename;
        // The rename box closes first, so every early return below still leaves it closed.
        _renamingFolder = null;
        if (State.FolderFor(node) is not { } folder) return;
        var name = value.Trim();
        // An empty or whitespace-only name, or one equal to the current name under ordinal
        // comparison, is dropped silently; a case-only change such as "pumps" to "Pumps" still
        // saves.
        if (name.Length == 0 || string.Equals(name, folder.Name, StringComparison.Ordinal)) return;
        // Checked only after the no-op cases, so cancelling an unchanged rename never reports a
        // refusal.
        if (ConfigureRefused()) return;

        try
        {
            Report(FolderResult("Folder_Renamed",
                await State.RenameFolderAsync(folder, name)));
        }
        catch (InvalidOperationException ex)
        {
            Report(ex, isError: true);
            // On failure the selection is left as it was, since the folder kept its old name.
            return;
        }

        // The folder is reselected only if it was the selection when the rename finished, so
        // renaming a folder from the tree does not pull the operator away from another item.
        if (_selectedFolder?.Id == folder.Id)
        {
            // Re-resolve the renamed folder; never restore the pre-rename record.
            if (State.Runtime.ResolveFolderById(folder.Id) is { } renamed)
                SelectFolder(renamed);
        }
    }

    // The add-row label names what is actually about to be created - under an
    // Actions folder it's "New Action", not a generic "Add row".
    public string SelectedFolderCreateLabel => _selectedFolder?.Section switch
    {
        LogicSection.Actions => L["Menu_NewAction"],
        LogicSection.Triggers => L["Menu_NewTrigger"],
        LogicSection.Alarms => L["Menu_NewAlarm"],
        _ => L["Menu_NewVariable"]
    };

    // The kind's own marker for that action.
    public string SelectedFolderCreateGlyph => _selectedFolder?.Section switch
    {
        LogicSection.Actions => ActionGlyph,
        LogicSection.Triggers => TriggerGlyph,
        LogicSection.Alarms => AlarmGlyph,
        _ => VariableGlyph
    };

    // Nesting is capped, so the folder lane disables past that with reason text
    // rather than a silent nothing.
    public bool CanNestInSelectedFolder => State.CanNestUnder(_selectedFolder);
    public string? FolderNestBlockReason => CanNestInSelectedFolder
        ? null
        : L["Folder_NestCap"].Value;

    // The TYPE of the new item follows the folder already open.
    public Task NewInSelectedFolderAsync() => _selectedFolder is not { } folder
        ? Task.CompletedTask
        : folder.Section switch
        {
            LogicSection.Actions => NewAction(folder.Id),
            LogicSection.Triggers => NewTrigger(folder.Id),
            LogicSection.Alarms => NewAlarm(folder.Id),
            _ => NewVariable(folder.Id)
        };
    public Task NewFolderInSelectedFolderAsync()
    {
        // The nest cap is checked here too, so a stale button cannot create a folder past the
        // limit.
        if (_selectedFolder is not { } folder || !CanNestInSelectedFolder) return Task.CompletedTask;
        return NewFolderAsync(folder.Section, folder.Id);
    }

    // A new folder lands under a parent and opens straight into a rename box, so
    // naming it is one gesture rather than two.
    private async Task NewFolderAsync(LogicSection section, Guid? parentId)
    {
        if (ConfigureRefused()) return;
        try
        {
            SelectFolder(await State.NewFolderAsync(section, parentId));
            // SelectFolder has just set _selectedNode to the new folder's node, so this opens the
            // rename box on it; it is null when no loaded node holds the folder.
            _renamingFolder = _selectedNode;
            Report(L["Folder_Created"]);
        }
        catch (InvalidOperationException ex)
        {
            Report(ex, isError: true);
        }
    }

    // Removes the SELECTED folder after the operator confirms a message that
    // names how many items it still holds and where they will go.
    public async Task RemoveFolderAsync()
    {
        // Defensive: the workspace re-checks the authority at its own write boundary anyway.
        if (_selectedFolder is not { } folder || ConfigureRefused()) return;
        // Names the actual enclosing folder by path; at the rung itself the
        // section name is the fitting name for where what remains will live.
        var inside = State.CountInFolder(folder);
        // Four messages: empty, one item or several, each naming either the parent folder's path
        // or, for a top-level folder, the section name.
        var message = inside == 0
            ? L["Folder_RemoveEmpty", folder.Name]
            : folder.ParentId is { } p
                ? (inside == 1
                    ? L["Folder_RemoveOneItem", folder.Name, State.FolderPath(State.Runtime.ResolveFolderById(p)!)]
                    : L["Folder_RemoveItems", folder.Name, inside, State.FolderPath(State.Runtime.ResolveFolderById(p)!)])
                : (inside == 1
                    ? L["Folder_RemoveOneItem", folder.Name, SectionName(folder.Section)]
                    : L["Folder_RemoveItems", folder.Name, inside, SectionName(folder.Section)]);
        // Declining the dialog leaves everything as it was.
        if (!await _confirm.ConfirmAsync(L["Toolbar_RemoveFolder"], message))
            return;
        try
        {
            var moved = await State.DeleteFolderAsync(folder);
            // Leave the folder context entirely.
            LoadFolder(null);
            _selectedNode = null;
            _currentContext = LogicSelectionContext.None;
            _showFolderPanel = false;
            _showPointDetails = false;
            _showEmptyState = true;
            _folderChildren.Clear();
            // Land on the removed folder's parent; the old identity is never selected again.
            LandOnParent(State.ParentLandingOf(folder.Section, folder.ParentId));
            Report(FolderResult("Folder_Removed", moved));
        }
        catch (InvalidOperationException ex)
        {
            Report(ex, isError: true);
        }
    }

    private async Task MoveFolderAsync(LogicFolder folder, Guid? parentId)
    {
        if (ConfigureRefused()) return;
        try
        {
            Report(FolderResult("Folder_Moved",
                await State.MoveFolderAsync(folder, parentId)));
        }
        catch (InvalidOperationException ex)
        {
            Report(ex, isError: true);
        }
    }

    private async Task MoveItemAsync(LogicSection section, Guid id, Guid? folderId)
    {
        if (ConfigureRefused()) return;
        try
        {
            Report(FolderResult("Item_Moved",
                await State.MoveItemAsync(section, id, folderId)));
        }
        catch (InvalidOperationException ex)
        {
            Report(ex, isError: true);
        }
    }

    // Selecting a folder enters the folder STATE: the tree expands to it, the
    // editors clear, and the folder's children are listed.
    private void SelectFolder(LogicFolder folder)
    {
        // Navigation clears the mark before the new context loads.
        ClearMark();
        // Expanding first loads the child nodes that FindFolderNode then walks, because that walk
        // never loads anything itself.
        ExpandTo(TreeRoots, folder);
        _selectedNode = FindFolderNode(TreeRoots, folder);
        // Raised after the node is chosen so the tree reveals the new selection.
        _treeReveal.Raise();
        LoadFolder(folder);
        ClearEditors();
        _currentContext = LogicSelectionContext.Folder;
        LoadFolderChildren();
        _showFolderPanel = false;
        _showPointDetails = false;
        _showEmptyState = false;
    }

    // Expands every ancestor on the way to the target, loading children as the
    // walk descends.
    private bool ExpandTo(IReadOnlyList<LogicNode> nodes, LogicFolder folder)
    {
        foreach (var node in nodes)
        {
            // A match returns before its own children load, so the target folder itself is not
            // expanded, only its ancestors.
            if (State.FolderFor(node)?.Id == folder.Id) return true;
            // Children are loaded under the tree gate so this walk cannot build a node's children
            // while another walk is doing so.
            using (State.TreeGate.EnterScope())
                node.EnsureChildren();
            // A node is marked expanded only when the target lies beneath it; the walk still loads
            // children of the branches it passes through.
            if (ExpandTo(node.Children, folder))
            {
                node.IsExpanded = true;
                return true;
            }
        }
        return false;
    }

    // The selected folder's node - a walk of the nodes that already exist, never
    // loading anything to find them. NULL when no loaded node holds the folder.
    private LogicNode? FindFolderNode(IReadOnlyList<LogicNode> nodes, LogicFolder folder)
    {
        foreach (var node in nodes)
        {
            // Each node is tested before its subtree, so the first match in depth-first order
            // wins.
            if (State.FolderFor(node)?.Id == folder.Id) return node;
            if (FindFolderNode(node.Children, folder) is { } found) return found;
        }
        return null;
    }
}
