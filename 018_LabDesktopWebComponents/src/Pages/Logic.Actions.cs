#nullable enable annotations
#pragma warning disable MA0048 // the partial behind the markup partial

using System.Globalization;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Pages;

/// <summary>Logic's toolbar verbs — the selection's add / import / move menus, the renames and the edit-follow helpers.</summary>
public partial class Logic
{
    /// <summary>The selection's toolbar verbs (the context's gallery verbs, then the symbol copy verb).</summary>
    /// <remarks>
    /// A verb the writer gate forbids is disabled with its reason — shown, not hidden.
    /// </remarks>
    private void AddLibraryVerbs(RenderTreeBuilder builder)
    {
        string? reason = LogicConfigureSituationReason;
        // A busy asset command disables the verbs even while the gate allows them. The symbol copy
        // verb below is never disabled.
        bool blocked = reason is not null || AssetCommandBusy;
        if (HasLogicConfigure)
        {
            switch (CurrentContext)
            {
                case LogicSelectionContext.Images:
                    AddItem(builder, ImportGlyph, L["Toolbar_ImportImage"], false, blocked,
                        () => JS.InvokeVoidAsync("fentatiaAssets.pickFile", "lg-image-input").AsTask(), reason ?? L["Toolbar_ImportImage"].Value);
                    break;
                case LogicSelectionContext.Icons:
                    AddItem(builder, IconAssetGlyph, L["Toolbar_NewIcon"], false, blocked, () =>
                    {
                        NewIcon();
                        return Task.CompletedTask;
                    }, reason);
                    break;
                case LogicSelectionContext.Colors:
                    AddItem(builder, ColorAssetGlyph, L["Toolbar_NewColor"], false, blocked, () =>
                    {
                        NewColor();
                        return Task.CompletedTask;
                    }, reason);
                    break;
                case LogicSelectionContext.Symbols:
                    AddItem(builder, SymbolAssetGlyph, L["Toolbar_NewSymbol"], false, blocked, () =>
                    {
                        NewSymbol();
                        return Task.CompletedTask;
                    }, reason);
                    AddItem(builder, ImportGlyph, L["Toolbar_ImportSymbol"], false, blocked,
                        () => JS.InvokeVoidAsync("fentatiaAssets.pickFile", "lg-symbol-input").AsTask(), reason ?? L["Toolbar_ImportSymbolTooltip"].Value);
                    break;
            }
        }

        // Shown for symbols whether or not HasLogicConfigure holds, because copying writes
        // nothing.
        if (CurrentContext is LogicSelectionContext.Symbols)
            AddItem(builder, CopyGlyph, L["Toolbar_CopyChatInstruction"], false, false,
                CopySymbolChatInstructionAsync, L["Toolbar_CopyChatInstructionTooltip"]);
    }

    /// <summary>The "move to" submenu — the section root plus every folder other than the current one.</summary>
    /// <param name="builder">The menu's builder.</param>
    /// <param name="section">The section whose root is offered.</param>
    /// <param name="current">The element's current folder, <c>null</c> at the section root.</param>
    /// <param name="choices">The section's folders.</param>
    /// <param name="move">Moves the element into the chosen folder (<c>null</c> — the section root).</param>
    /// <param name="barred">Whether the writer gate forbids the move.</param>
    /// <param name="refusal">The gate's reason, shown as tooltip.</param>
    private void AddMoveItem(RenderTreeBuilder builder, LogicSection section, Guid? current, IReadOnlyList<LogicFolder> choices,
        Func<Guid?, Task> move, bool barred, string? refusal)
    {
        // The element's own folder is left out. At the section root, the root entry below is what
        // stays disabled.
        LogicFolder[] destinations = choices.Where(choice => choice.Id != current).ToArray();
        // The submenu is skipped only when nothing could be chosen: there is no other folder and
        // the element is already at the root.
        if (destinations.Length == 0 && current is null)
            return;

        AddSeparator(builder);
        MenuContent.Submenu(builder, MoveGlyph, L["Menu_MoveTo"], sub =>
        {
            MenuContent.Item(sub, this, FolderGlyph, L["Menu_SectionRoot", SectionName(section)], () => move(null),
                false, barred || current is null, refusal);
            foreach (LogicFolder destination in destinations)
            {
                // Copied into a local so each item's lambda captures its own folder id.
                Guid id = destination.Id;
                MenuContent.Item(sub, this, FolderGlyph, State.FolderPath(destination), () => move(id), false, barred, refusal);
            }
        }, barred, refusal);
    }

