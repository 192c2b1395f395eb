/*
 * Renders the editor for one alias set attached to a process node: a header with a count badge, a
 * card for renaming the set, and a grid of the model's ordered channels with an editable alias
 * cell for each. Edits are written directly into the shared model objects (the set, the node and
 * the alias entries). After each edit the whole model is saved through the workspace state, with
 * the station mutation boundary passed along. The name field shows a local copy that is reloaded
 * from the set whenever parameters arrive, so a rejected rename shows the old name again.
 */
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

public class AliasSetPanel : ComponentBase
{
    // 应用范围行的本地化键。
    internal const string ApplyScopeKey = "Alias_ApplyScopeLine";

    /// <summary>
    /// Workspace saves the model; StationMutations is only passed through to each save call.
    /// </summary>
    [Inject] private ProcessWorkspaceState Workspace { get; set; } = null!;
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = null!;
    [Inject] private IActionFeed Feed { get; set; } = null!;
    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = null!;

    /// <summary>
    /// The node must carry an alias set, because Set dereferences AliasSet with the null-forgiving
    /// operator and fails on first use if it is null.
    /// </summary>
    [Parameter, EditorRequired] public ProcessNode Node { get; set; } = null!;

    private string _name = string.Empty;
    private ProcessModel Model => Node.Model;
    private AliasSet Set => Node.AliasSet!;

    /// <summary>
    /// Runs on every parameter update, so any name typed but not yet committed is replaced by the
    /// stored set name.
    /// </summary>
    protected override void OnParametersSet() => _name = Set.Name;

    // 角标只计通道可设别名的条目，而非原始映射数。
    private int NamedCount => Set.Entries.Count(entry =>
    {
        // Entries whose channel id is missing from the model are skipped as well. For example,
        // three entries with one unknown channel and one fixed channel give a count of 1.
        var channel = Model.FindChannel(entry.ChannelId);
        return channel is not null && channel.AllowUnitAlias;
    });

    /// <summary>
    /// Only a count of exactly one uses the singular key; zero and larger counts use the plural key
    /// with the count as its format argument.
    /// </summary>
    private string NamedMark => NamedCount == 1
        ? L["Alias_NamedOne"]
        : L["Alias_NamedMany", NamedCount];

    // 空白重命名被拒绝、保留旧名。
    private async Task OnNameChanged(string value)
    {
        // The trimmed text is what gets stored, so " Line A " is saved as "Line A".
        var next = value.Trim();
        if (next.Length == 0)
        {
            // Restoring the buffer makes the next render show the previous name instead of the
            // rejected input.
            _name = Set.Name;
            Feed.Report(L["Alias_NameRequired"], true);
            return;
        }
        _name = next;
        Set.Name = next;
        // The node name is kept equal to the set name so the header and other node views show the
        // same title.
        Node.Name = next;
        await Workspace.SaveModelAsync(Model, StationMutations);
    }

    /// <summary>
    /// Returns the first matching entry's alias, or an empty string when the channel has no entry.
    /// </summary>
    private string AliasOf(ProcessChannel channel) =>
        Set.Entries.FirstOrDefault(e => e.ChannelId == channel.Id)?.Alias ?? string.Empty;

    private string AliasTooltip(ProcessChannel channel) =>
        channel.AllowUnitAlias ? L["Alias_TooltipAllowed"] : L["Alias_TooltipFixed"];

