/*
 * Decides what the logic editor shows for the selected tree node and what the toolbar and context
 * menu offer for it. UpdateSelection reads _selectedNode and resets the panels and editors. It
 * then hands item nodes to a per-kind select routine, or sets a selection context and panel flags
 * for folders, asset categories, section roots, browsed address folders and points. The
 * _currentContext it sets drives the toolbar properties and the tree context menu. The create
 * handlers route State calls through one guard, which reports refusals or lock and read-only
 * errors instead of throwing, then land on and announce the new item.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Pages;

public partial class Logic : ObservingComponent
{
    /// <summary>
    /// Maps a section to its display word through LogicSectionWords; it labels the new-folder
    /// destination entries.
    /// </summary>
    private static string SectionName(LogicSection section) => LogicSectionWords.Of(section);

    /// <summary>
    /// Adds a menu entry that calls the create delegate with a null folder id. A non-null
    /// LogicConfigureSituationReason both disables the entry and becomes its tooltip, so a
    /// greyed-out entry always explains itself.
    /// </summary>
    private void AddNewItem(RenderTreeBuilder builder, string glyph, string label,
        Func<Guid?, Task> create)
    {
        MenuContent.Item(builder, this, glyph, label, () => create(null),
            disabled: LogicConfigureSituationReason != null,
            tooltip: LogicConfigureSituationReason);
    }

    /// <summary>
    /// Same pattern as AddNewItem for a new folder, labelled with the section word and given null
    /// as the parent id.
    /// </summary>
    private void AddNewFolderDestination(RenderTreeBuilder builder, LogicSection section)
    {
        MenuContent.Item(builder, this, FolderGlyph, SectionName(section),
            () => NewFolderAsync(section, null),
            disabled: LogicConfigureSituationReason != null,
            tooltip: LogicConfigureSituationReason);
    }

    /// <summary>
    /// A null result means the guard refused or caught an error, so nothing is landed on or
    /// reported. Otherwise LandOn moves to the new variable and a localized Created_Item message
    /// with its name is reported.
    /// </summary>
    private async Task NewVariable(Guid? folderId = null)
    {
        var variable = await TryCreateEngineeringAsync(() => State.NewVariableAsync(folderId));
        if (variable == null) return;

        LandOn(variable);
        Report(L["Created_Item", variable.Name]);
    }

    /// <summary>
    /// Same flow as NewVariable, for actions created in the given folder or with no folder when
    /// folderId is null.
    /// </summary>
    private async Task NewAction(Guid? folderId = null)
    {
        var action = await TryCreateEngineeringAsync(() => State.NewActionAsync(folderId));
        if (action == null) return;

        LandOn(action);
        Report(L["Created_Item", action.Name]);
    }

    /// <summary>
    /// Same flow as NewVariable, for triggers.
    /// </summary>
    private async Task NewTrigger(Guid? folderId = null)
    {
        var trigger = await TryCreateEngineeringAsync(() => State.NewTriggerAsync(folderId));
        if (trigger == null) return;

        LandOn(trigger);
        Report(L["Created_Item", trigger.Name]);
    }

    /// <summary>
    /// Same flow as NewVariable, for alarms.
    /// </summary>
    private async Task NewAlarm(Guid? folderId = null)
    {
        var alarm = await TryCreateEngineeringAsync(() => State.NewAlarmAsync(folderId));
        if (alarm == null) return;

        LandOn(alarm);
        Report(L["Created_Item", alarm.Name]);
    }

    /// <summary>
    /// The handler keeps the read-only boundary because keyboard and stale UI paths can
    /// still arrive here.
    /// </summary>
    private async Task<T?> TryCreateEngineeringAsync<T>(Func<Task<T>> create) where T : class
    {
        // The refusal check runs before create, so the State call is never started when
        // configuration is refused. The filter catches only the two lock and read-only exception
        // types; any other exception reaches the caller.
        if (ConfigureRefused()) return null;
        try
        {
            return await create();
        }
        catch (Exception exception) when (
            exception is EngineeringLockedException or StationReadOnlyException)
        {
            // Reported as an error, and the null return tells the caller that nothing was created.
            Report(exception, isError: true);
            return null;
        }
    }

    private void UpdateSelection()
    {
        // The node is captured first. Every panel flag, asset editor, loaded folder and the
        // context are then reset, so nothing from the previous selection stays visible whichever
        // branch follows.
        var node = _selectedNode;
        _showAlarmActions = false;
        _showAssetsOverview = false;
        _showImagesPanel = false;
        ResetAssetEditors();
        LoadFolder(null);
        _currentContext = LogicSelectionContext.None;
        // The item kinds are tested in the order variable, action, trigger, alarm, and the first
        // match wins. These branches return before ClearEditors because each internal select
        // routine nulls the other three selected items itself.
        if (node?.Variable is { } variable)
        {
            SelectVariableInternal(variable);
            return;
        }
        if (node?.Action is { } action)
        {
            SelectActionInternal(action);
            return;
        }
        if (node?.Trigger is { } trigger)
        {
            SelectTriggerInternal(trigger);
            return;
        }
        if (node?.Alarm is { } alarm)
        {
            SelectAlarmInternal(alarm);
            return;
        }
        // From here the node is not an item, so all four editors and selected items are cleared
        // before the container kinds are tested.
        ClearEditors();
        // A node that maps to a folder loads that folder and its children and sets the Folder
        // context, with no point details.
        if (node != null && State.FolderFor(node) is { } folder)
        {
            LoadFolder(folder);
            _currentContext = LogicSelectionContext.Folder;
            LoadFolderChildren();
            ShowOnly(point: false);
        }
        else if (node != null && State.IsAssetsOverview(node))
        {
            // The assets overview and the images folder each turn on their own panel flag as well
            // as setting the context.
            _showAssetsOverview = true;
            _currentContext = LogicSelectionContext.AssetsOverview;
            ShowOnly(point: false);
        }
        else if (node != null && State.IsImagesFolder(node))
        {
            _showImagesPanel = true;
            _currentContext = LogicSelectionContext.ImagesRoot;
            ShowOnly(point: false);
        }
        else if (node != null && State.IsColorsFolder(node))
        {
            _currentContext = LogicSelectionContext.ColorsRoot;
            ShowOnly(point: false);
        }
        else if (node != null && State.IsIconsFolder(node))
        {
            _currentContext = LogicSelectionContext.IconsRoot;
            // The icon rows are rebuilt each time the icons root is selected.
            RebuildIconRows();
            ShowOnly(point: false);
        }
        else if (node != null && State.IsSymbolsFolder(node))
        {
            _currentContext = LogicSelectionContext.SymbolsRoot;
            ShowOnly(point: false);
        }
        else if (node != null && State.IsConnectionTypesFolder(node))
        {
            _currentContext = LogicSelectionContext.ConnectionTypesRoot;
            ShowOnly(point: false);
        }
        else if (node != null && State.IsActionsRoot(node))
        {
            // The actions root lists every runtime action as a PointRow. The context stays None
            // from the reset above, so ToolbarVisible falls through to its default case here.
            _folderChildren.Clear();
            foreach (var a in State.Runtime.Actions)
                _folderChildren.Add(new PointRow(a));
            _showFolderPanel = true;
            ShowOnly(folder: true, point: false);
        }
        else if (node != null && State.IsTriggersRoot(node))
        {
            // Same listing for the triggers root, built from the runtime triggers.
            _folderChildren.Clear();
            foreach (var t in State.Runtime.Triggers)
                _folderChildren.Add(new PointRow(t));
            _showFolderPanel = true;
            ShowOnly(folder: true, point: false);
        }
        else if (node is { Kind: LogicNodeKind.Folder, Address: { } folderAddress })//browse folder address node
        {
            // A folder node with an address lists whatever AddressSpace.Browse returns for that
            // address.
            _folderChildren.Clear();
            foreach (var row in AddressSpace.Browse(folderAddress))
                _folderChildren.Add(new PointRow(row));
            // Acknowledge mode applies only to the Alarms root itself. For example, Alarms with
            // zero segments sets AlarmAcknowledge, while a subfolder under Alarms with one segment
            // keeps the context at None.
            _showAlarmActions = node.Address is { Root: LogicRoot.Alarms, Segments.Count: 0 };
            if (_showAlarmActions)
                _currentContext = LogicSelectionContext.AlarmAcknowledge;
            _showFolderPanel = true;
            ShowOnly(folder: true, point: false);
        }
        else if (node is { Kind: LogicNodeKind.Point, Address: { } leafAddress })
        {
            // A point shows its ExpressionText as the address. Value, picture, quality and
            // timestamp are nulled so the previous point's readings are not shown.
            _pointAddress = node.ExpressionText;
            _pointValue = null;
            _pointPicture = null;
            _pointQuality = null;
            _pointTimestamp = null;
            _showPointDetails = true;
            ShowOnly(folder: false, point: true);
        }
        else
        {
            // A null node, or any node no branch matched, hides both panels and shows the empty
            // state.
            _showFolderPanel = false;
            _showPointDetails = false;
            _showEmptyState = true;
        }  
    }

    /// <summary>
    /// Sets exactly the two panel flags given and always clears the empty state. With the defaults,
    /// ShowOnly(point: false) hides both panels.
    /// </summary>
    private void ShowOnly(bool folder = false, bool point = false)
    {
        _showFolderPanel = folder;
        _showPointDetails = point;
        _showEmptyState = false;
    }

    /// <summary>
    /// Unloads all four editors and forgets every selected item. UpdateSelection relies on this for
    /// every non-item node.
    /// </summary>
    private void ClearEditors()
    {
        LoadVariable(null);
        LoadAction(null);
        LoadTrigger(null);
        LoadAlarm(null);
        _selectedVariable = null;
        _selectedAction = null;
        _selectedTrigger = null;
        _selectedAlarm = null;
    }

    /// <summary>
    /// Entry point for selecting a variable from outside the tree. It clears the mark and asks
    /// State to reveal the variable's node, so _selectedNode matches the editor before the shared
    /// routine runs.
    /// </summary>
    private void SelectVariable(VariableDefinition variable)
    {
        ClearMark();
        _selectedNode = State.RevealVariable(variable);
        SelectVariableInternal(variable);
    }

    /// <summary>
    /// Shared by SelectVariable and UpdateSelection; it never touches _selectedNode. The used-by
    /// load is started without being awaited here, so the selection completes first.
    /// </summary>
    private void SelectVariableInternal(VariableDefinition variable)
    {
        _selectedAction = null;
        _selectedTrigger = null;
        _selectedAlarm = null;
        LoadFolder(null);
        _selectedVariable = variable;
        LoadVariable(variable);
        _currentContext = LogicSelectionContext.Variable;
        ShowOnly(point: false);
        LoadVariableUsedByAsync(variable.Id);
    }

    /// <summary>
    /// Same pattern as SelectVariable: clear the mark, reveal the action's node, then run the
    /// shared routine.
    /// </summary>
    private void SelectAction(ActionDefinition action)
    {
        ClearMark();
        _selectedNode = State.RevealAction(action);
        SelectActionInternal(action);
    }

    /// <summary>
    /// Clears the other item selections and the folder, loads the action editor, sets the Action
    /// context and starts the used-by load without awaiting it.
    /// </summary>
    private void SelectActionInternal(ActionDefinition action)
    {
        _selectedVariable = null;
        _selectedTrigger = null;
        _selectedAlarm = null;
        LoadFolder(null);
        LoadAction(action);
        _selectedAction = action;
        _currentContext = LogicSelectionContext.Action;
        ShowOnly(point: false);
        LoadActionUsedByAsync(action.Id);
    }

    /// <summary>
    /// Same pattern as SelectVariable for triggers.
    /// </summary>
    private void SelectTrigger(TriggerDefinition trigger)
    {
        ClearMark();
        _selectedNode = State.RevealTrigger(trigger);
        SelectTriggerInternal(trigger);
    }

    /// <summary>
    /// Action choices are refreshed before the trigger editor loads, so the editor loads after the
    /// choice list has been rebuilt. Unlike the other kinds, triggers start no used-by load.
    /// </summary>
    private void SelectTriggerInternal(TriggerDefinition trigger)
    {
        _selectedVariable = null;
        _selectedAction = null;
        _selectedAlarm = null;
        LoadFolder(null);
        RefreshActionChoices();
        LoadTrigger(trigger);
        _selectedTrigger = trigger;
        _currentContext = LogicSelectionContext.Trigger;
        ShowOnly(point: false);
    }

    /// <summary>
    /// Same pattern as SelectVariable for alarms.
    /// </summary>
    private void SelectAlarm(AlarmDefinition alarm)
    {
        ClearMark();
        _selectedNode = State.RevealAlarm(alarm);
        SelectAlarmInternal(alarm);
    }

    /// <summary>
    /// Same steps as the action routine, using the alarm editor and the Alarm context.
    /// </summary>
    private void SelectAlarmInternal(AlarmDefinition alarm)
    {
        _selectedVariable = null;
        _selectedAction = null;
        _selectedTrigger = null;
        LoadFolder(null);
        LoadAlarm(alarm);
        _selectedAlarm = alarm;
        _currentContext = LogicSelectionContext.Alarm;
        ShowOnly(point: false);
        LoadAlarmUsedByAsync(alarm.Id);
    }

    /// <summary>
    /// Built from the selected node's address root and LayerText. A node without an address passes
    /// a null root.
    /// </summary>
    public LogicEditedElsewhereNotice? EditedElsewhere =>
        LogicEditedElsewhereNotice.For(_selectedNode?.Address?.Root, LayerText);

    /// <summary>
    /// Always true for item, folder and alarm-acknowledge contexts. Otherwise &amp;&amp; binds
    /// before ||: an asset category with no editor open, or any edited-elsewhere notice, shows it.
    /// For example, ColorsRoot with the color editor open and no notice gives false.
    /// </summary>
    private bool ToolbarVisible => _currentContext switch
    {
        LogicSelectionContext.Variable or LogicSelectionContext.Action
            or LogicSelectionContext.Trigger or LogicSelectionContext.Alarm
            or LogicSelectionContext.Folder or LogicSelectionContext.AlarmAcknowledge => true,
        _ => IsAssetCategoryContext && !AssetEditorOpen || EditedElsewhere != null
    };

    /// <summary>
    /// Every context other than action, trigger or alarm, including Folder, gets the variable
    /// wording.
    /// </summary>
    public string DeleteLabel => _currentContext switch
    {
        LogicSelectionContext.Action => L["Toolbar_DeleteAction"],
        LogicSelectionContext.Trigger => L["Toolbar_DeleteTrigger"],
        LogicSelectionContext.Alarm => L["Toolbar_DeleteAlarm"],
        _ => L["Toolbar_DeleteVariable"]
    };

    /// <summary>
    /// Only the four library categories count; the connection-types root and the assets overview do
    /// not.
    /// </summary>
    private bool IsAssetCategoryContext => _currentContext is
        LogicSelectionContext.ImagesRoot or LogicSelectionContext.ColorsRoot
        or LogicSelectionContext.IconsRoot or LogicSelectionContext.SymbolsRoot;

    /// <summary>
    /// Reads the open flag of the editor that belongs to the current category; any other context
    /// yields false.
    /// </summary>
    private bool AssetEditorOpen => _currentContext switch
    {
        LogicSelectionContext.ImagesRoot => ImageEditorOpen,
        LogicSelectionContext.IconsRoot => IconEditorOpen,
        LogicSelectionContext.ColorsRoot => ColorEditorOpen,
        LogicSelectionContext.SymbolsRoot => SymbolEditorOpen,
        _ => false
    };

    /// <summary>
    /// Finds the assets overview among the tree roots, then its child whose name matches exactly.
    /// If either is missing it returns without changing the selection. Otherwise it expands the
    /// overview, selects the child, reruns UpdateSelection and raises the tree reveal signal.
    /// </summary>
    private void SelectAssetCategory(string name)
    {
        var assets = State.TreeRoots.FirstOrDefault(State.IsAssetsOverview);
        var child = assets?.Children
            .FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.Ordinal));
        if (assets == null || child == null) return;

        assets.IsExpanded = true;
        ClearMark();
        _selectedNode = child;
        UpdateSelection();
        _treeReveal.Raise();
    }

    /// <summary>
    /// The comparison is ordinal, so these names must match the child node names exactly, including
    /// case.
    /// </summary>
    private void OpenImages() => SelectAssetCategory("Images");
    private void OpenIcons() => SelectAssetCategory("Icons");
    private void OpenColors() => SelectAssetCategory("Colors");
    private void OpenSymbols() => SelectAssetCategory("Symbols");

    private void OpenConnectionTypes() => SelectAssetCategory("Connection types");

    /// <summary>
    /// Locked whenever configuration is not allowed; the reason text comes from the permission
    /// check.
    /// </summary>
    public bool LogicEditorLocked => !CanConfigureLogic;
    public string? LogicEditorReadOnlyReason => LogicConfigurePermissionReason;

    /// <summary>
    /// Toolbar enabled/disabled. Shown only on action, trigger, or alarm
    /// selection — variables have no enabled state.
    /// </summary>
    public bool ShowEnableToggle => _currentContext is
        LogicSelectionContext.Action or LogicSelectionContext.Trigger
        or LogicSelectionContext.Alarm;

    /// <summary>
    /// False outside the three toggleable contexts, so CanShowEnable and CanShowDisable are then
    /// both false.
    /// </summary>
    public bool SelectedIsEnabled => _currentContext switch
    {
        LogicSelectionContext.Action => ActionEnabled,
        LogicSelectionContext.Trigger => TriggerEnabled,
        LogicSelectionContext.Alarm => AlarmEnabled,
        _ => false
    };

    /// <summary>
    /// When the toggle is shown, exactly one of these two is true.
    /// </summary>
    public bool CanShowEnable => ShowEnableToggle && !SelectedIsEnabled;
    public bool CanShowDisable => ShowEnableToggle && SelectedIsEnabled;

    /// <summary>
    /// Returns early if configuration is refused, then flips the flag for the current context; any
    /// other context changes nothing.
    /// </summary>
    public void ToggleEnabled()
    {
        if (ConfigureRefused()) return;
        switch (_currentContext)
        {
            case LogicSelectionContext.Action:
                ActionEnabled = !ActionEnabled;
                break;
            case LogicSelectionContext.Trigger:
                TriggerEnabled = !TriggerEnabled;
                break;
            case LogicSelectionContext.Alarm:
                AlarmEnabled = !AlarmEnabled;
                break;
        }
    }

    /// <summary>
    /// The menu opens only when the row offers at least one verb.
    /// </summary>
    private void OnTreeContextMenu((LogicNode Node, double X, double Y) e)
    {
        if (!RowMenuOffersAVerb(e.Node)) return;
        _treeMenu.ShowAt(e.X, e.Y, BuildContextMenu(e.Node));
    }

    /// <summary>
    /// Whether a row was given anything to do. New-item/folder entries need configure
    /// permission; ack and run entries need runtime operate permission.
    /// </summary>
    private bool RowMenuOffersAVerb(LogicNode node)
    {
        // A section root is a top-level node with one of the four section names. The three flags
        // are combined with non-short-circuit |, so all of them are always evaluated.
        var isSectionRoot = TreeRoots.Contains(node)
            && node.Name is "Variables" or "Actions" or "Triggers" or "Alarms";
        var isItem = node.Variable != null || node.Action != null || node.Trigger != null || node.Alarm != null;
        var isFolder = State.FolderFor(node) != null;

        // Configure permission alone is enough. Without it, operate permission counts only for an
        // action or alarm row, or while in AlarmAcknowledge context. For example, an operate-only
        // user right-clicking a variable gets false.
        if (isSectionRoot | isItem | isFolder)
            return HasLogicConfigure
                || HasLogicOperate
                && (node.Action != null || node.Alarm != null || CurrentContext == LogicSelectionContext.AlarmAcknowledge);

        // For any other row, a verb exists only in an asset category with no editor open, and the
        // symbols root allows it even without configure permission.
        return IsAssetCategoryContext && !AssetEditorOpen
            && (HasLogicConfigure || CurrentContext == LogicSelectionContext.SymbolsRoot);
    }

    /// <summary>
    /// Returns a fragment, so the properties it reads are evaluated when the menu renders. An asset
    /// category context shows only library verbs, whatever node was clicked.
    /// </summary>
    private RenderFragment BuildContextMenu(LogicNode node) => builder =>
    {
        if (IsAssetCategoryContext)
        {
            AddLibraryVerbs(builder);
            return;
        }

        var folder = State.FolderFor(node);//utility to get folder for node

        // New-item entries need configure permission, a section for the row, and a row that is
        // either a folder or a tree root. For a root, into is null, so the item is created with no
        // folder.
        var nestHere = SectionOfRow(node);
        var situationReason = LogicConfigureSituationReason;
        var situationDisabled = situationReason != null;
        if (HasLogicConfigure && nestHere is { } section)
        {
            if(folder != null || TreeRoots.Contains(node))
            {
                var into = folder?.Id;
                switch (section)
                {
                    case LogicSection.Variables:
                        AddItem(builder, VariableGlyph, L["Menu_NewVariable"], danger: false,
                            disabled: situationDisabled, () => NewVariable(into),
                            tooltip: situationReason);
                        break;
                    case LogicSection.Actions:
                        AddItem(builder, ActionGlyph, L["Menu_NewAction"], danger: false,
                            disabled: situationDisabled, () => NewAction(into), tooltip: situationReason);
                        break;
                    case LogicSection.Triggers:
                        AddItem(builder, TriggerGlyph, L["Menu_NewTrigger"], danger: false,
                            disabled: situationDisabled, () => NewTrigger(into), tooltip: situationReason);
                        break;
                    case LogicSection.Alarms:
                        AddItem(builder, AlarmGlyph, L["Menu_NewAlarm"], danger: false,
                            disabled: situationDisabled, () => NewAlarm(into), tooltip: situationReason);
                        break;
                }

                // The new-folder entry is disabled if State forbids nesting under this folder. The
                // situation reason takes precedence over the nest-block reason in the tooltip.
                var nestableUnderFolder = State.CanNestUnder(folder);
                AddItem(
                    builder,
                    FolderGlyph,
                    L["Menu_NewFolder"],
                    danger: false,
                    disabled: situationDisabled || !nestableUnderFolder,
                    () => NewFolderAsync(section, into),
                    tooltip: situationReason ?? (nestableUnderFolder ? null : FolderNestBlockReason));
            }
        }
        
        // The separator is added only under configure permission, to divide these entries from the
        // configure entries above.
        if (CurrentContext == LogicSelectionContext.AlarmAcknowledge && HasLogicOperate)
        {
            if (HasLogicConfigure)
                AddSeparator(builder);
            AddItem(builder, AckGlyph, L["Toolbar_AckAll"], danger: false,
                disabled: !CanAcknowledgeAll, AcknowledgeAllAsync, tooltip: AcknowledgeAllBlockReason);
        }

        // Run and acknowledge need only operate permission. Their enabled state and tooltips come
        // from the selection-based Can and BlockReason members.
        if (node.Action != null && HasLogicOperate)
            AddItem(builder, RunGlyph, L["Toolbar_Run"], danger: false,
                disabled: !CanRunAction, RunActionAsync, tooltip: RunActionBlockReason);

        if (node.Alarm != null && HasLogicOperate)
            AddItem(builder, AckGlyph, L["Toolbar_Acknowledge"], danger: false,
                disabled: !CanAcknowledgeSelected, AcknowledgeSelectedAsync, tooltip: AcknowledgeSelectedBlockReason);

        // Everything below needs configure permission. The enable and disable entries follow
        // _currentContext rather than the clicked node.
        if (!HasLogicConfigure)
            return;  

        //Enable/Disable and further section actions are configure-only.
        if (CanShowEnable)
            AddItem(builder, EnableGlyph, L["Toolbar_Enable"], danger: false, disabled: situationDisabled,
                () => { ToggleEnabled(); return Task.CompletedTask; }, tooltip: situationReason);
        if (CanShowDisable)
            AddItem(builder, DisableGlyph, L["Toolbar_Disable"], danger: false, disabled: situationDisabled,
                () => { ToggleEnabled(); return Task.CompletedTask; }, tooltip: situationReason);

        // A folder moves among the destinations State offers for it, and its current parent is
        // passed along. The local copy fixes which folder the lambda moves.
        if (folder != null)
        {
            var moved = folder;
            AddMoveItem(builder, moved.Section, moved.ParentId, State.FolderDestinationsFor(moved),
                destination => MoveFolderAsync(moved, destination), situationDisabled, situationReason);
        }
        else if (SectionOfNode(node) is { } itemSection)
        {
            // An item's current folder is the FolderId of whichever definition the node carries,
            // checked in the order variable, alarm, action, trigger.
            var folderId = node.Variable?.FolderId ?? node.Alarm?.FolderId ?? node.Action?.FolderId
                           ?? node.Trigger?.FolderId;
            AddMoveItem(builder, itemSection, folderId, State.FolderDestinations(itemSection),
                destination => MoveItemAsync(itemSection, IdOfNode(node), destination),
                situationDisabled, situationReason);
        }

        // Copy and delete are offered only on item rows. The delete wording comes from
        // DeleteLabel, which follows the current context.
        if (node.Variable != null || node.Action != null || node.Trigger != null || node.Alarm != null)
        {
            AddItem(builder, CopyGlyph, L["Toolbar_Copy"], danger: false, disabled: situationDisabled,
                () => CopyNodeAsync(node), tooltip: situationReason);
            AddItem(builder, DeleteGlyph, DeleteLabel, danger: true,
                disabled: situationDisabled, () => DeleteNodeAsync(node), tooltip: situationReason);
        }

        // SelectFolder runs before RemoveFolderAsync because RemoveFolderAsync is called without a
        // folder argument.
        if (folder is { } own)
        {
            AddSeparator(builder);
            AddItem(builder, RenameGlyph, L["Menu_RenameFolder"], danger: false, disabled: situationDisabled, () => StartFolderRename(node), tooltip: situationReason);
            AddItem(builder, DeleteGlyph, L["Menu_RemoveFolder"], danger: true,
                disabled: situationDisabled,
                () =>
                {
                    SelectFolder(own);
                    return RemoveFolderAsync();
                },
                tooltip: situationReason);
        }
    };
}