    /// <summary>A separator line in the menu.</summary>
    private static void AddSeparator(RenderTreeBuilder builder) => MenuContent.Separator(builder);

    /// <summary>One menu item.</summary>
    private void AddItem(RenderTreeBuilder builder, string glyph, string label, bool danger, bool disabled, Func<Task> onClick, string? tooltip = null) =>
        MenuContent.Item(builder, this, glyph, label, onClick, danger, disabled, tooltip);

    /// <summary>The node template the room hands the sidebar: glyph, name, count, alarm dot.</summary>
    /// <returns>The row markup for one tree node.</returns>
    private RenderFragment<LogicNode> NodeTemplate => node => builder =>
    {
        // The sequence numbers are fixed constants with gaps per optional block, so the renderer's
        // diff lines up whichever branches appear.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-tree-rowline");
        // A null mark leaves the attribute off, so only the three area roots carry a tour anchor.
        builder.AddAttribute(2, "data-tour", TourMarkOf(node));
        if (node.HasGlyph)
        {
            builder.OpenComponent<Icon>(5);
            builder.AddAttribute(6, "Glyph", node.Glyph);
            builder.AddAttribute(7, "Size", 17);
            builder.CloseComponent();
        }
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "ui-tree-label");
        builder.AddAttribute(12, "title", node.Name);
        builder.AddContent(13, node.Name);
        builder.CloseElement();
        // The count span appears only when RowCount yields a value. A count of zero still renders
        // as "0".
        if (RowCount(node) is { } count)
        {
            string text = count.ToString();
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "ui-tree-info");
            builder.AddAttribute(22, "title", text);
            builder.AddContent(23, text);
            builder.CloseElement();
        }

        // The dot appears only for nodes that RowAlarm gives a priority.
        if (RowAlarm(node) is { } priority)
        {
            builder.OpenComponent<StateDot>(30);
            builder.AddAttribute(31, "State", AlarmSeverity.Dot(priority));
            builder.AddAttribute(32, "Size", 8);
            builder.CloseComponent();
        }

        builder.CloseElement();
    };

    /// <summary>
    /// The guided tour's mark for a tree node — the sidebar's <c>data-tour</c> host: the three
    /// area roots, <c>null</c> for every other node.
    /// </summary>
    /// <param name="node">The tree node being rendered.</param>
    /// <returns>The mark's id, or <c>null</c>.</returns>
    private static string? TourMarkOf(LogicNode node) => node.Address switch
    {
        { Root: LogicRoot.Connector, Segments.Count: 0 } => "logic-connector",
        { Root: LogicRoot.Variables, Segments.Count: 0 } => "logic-variables",
        { Root: LogicRoot.Alarms, Segments.Count: 0 } => "logic-alarms",
        _ => null,
    };

    /// <summary>Stop the tick loop and release the asset drafts.</summary>
    public override void Dispose()
    {
        // Cancelled before disposal, so the tick loop sees cancellation and not a disposed token
        // source.
        _tickCts?.Cancel();
        _tickCts?.Dispose();
        DisposeAssetDrafts();
        base.Dispose();
    }

    // ===================================================================
    // Definition renaming — driven by the rename dialogs. Preview asks the server for the count of
    // logic that references the name; commit re-reads the renamed copy afterwards.
    // ===================================================================

    /// <summary>Live count of logic that reads the selected variable by name, for the rename dialog.</summary>
    /// <param name="newName">The name being typed.</param>
    /// <param name="cancellationToken">Cancels with the dialog's next keystroke.</param>
    /// <returns>The server's count.</returns>
    /// <exception cref="InvalidOperationException">The selection vanished between open and preview.</exception>
    public Task<ConfigurationRenamePreview> PreviewVariableRenameAsync(string newName, CancellationToken cancellationToken) =>
        ConfigurationRenames.PreviewAsync(ConfigurationRenameKind.Variable,
            _selectedVariable?.Id ?? throw new InvalidOperationException(L["Rename_NothingSelected"]), newName, cancellationToken);

    /// <summary>Rename the selected variable (the dialog's commit) and re-read it afterwards.</summary>
    /// <param name="newName">The name to commit.</param>
    /// <exception cref="InvalidOperationException">The selection vanished or the gate closed since the dialog opened.</exception>
    public async Task CommitVariableRenameAsync(string newName)
    {
        // The gate is checked before anything is sent. Its reason becomes the exception text the
        // dialog shows.
        if (LogicConfigureBlockReason is { } reason)
            throw new InvalidOperationException(reason);
        VariableDefinition selected = _selectedVariable ?? throw new InvalidOperationException(L["Rename_NothingSelected"]);
        // The commit trims the name. The same trimmed text is sent, applied to State and kept as
        // the form baseline.
        string normalized = newName.Trim();
        int updated = await ConfigurationRenames.RenameAsync(ConfigurationRenameKind.Variable, selected.Id, normalized);
        // Falls back to the pre-rename copy when the registry no longer lists the id, so State
        // always receives a definition.
        var refreshed = ((ILogicVariableRegistry)State.Runtime).Variables.FirstOrDefault(variable => variable.Id == selected.Id) ?? selected;
        State.ApplyRenamedVariable(refreshed);
        // The editor is updated only if this variable is still the one selected once the server
        // call returns.
        if (_selectedVariable?.Id == selected.Id)
        {
            _selectedVariable = refreshed;
            _name = normalized; // the baseline: the form isn't "changed" right after committing
        }

        Report(RenameResult("Variable", updated));
        // Checked again so the usage list reloads only for a variable that is still open.
        if (_selectedVariable?.Id == selected.Id)
            LoadVariableUsedByAsync(selected.Id); // the dependents just changed
    }

    /// <summary>Live count of logic that reads the selected alarm by name, for the rename dialog.</summary>
    /// <param name="newName">The name being typed.</param>
    /// <param name="cancellationToken">Cancels with the dialog's next keystroke.</param>
    /// <returns>The server's count.</returns>
    /// <exception cref="InvalidOperationException">The selection vanished between open and preview.</exception>
    public Task<ConfigurationRenamePreview> PreviewAlarmRenameAsync(string newName, CancellationToken cancellationToken) =>
        ConfigurationRenames.PreviewAsync(ConfigurationRenameKind.Alarm,
            _selectedAlarm?.Id ?? throw new InvalidOperationException(L["Rename_NothingSelected"]), newName, cancellationToken);

    /// <summary>Rename the selected alarm (the dialog's commit) and re-read it afterwards.</summary>
    /// <param name="newName">The name to commit.</param>
    /// <exception cref="InvalidOperationException">The selection vanished or the gate closed since the dialog opened.</exception>
    public async Task CommitAlarmRenameAsync(string newName)
    {
        if (LogicConfigureBlockReason is { } reason)
            throw new InvalidOperationException(reason);
        AlarmDefinition selected = _selectedAlarm ?? throw new InvalidOperationException(L["Rename_NothingSelected"]);
        string normalized = newName.Trim();
        int updated = await ConfigurationRenames.RenameAsync(ConfigurationRenameKind.Alarm, selected.Id, normalized);
        // Falls back to the pre-rename copy when the registry no longer lists the id.
        var refreshed = ((ILogicAlarmRegistry)State.Runtime).Alarms.FirstOrDefault(alarm => alarm.Id == selected.Id) ?? selected;
        State.ApplyRenamedAlarm(refreshed);
        // The editor is updated only if this alarm is still the one selected once the server call
        // returns.
        if (_selectedAlarm?.Id == selected.Id)
        {
            _selectedAlarm = refreshed;
            _alarmName = normalized; // the baseline: the form isn't "changed" right after committing
        }

        Report(RenameResult("Alarm", updated));
        // Checked again so the usage list reloads only for an alarm that is still open.
        if (_selectedAlarm?.Id == selected.Id)
            LoadAlarmUsedByAsync(selected.Id); // the dependents just changed
    }

    /// <summary>Live count of logic that reads the given image by name (the asset gallery's inline rename).</summary>
    /// <param name="asset">The image being renamed.</param>
    /// <param name="newName">The name being typed.</param>
    /// <param name="cancellationToken">Cancels with the next keystroke.</param>
    /// <returns>The server's count.</returns>
    public Task<ConfigurationRenamePreview> PreviewImageRenameAsync(AssetRow asset, string newName, CancellationToken cancellationToken) =>
        ConfigurationRenames.PreviewAsync(ConfigurationRenameKind.Image, asset.Id, newName, cancellationToken);

    /// <summary>Rename the given image (the asset gallery's inline edit field's commit).</summary>
    /// <param name="asset">The image being renamed.</param>
    /// <param name="newName">The name to commit.</param>
    public async Task CommitImageRenameAsync(AssetRow asset, string newName)
    {
        if (LogicConfigureBlockReason is { } reason)
            throw new InvalidOperationException(reason);
        string normalized = newName.Trim();
        int updated = await ConfigurationRenames.RenameAsync(ConfigurationRenameKind.Image, asset.Id, normalized);
        // The image name is applied locally from the committed text rather than read back from a
        // registry.
        State.ApplyRenamedImage(asset.Id, normalized);
        if (_selectedAsset?.Id == asset.Id)
            _selectedAsset = _selectedAsset with { Name = normalized };
        Report(RenameResult("Image", updated));
    }

    /// <summary>Live count of logic that references the edited icon, for the rename dialog.</summary>
    /// <param name="newName">The name being typed.</param>
    /// <param name="cancellationToken">Cancels with the dialog's next keystroke.</param>
    /// <returns>The server's count.</returns>
    public Task<ConfigurationRenamePreview> PreviewIconRenameAsync(string newName, CancellationToken cancellationToken) =>
        ConfigurationRenames.PreviewAsync(ConfigurationRenameKind.Icon, EditedIconId, newName, cancellationToken);

    /// <summary>Rename the edited icon (the dialog's commit) and re-read the gallery.</summary>
    /// <param name="newName">The name to commit.</param>
    public async Task CommitIconRenameAsync(string newName)
    {
        if (LogicConfigureBlockReason is { } reason)
            throw new InvalidOperationException(reason);
        Guid id = EditedIconId;
        string normalized = newName.Trim();
        // Read before CancelIconAutosave, so the reschedule below knows whether a typed save was
        // pending when the rename started.
        bool pendingMarkup = _iconSaveCts is not null; // an in-flight typing autosave is superseded below
        // The pending autosave is stopped before the rename is sent, so the rename and a save of
        // the markup are not in flight together.
        CancelIconAutosave();
        int updated = await ConfigurationRenames.RenameAsync(ConfigurationRenameKind.Icon, id, normalized);
        State.ApplyRenamedIcon(id, normalized);
        _iconDraftName = normalized; // the baseline: the dialog's commit carried the same name
        // Falls back to the current row when no non-system row with this id is found, so the
        // editor keeps a row to show.
        _selectedIcon = State.BuildIconRows(string.Empty).FirstOrDefault(row => !row.IsSystem && row.Id == id) ?? _selectedIcon;
        // The pending edit is rescheduled only when one was cut short; a rename alone starts no
        // autosave.
        if (pendingMarkup)
            ScheduleIconAutosave(); // a pending typed markup still lands, on the renamed row
        Report(RenameResult("Icon", updated));
    }

    /// <summary>Live count of logic that references the edited colour, for the rename dialog.</summary>
    /// <param name="newName">The name being typed.</param>
    /// <param name="cancellationToken">Cancels with the dialog's next keystroke.</param>
    /// <returns>The server's count.</returns>
    public Task<ConfigurationRenamePreview> PreviewColorRenameAsync(string newName, CancellationToken cancellationToken) =>
        ConfigurationRenames.PreviewAsync(ConfigurationRenameKind.Color, EditedColorId, newName, cancellationToken);

    /// <summary>Rename the edited colour (the dialog's commit) and re-read the gallery.</summary>
    /// <param name="newName">The name to commit.</param>
    public async Task CommitColorRenameAsync(string newName)
    {
        if (LogicConfigureBlockReason is { } reason)
            throw new InvalidOperationException(reason);
        Guid id = EditedColorId;
        string normalized = newName.Trim();
        // Read before CancelColorAutosave, so the reschedule below knows whether a typed save was
        // pending when the rename started.
        bool pendingValue = _colorSaveCts is not null; // an in-flight typing autosave is superseded below
        // The pending autosave is stopped before the rename is sent, so the rename and a save of
        // the value are not in flight together.
        CancelColorAutosave();
        int updated = await ConfigurationRenames.RenameAsync(ConfigurationRenameKind.Color, id, normalized);
        State.ApplyRenamedColor(id, normalized);
        _colorDraftName = normalized; // the baseline: the dialog's commit carried the same name
        // Falls back to the current row when no non-system row with this id is listed.
        _selectedColor = State.ColorItems.FirstOrDefault(row => !row.IsSystem && row.Id == id) ?? _selectedColor;
        if (pendingValue)
            ScheduleColorAutosave(); // a pending typed value still lands, on the renamed row
        Report(RenameResult("Color", updated));
    }

    /// <summary>The icon being renamed — the edited icon the rename dialog targets.</summary>
    /// <exception cref="InvalidOperationException">No icon is being edited.</exception>
    private Guid EditedIconId => _editingIconId ?? throw new InvalidOperationException(L["Rename_NothingSelected"]);

    /// <summary>The colour being renamed — the edited colour the rename dialog targets.</summary>
    /// <exception cref="InvalidOperationException">No colour is being edited.</exception>
    private Guid EditedColorId => _editingColorId ?? throw new InvalidOperationException(L["Rename_NothingSelected"]);

    /// <summary>Compose the rename feed line — "Renamed" plus the count of updated logic.</summary>
    /// <param name="subject">The element's kind, for the localized label (<c>Variable</c> / <c>Alarm</c> / <c>Image</c> / <c>Icon</c> / <c>Color</c>).</param>
    /// <param name="updated">How many logic rows the rename rewrote.</param>
    /// <returns>The line's text.</returns>
    private string RenameResult(string subject, int updated) => updated switch
    {
        0 => L["Rename_" + subject + "Done"],
        1 => L["Rename_" + subject + "DoneOne"],
        _ => L["Rename_" + subject + "DoneMany", updated],
    };

    // ===================================================================
    // drafts — keeping an edited element in sight across refreshes
    // ===================================================================

    /// <summary>The currently-selected node's selection key.</summary>
    private string DetailSelectionKey => LogicSelectionKey.Of(_selectedNode);

    /// <summary>A text field's draft value — trimmed, <c>null</c> when blank.</summary>
    private static string? DraftText(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>A flag's draft value.</summary>
    private static string DraftFlag(bool value) => value ? bool.TrueString : bool.FalseString;

    /// <summary>A number's draft value (invariant culture).</summary>
    private static string DraftNumber(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>The variable's draft values, one per draft field.</summary>
    internal static string[] VariableDraftValues(VariableDefinition variable) => DraftValues(VariableDraftFields, variable);

    /// <summary>The action's draft values, one per draft field.</summary>
    internal static string[] ActionDraftValues(ActionDefinition action) => DraftValues(ActionDraftFields, action);

    /// <summary>The trigger's draft values, one per draft field.</summary>
    internal static string[] TriggerDraftValues(TriggerDefinition trigger) => DraftValues(TriggerDraftFields, trigger);

    /// <summary>The alarm's draft values, one per draft field.</summary>
    internal static string[] AlarmDraftValues(AlarmDefinition alarm) => DraftValues(AlarmDraftFields, alarm);

    /// <summary>Read every field of <paramref name="table"/> from <paramref name="definition"/>.</summary>
    private static string[] DraftValues<TDefinition>(DraftField<TDefinition>[] table, TDefinition definition)
    {
        // Values follow the table's order, so index i here is the same field index that Follow
        // returns and FollowDraft passes to table[i].Take.
        string[] values = new string[table.Length];
        for (int index = 0; index < table.Length; index++)
            values[index] = table[index].Read(definition);
        return values;
    }

    /// <summary>Load the baseline from <paramref name="definition"/>, or clear it when there is none.</summary>
    private static void LoadBaseline<TDefinition>(LogicDraftBaseline baseline, DraftField<TDefinition>[] table, TDefinition? definition)
        where TDefinition : class
    {
        // A null definition clears the baseline instead of loading an empty row.
        if (definition is null)
        {
            baseline.Clear();
            return;
        }

        baseline.Load(DraftValues(table, definition));
    }

    /// <summary>Follow the selected element across a refresh.</summary>
    private void FollowStation()
    {
        // Only the first selected element in the order variable, action, trigger, alarm is
        // followed. The bool each Follow returns is not used here.
        if (_selectedVariable is not null)
        {
            FollowVariable();
            return;
        }

        if (_selectedAction is not null)
        {
            FollowAction();
            return;
        }

        if (_selectedTrigger is not null)
        {
            FollowTrigger();
            return;
        }

        if (_selectedAlarm is not null)
            FollowAlarm();
    }

    /// <summary>Follow the selected variable across a refresh — swap to the reloaded copy and follow its draft.</summary>
    /// <returns>Whether the element is still defined.</returns>
    private bool FollowVariable()
    {
        VariableDefinition? live = _selectedVariable is { } selected
            ? ((ILogicVariableRegistry)State.Runtime).Variables.FirstOrDefault(candidate => candidate.Id == selected.Id)
            : null;
        if (live is null)
            return false; // pruned underneath

        _selectedVariable = live;
        FollowDraft(_variableBaseline, VariableDraftFields, live, BuildVariableDraft(live.Id));
        return true;
    }

    /// <summary>Follow the selected action across a refresh — swap to the reloaded copy and follow its draft.</summary>
    /// <returns>Whether the element is still defined.</returns>
    private bool FollowAction()
    {
        ActionDefinition? live = _selectedAction is { } selected
            ? ((ILogicActionRegistry)State.Runtime).ResolveActionById(selected.Id)
            : null;
        if (live is null)
            return false; // pruned underneath

        _selectedAction = live;
        FollowDraft(_actionBaseline, ActionDraftFields, live, BuildActionDraft(live.Id));
        return true;
    }

    /// <summary>Follow the selected trigger across a refresh — swap to the reloaded copy and follow its draft.</summary>
    /// <returns>Whether the element is still defined.</returns>
    private bool FollowTrigger()
    {
        TriggerDefinition? live = _selectedTrigger is { } selected
            ? ((ILogicTriggerRegistry)State.Runtime).ResolveTriggerById(selected.Id)
            : null;
        if (live is null)
            return false; // pruned underneath

        _selectedTrigger = live;
        FollowDraft(_triggerBaseline, TriggerDraftFields, live, BuildTriggerDraft(live));
        return true;
    }

    /// <summary>Follow the selected alarm across a refresh — swap to the reloaded copy and follow its draft.</summary>
    /// <returns>Whether the element is still defined.</returns>
    private bool FollowAlarm()
    {
        AlarmDefinition? live = _selectedAlarm is { } selected
            ? ((ILogicAlarmRegistry)State.Runtime).ResolveAlarmById(selected.Id)
            : null;
        if (live is null)
            return false; // pruned underneath

        _selectedAlarm = live;
        FollowDraft(_alarmBaseline, AlarmDraftFields, live, BuildAlarmDraft(live));
        return true;
    }

    /// <summary>Close the open element's editor after a refresh pruned it and say so in the feed.</summary>
    /// <remarks>
    /// An element deleted by this writer itself stays silent.
    /// </remarks>
    private void CloseEditorDeletedElsewhere()
    {
        // Nothing happens while this writer is deleting its own definition, or while the open
        // element still resolves.
        if (_deletingOwnDefinition || OpenDefinitionDeletedName() is not { } deleted)
            return;

        // The place is read before the editor closes, while the selection still identifies it.
        CloseDefinitionEditor(OpenDefinitionPlace());
        Report(L["Feed_DeletedElsewhere", deleted]);
    }

    /// <summary>The open editor's element name when a refresh pruned it; <c>null</c> while it still resolves (or nothing is open).</summary>
    private string? OpenDefinitionDeletedName()
    {
        // Checked in the same order FollowStation uses, so the element reported is the one being
        // followed.
        if (_selectedVariable is { } variable)
            return ((ILogicVariableRegistry)State.Runtime).Variables.Any(candidate => candidate.Id == variable.Id) ? null : variable.Name;

        if (_selectedAction is { } action)
            return ((ILogicActionRegistry)State.Runtime).ResolveActionById(action.Id) is not null ? null : action.Name;

        if (_selectedTrigger is { } trigger)
            return ((ILogicTriggerRegistry)State.Runtime).ResolveTriggerById(trigger.Id) is not null ? null : trigger.Name;

        // An alarm is checked last. With nothing selected the result is null and no editor closes.
        return _selectedAlarm is { } alarm
            ? ((ILogicAlarmRegistry)State.Runtime).ResolveAlarmById(alarm.Id) is not null ? null : alarm.Name
            : null;
    }

    /// <summary>Follow a refresh with <paramref name="draft"/> — each field the baseline names takes the arriving value.</summary>
    private void FollowDraft<TDefinition>(LogicDraftBaseline baseline, DraftField<TDefinition>[] table, TDefinition live, TDefinition draft)
    {
        // Follow compares the reloaded values with the draft's and returns the indices to adopt.
        // Only those fields take the live value, and the user's other edits stay.
        foreach (int index in baseline.Follow(DraftValues(table, live), DraftValues(table, draft), DateTimeOffset.UtcNow))
            table[index].Take(this, live);
    }

    /// <summary>Auto-save the edited element's draft and record the send on the baseline.</summary>
    private void SaveFollowing<TDefinition>(LogicDraftBaseline baseline, DraftField<TDefinition>[] table, TDefinition draft, Func<TDefinition, Task> persist)
    {
        // The send's token ties the later Landed or Refused call to this exact save, even when
        // newer sends happen meanwhile.
        long send = baseline.Send(DraftValues(table, draft), DateTimeOffset.UtcNow);
        AutoSaveAsync(() => persist(draft), landed =>
        {
            if (landed)
                baseline.Landed(send);
            else
                baseline.Refused(send);
        });
    }

    /// <summary>Logic's usage lists behind the selected element's footnote.</summary>
    public IReadOnlyList<LogicUsage> UsedBy => _usedBy;
}