    private Task SetAliasAsync(ProcessChannel channel, string value)
    {
        // Fixed channels are neither edited nor saved, even if a value reaches this method.
        if (!channel.AllowUnitAlias) return Task.CompletedTask;

        var entry = Set.Entries.FirstOrDefault(e => e.ChannelId == channel.Id);
        // A blank or whitespace value clears the alias by removing the entry instead of storing an
        // empty alias. A non-blank value is stored untrimmed.
        if (string.IsNullOrWhiteSpace(value))
        {
            if (entry is not null) Set.Entries.Remove(entry);
        }
        else if (entry is null)
        {
            // A new entry is linked to this set by its id as well as by membership in the list.
            Set.Entries.Add(new AliasSetEntry { AliasSetId = Set.Id, ChannelId = channel.Id, Alias = value });
        }
        else
        {
            entry.Alias = value;
        }
        // The save runs on every path that gets past the guard, including a blank value for a
        // channel that had no entry.
        return Workspace.SaveModelAsync(Model, StationMutations);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals for each call site. They must stay unique and stable
        // so the renderer can diff frames.
        builder.OpenComponent<PanelHeader>(0);
        builder.AddComponentParameter(1, "Glyph", Node.Glyph);
        builder.AddComponentParameter(2, "Title", _name);
        builder.AddComponentParameter(3, "Sub", L["Alias_Sub"].Value);
        builder.AddComponentParameter(4, "Pills", (RenderFragment)(pills =>
        {
            pills.OpenElement(5, "span");
            pills.AddAttribute(6, "class", "as-pill");
            pills.AddContent(7, NamedMark);
            pills.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<Card>(9);
        builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenElement(11, "span");
            card.AddAttribute(12, "class", "as-card-title");
            card.AddContent(13, L["Alias_DefinitionTitle"].Value);
            card.CloseElement();

            card.OpenElement(15, "div");
            card.AddAttribute(16, "class", "as-wrap-fields");
            card.OpenComponent<LabelledField>(17);
            card.AddComponentParameter(18, "Label", L["Alias_NameLabel"].Value);
            card.AddComponentParameter(19, "Class", "ui-field-stack");
            card.AddComponentParameter(20, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<TextField>(21);
                field.AddComponentParameter(22, "Value", _name);
                field.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<string>(this, OnNameChanged));
                field.AddComponentParameter(24, "CommitOnBlur", true);
                field.AddComponentParameter(25, "Class", "w-240");
                field.CloseComponent();
            }));
            card.CloseComponent();
            card.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<Card>(27);
        builder.AddComponentParameter(28, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenElement(29, "span");
            card.AddAttribute(30, "class", "as-card-title");
            card.AddContent(31, L["Alias_ChannelNamesTitle"].Value);
            card.CloseElement();

            card.OpenElement(33, "div");
            card.AddAttribute(34, "class", "field-description");
            card.AddContent(35, L["Alias_BlankNote"].Value);
            card.AddContent(36, " ");
            // The description joins the blank-value note and the apply-scope line with a single
            // space.
            card.AddContent(37, L[ApplyScopeKey].Value);
            card.CloseElement();

            card.OpenComponent<DataGrid<ProcessChannel>>(39);
            // Grid rows follow the model's channel order, and every channel is listed, including
            // channels that don't allow aliases.
            card.AddComponentParameter(40, "Items", Model.OrderedChannels);
            card.AddComponentParameter(41, "Virtualized", false);
            card.AddComponentParameter(42, "Compact", true);
            card.AddComponentParameter(43, "EmptyText", L["Alias_GridEmpty"].Value);
            card.AddComponentParameter(44, "Columns", (RenderFragment)(columns =>
            {
                columns.OpenComponent<DataColumn<ProcessChannel>>(45);
                columns.AddComponentParameter(46, "Header", L["Alias_ColumnChannel"].Value);
                columns.AddComponentParameter(47, "Width", "*");
                columns.AddComponentParameter(48, "TextSelector", new Func<ProcessChannel, string>(c => c.DisplayLabel));
                columns.CloseComponent();

                columns.OpenComponent<DataColumn<ProcessChannel>>(50);
                columns.AddComponentParameter(51, "Header", L["Alias_ColumnAlias"].Value);
                columns.AddComponentParameter(52, "Width", "180px");
                columns.AddComponentParameter(53, "CellTemplate", (RenderFragment<ProcessChannel>)(context => cell =>
                {
                    cell.OpenComponent<TextField>(54);
                    cell.AddComponentParameter(55, "Value", AliasOf(context));
                    // When a channel has no alias, the placeholder shows the channel's display
                    // name.
                    cell.AddComponentParameter(56, "Placeholder", context.DisplayName);
                    cell.AddComponentParameter(57, "CommitOnBlur", true);
                    cell.AddComponentParameter(58, "Disabled", !context.AllowUnitAlias);
                    cell.AddComponentParameter(59, "Tooltip", AliasTooltip(context));
                    // The lambda captures this row's channel, so each cell's edit updates its own
                    // channel's entry.
                    cell.AddComponentParameter(60, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, (string v) => SetAliasAsync(context, v)));
                    cell.CloseComponent();
                }));
                columns.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
