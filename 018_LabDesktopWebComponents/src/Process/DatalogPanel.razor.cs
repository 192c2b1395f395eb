/*
 * Edits the recording settings of a process node's datalog: its name, its sampling interval, and
 * an ordered list of recorded channels. The UI is built in code with RenderTreeBuilder.
 * OnParametersSet copies the entity's name, interval and ordered channels into local fields, and
 * the render methods read only those fields. Each edit changes both the local state and the
 * Datalog entity, then SaveAsync renumbers every Order from grid position and saves the node's
 * whole model through the workspace. Only a move puts its previous state back when the save
 * reports false, and removal first awaits the confirm dialog captured during rendering.
 */
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// Configuration surface for a <see cref="Datalog"/> layer node: which channels are recorded and at what interval.
/// </summary>
public class DatalogPanel : ComponentBase
{
    /// <summary>
    /// Smallest recording interval the panel accepts; the interval field's minimum and the hint both use it.
    /// </summary>
    private const int MinimumIntervalMs = 50;

    /// <summary>
    /// Both are used only in SaveAsync, which hands the node's model and this mutation boundary to
    /// TrySaveModelAsync.
    /// </summary>
    [Inject] private ProcessWorkspaceState Workspace { get; set; } = null!;
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = null!;

    /// <summary>
    /// Receives user-facing messages for a rejected empty name and a blocked add; every call here
    /// passes true as the second argument.
    /// </summary>
    [Inject] private IActionFeed Feed { get; set; } = null!;

    /// <summary>
    /// LayerText is handed to ChannelChoices.Offer to build option text, SharedText to the delete
    /// confirmation message, and L supplies this panel's own labels and messages.
    /// </summary>
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.ProcessStrings> LayerText { get; set; } = null!;
    [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.SharedStrings> SharedText { get; set; } = null!;

    [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.ProcessStrings> L { get; set; } = null!;

    /// <summary>
    /// Everything shown comes from this node: its Datalog, its Model's channels and its Glyph.
    /// </summary>
    [Parameter, EditorRequired] public ProcessNode Node { get; set; } = null!;

    private Datalog Datalog => Node.Datalog;

    /// <summary>
    /// Formats the minimum into the localized text, so the hint shows 50 as long as the constant is
    /// 50.
    /// </summary>
    private string IntervalHint => L["Datalog_IntervalHint", MinimumIntervalMs];

    /// <summary>
    /// Edit buffers for the two recording fields; the first OnParametersSet replaces these starting
    /// values with the entity's.
    /// </summary>
    private string _name = string.Empty;
    private int _intervalMs = 1000;

    /// <summary>
    /// _channelOptions covers the model's readable channels, while _channels wraps each
    /// DatalogChannel in grid order, and a row's index there becomes its Order on save.
    /// </summary>
    private List<IdOption> _channelOptions = [];
    private List<DatalogChannelRow> _channels = [];

    /// <summary>
    /// Built once from fixed code points and shared by every instance of the panel.
    /// </summary>
    private static readonly string AddGlyph = char.ConvertFromUtf32(0xE00D);
    private static readonly string RemoveGlyph = char.ConvertFromUtf32(0xE667);
    private static readonly string MoveUpGlyph = char.ConvertFromUtf32(0xE1A5);
    private static readonly string MoveDownGlyph = char.ConvertFromUtf32(0xE0D3);

    /// <summary>
    /// Assigned by the reference capture during rendering, so it is null until the first render;
    /// RemoveChannelAsync dereferences it.
    /// </summary>
    private ConfirmDialog? _confirm;

    /// <summary>
    /// Renders a header, the recording card, the channels card and a confirm dialog; each sequence
    /// number is a fixed literal so Blazor's diff can match frames across renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PanelHeader>(0);
        builder.AddComponentParameter(1, "Glyph", Node.Glyph);
        // Shows the _name buffer, so a rejected empty name brings back the stored name here too.
        builder.AddComponentParameter(2, "Title", _name);
        builder.AddComponentParameter(3, "Sub", L["Datalog_Sub"].Value);
        builder.CloseComponent();

        builder.OpenComponent<Card>(4);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)BuildRecordingCard);
        builder.CloseComponent();

        builder.OpenComponent<Card>(6);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)BuildChannelsCard);
        builder.CloseComponent();

        builder.OpenComponent<ConfirmDialog>(8);
        builder.AddComponentReferenceCapture(9, value => _confirm = (ConfirmDialog)value);
        builder.CloseComponent();
    }

    private void BuildRecordingCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "as-card-title");
        builder.AddContent(12, L["Datalog_RecordingTitle"].Value);
        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "as-wrap-fields");

        builder.OpenComponent<LabelledField>(15);
        builder.AddComponentParameter(16, "Label", L["Datalog_NameLabel"].Value);
        builder.AddComponentParameter(17, "Class", "ui-field-stack");
        builder.AddAttribute(18, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<TextField>(19);
            field.AddComponentParameter(20, "Value", _name);
            field.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<string>(this, OnNameChanged));
            field.AddComponentParameter(22, "CommitOnBlur", true);
            field.AddComponentParameter(23, "Class", "w-200");
            field.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<LabelledField>(24);
        builder.AddComponentParameter(25, "Label", L["Datalog_IntervalLabel"].Value);
        builder.AddComponentParameter(26, "Class", "ui-field-stack");
        builder.AddAttribute(27, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<NumberField<int>>(28);
            field.AddComponentParameter(29, "Value", _intervalMs);
            field.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<int>(this, OnIntervalChanged));
            field.AddComponentParameter(31, "Class", "w-90");
            // Cast to double? to match the type of the field's Min parameter; this is where the
            // minimum reaches the input, since OnIntervalChanged stores whatever value it
            // receives.
            field.AddComponentParameter(32, "Min", (double?)MinimumIntervalMs);
            field.CloseComponent();

            field.OpenElement(33, "div");
            field.AddAttribute(34, "class", "field-description");
            field.AddContent(35, IntervalHint);
            field.CloseElement();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void BuildChannelsCard(RenderTreeBuilder builder)
    {
        // Read once per render so the Disabled flag and the tooltip always agree; null means
        // adding is allowed.
        string? blockReason = AddChannelBlockReason;

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "as-card-head-row");
        builder.OpenElement(42, "span");
        builder.AddAttribute(43, "class", "as-card-title");
        builder.AddContent(44, L["Datalog_ChannelsTitle"].Value);
        builder.CloseElement();
        builder.OpenComponent<ToolbarButton>(45);
        builder.AddComponentParameter(46, "Glyph", AddGlyph);
        builder.AddComponentParameter(47, "Label", L["Datalog_AddChannel"].Value);
        builder.AddComponentParameter(48, "Disabled", blockReason != null);
        builder.AddComponentParameter(49, "Tooltip", blockReason);
        builder.AddComponentParameter(50, "OnClick", EventCallback.Factory.Create(this, AddChannelAsync));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "field-description");
        builder.AddContent(53, L["Datalog_ChannelsNote"].Value);
        builder.CloseElement();

        builder.OpenComponent<DataGrid<DatalogChannelRow>>(54);
        builder.AddComponentParameter(55, "Items", (IReadOnlyList<DatalogChannelRow>)_channels);
        // Keyed by the entry's own Id rather than ChannelId, so changing a row's channel or moving
        // it keeps the same grid row identity.
        builder.AddComponentParameter(56, "RowKey", (Func<DatalogChannelRow, object>)(row => row.Entity.Id));
        builder.AddComponentParameter(57, "Virtualized", false);
        builder.AddComponentParameter(58, "Compact", true);
        builder.AddComponentParameter(59, "EmptyText", L["Datalog_GridEmpty"].Value);
        builder.AddAttribute(60, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<DataColumn<DatalogChannelRow>>(61);
            columns.AddComponentParameter(62, "Header", L["Datalog_ColumnChannel"].Value);
            columns.AddComponentParameter(63, "Width", "*");
            // A RenderFragment<T> takes the row and returns the fragment that renders that row's
            // cell.
            columns.AddAttribute(64, "CellTemplate", (RenderFragment<DatalogChannelRow>)(row => cell => BuildChannelCell(cell, row)));
            columns.CloseComponent();

            columns.OpenComponent<DataColumn<DatalogChannelRow>>(65);
            columns.AddComponentParameter(66, "Header", "");
            columns.AddComponentParameter(67, "Width", "112px");
            columns.AddAttribute(68, "CellTemplate", (RenderFragment<DatalogChannelRow>)(row => cell => BuildActionsCell(cell, row)));
            columns.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildChannelCell(RenderTreeBuilder builder, DatalogChannelRow row)
    {
        builder.OpenComponent<ComboBox<IdOption, Guid?>>(70);
        // Recomputed on every render, so each combo reflects the channels the other rows currently
        // hold.
        builder.AddComponentParameter(71, "Items", OptionsFor(row));
        builder.AddComponentParameter(72, "DisplaySelector", (Func<IdOption, string>)(o => o.Name));
        builder.AddComponentParameter(73, "ValueSelector", (Func<IdOption, Guid?>)(o => o.Id));
        builder.AddComponentParameter(74, "OptionDisabled", (Func<IdOption, bool>)(o => !o.IsSelectable));
        builder.AddComponentParameter(75, "OptionTooltip", (Func<IdOption, string>)(o => o.UnavailableReason));
        builder.AddComponentParameter(76, "Value", (Guid?)row.ChannelId);
        builder.AddComponentParameter(77, "ValueChanged", EventCallback.Factory.Create<Guid?>(this,
            value => CommitAsync(() => row.ChannelId = value ?? Guid.Empty)));
        builder.CloseComponent();
    }

    private void BuildActionsCell(RenderTreeBuilder builder, DatalogChannelRow row)
    {
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "ui-grid-actions");

        builder.OpenComponent<IconButton>(82);
        builder.AddComponentParameter(83, "Glyph", MoveUpGlyph);
        builder.AddComponentParameter(84, "Tooltip", L["Datalog_MoveUp"].Value);
        // The first row cannot move up and the last cannot move down; a single row has both
        // buttons disabled.
        builder.AddComponentParameter(85, "Disabled", !CanMoveUp(row));
        builder.AddComponentParameter(86, "OnClick", EventCallback.Factory.Create(this, () => MoveChannelAsync(row, -1)));
        builder.CloseComponent();

        builder.OpenComponent<IconButton>(87);
        builder.AddComponentParameter(88, "Glyph", MoveDownGlyph);
        builder.AddComponentParameter(89, "Tooltip", L["Datalog_MoveDown"].Value);
        builder.AddComponentParameter(90, "Disabled", !CanMoveDown(row));
        builder.AddComponentParameter(91, "OnClick", EventCallback.Factory.Create(this, () => MoveChannelAsync(row, 1)));
        builder.CloseComponent();

        builder.OpenComponent<IconButton>(92);
        builder.AddComponentParameter(93, "Glyph", RemoveGlyph);
        builder.AddComponentParameter(94, "Tooltip", L["Datalog_Remove"].Value);
        builder.AddComponentParameter(95, "Danger", true);
        builder.AddComponentParameter(96, "OnClick", EventCallback.Factory.Create(this, () => RemoveChannelAsync(row)));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs whenever parameters are set and rebuilds every buffer from the entity, replacing any
    /// local value not yet written back.
    /// </summary>
    protected override void OnParametersSet()
    {
        Datalog datalog = Datalog;
        _name = datalog.Name;
        _intervalMs = datalog.IntervalMs;

        // Grid order starts from OrderedChannels; SaveAsync later rewrites Order as 0..n-1 from
        // this list.
        _channels = datalog.OrderedChannels.Select(c => new DatalogChannelRow(c)).ToList();

        // Only readable channels are recordable.
        _channelOptions = ChannelChoices.Offer(Node.Model, c => c.Role.IsReadable(), _channels.Select(row => row.ChannelId), LayerText);
    }

    /// <summary>
    /// Mutate then persist - any channel change from the grid goes through here.
    /// </summary>
    private Task CommitAsync(Action mutate)
    {
        // The mutation runs before the save so SaveAsync's renumbering and persistence see it.
        mutate();
        return SaveAsync();
    }

    private async Task OnNameChanged(string? value)
    {
        // For example, "  Log A " becomes "Log A", while a value of only spaces or null becomes
        // empty and is rejected.
        string trimmed = (value ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            // Resets the buffer to the stored name so the field shows it again; nothing is saved.
            _name = Datalog.Name;
            Feed.Report(L["Datalog_NameRequired"], true);
            return;
        }

        _name = trimmed;
        // Written to both the datalog and the node so the two names stay equal.
        Datalog.Name = trimmed;
        Node.Name = trimmed;
        await SaveAsync();
    }

    private async Task OnIntervalChanged(int value)
    {
        _intervalMs = value;
        Datalog.IntervalMs = value;
        await SaveAsync();
    }

    /// <summary>
    /// Options for one row's channel combo: every offered channel not recorded by another row in this log,
    /// plus the row's own current channel.
    /// </summary>
    private IReadOnlyList<IdOption> OptionsFor(DatalogChannelRow row)
    {
        // Other rows are excluded by reference. With row A on ch1 and row B on ch2, A's set is
        // {ch2}, so A is offered ch1 and every unrecorded channel but not ch2.
        HashSet<Guid> otherRows = _channels.Where(other => other != row).Select(other => other.ChannelId).ToHashSet();

        List<IdOption> list = [];
        // An option with a null Id is looked up as Guid.Empty.
        list.AddRange(_channelOptions.Where(option => option.Id == row.ChannelId
            || !otherRows.Contains(option.Id ?? Guid.Empty)));
        return list;
    }

    // Add is disabled, with the reason as its tooltip, when there is no readable channel or the log already
    // records every readable channel; AddChannelAsync reports the same reason through the feed.
    private string? AddChannelBlockReason
    {
        get
        {
            // With no readable channel in the model the first reason applies; with three readable
            // channels all held by rows, the second applies.
            List<ProcessChannel> readable = Node.Model.OrderedChannels.Where(c => c.Role.IsReadable()).ToList();
            if (readable.Count == 0) return L["Datalog_NoReadableChannel"];
            if (readable.All(channel => _channels.Any(row => row.ChannelId == channel.Id))) return L["Datalog_EveryChannelRecorded"];
            return null;
        }
    }

    private Task AddChannelAsync()
    {
        // Picks the first readable, unrecorded channel in the model's channel order.
        HashSet<Guid> recorded = _channels.Select(row => row.ChannelId).ToHashSet();
        ProcessChannel? channel = Node.Model.OrderedChannels
            .FirstOrDefault(c => c.Role.IsReadable() && !recorded.Contains(c.Id));
        if (channel == null) // button is "Disabled" in the toolbar but keep the guard in case of a bypassed click
        {
            Feed.Report(AddChannelBlockReason ?? L["Datalog_NothingLeft"].Value, true);
            return Task.CompletedTask;
        }

        // Order starts as the current count, and SaveAsync's renumbering then sets the final
        // value; the entry goes into both the entity collection and the grid rows.
        DatalogChannel entry = new() { DatalogId = Datalog.Id, ChannelId = channel.Id, Order = Datalog.Channels.Count };
        Datalog.Channels.Add(entry);
        _channels.Add(new DatalogChannelRow(entry));
        return SaveAsync();
    }

    private async Task RemoveChannelAsync(DatalogChannelRow row)
    {
        // Falls back to a generic name when the row's channel is not found in the model, for
        // example a row holding Guid.Empty.
        string channelName = Node.Model.FindChannel(row.ChannelId)?.DisplayName ?? L["Datalog_ColumnFallbackName"].Value;
        // Declining the dialog returns with nothing changed.
        if (!await _confirm!.ConfirmAsync(L["Datalog_ConfirmDeleteTitle"],
            ConfirmDialog.DeleteMessage(channelName, L["Datalog_ConfirmDeleteBody"], SharedText))) return;

        // Removes the row and its entity together; the save then closes the gap in Order.
        _channels.Remove(row);
        Datalog.Channels.Remove(row.Entity);
        await SaveAsync();
    }

    // Reorder up/down within the recorded set.
    private bool CanMoveUp(DatalogChannelRow row) => _channels.IndexOf(row) > 0;
    private bool CanMoveDown(DatalogChannelRow row)
    {
        int i = _channels.IndexOf(row);
        return i >= 0 && i < _channels.Count - 1;
    }

    private async Task MoveChannelAsync(DatalogChannelRow row, int offset)
    {
        // Snapshots the row list and each entry's Order, keyed by entry Id, before TryMoveRow
        // changes them in place.
        List<DatalogChannelRow> restore = _channels.ToList();
        Dictionary<Guid, int> orders = restore.ToDictionary(candidate => candidate.Entity.Id, candidate => candidate.Entity.Order);
        if (!TryMoveRow(_channels, row, offset)) return;
        // Roll the order back if the save doesn't take.
        if (await SaveAsync()) return;

        // The save returned false: the previous row list and every previous Order value are
        // restored.
        _channels = restore;
        foreach (DatalogChannelRow candidate in _channels) candidate.Entity.Order = orders[candidate.Entity.Id];
    }

    /// <summary>
    /// Swaps <paramref name="row"/> with its neighbour in <paramref name="offset"/> (-1 up, +1 down) and renumbers
    /// the whole list, so no gap or duplicate <c>Order</c> is left behind.
    /// False when there is no neighbour that way.
    /// </summary>
    internal static bool TryMoveRow(IList<DatalogChannelRow> rows, DatalogChannelRow row, int offset)
    {
        // With rows [a, b, c], moving b by -1 gives from 1 and to 0, resulting in [b, a, c] with
        // Orders 0, 1, 2. Moving c by +1 gives to 3, which equals the count, so it returns false
        // and nothing changes.
        int from = rows.IndexOf(row);
        int to = from + offset;
        if (from < 0 || to < 0 || to >= rows.Count)
        {
            return false;
        }

        rows.RemoveAt(from);
        rows.Insert(to, row);
        ApplyRowOrder(rows);
        return true;
    }

    /// <summary>
    /// Sets each row's <c>Order</c> to its position in the list.
    /// </summary>
    internal static void ApplyRowOrder(IEnumerable<DatalogChannelRow> rows)
    {
        // Numbering follows enumeration order, so the rows must already be in display order.
        int order = 0;
        foreach (DatalogChannelRow candidate in rows) candidate.Entity.Order = order++;
    }

    // Persist through Workspace.TrySaveModelAsync after renumbering the rows.
    private Task<bool> SaveAsync()
    {
        // Renumbering here means any add, remove or move is saved with contiguous Order values.
        ApplyRowOrder(_channels);

        // The returned flag is checked only by MoveChannelAsync; the other callers ignore it.
        return Workspace.TrySaveModelAsync(Node.Model, StationMutations);
    }
}
