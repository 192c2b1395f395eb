/*
 * Renders a list of DiscoveredTagRow values as a compact, non-virtualized DataGrid with four
 * columns: a selection checkbox, an indented label, type and access. Selection is delegated to the
 * rows. A checkbox change calls Tick, which updates the row through Select and then raises
 * OnTicked so the owner can recount. The component keeps no state of its own and reads Rows,
 * Disabled and AddsToExistingDevice afresh on every render.
 */
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Web.Resources;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// One discovered-tag checklist grid: [✔] | tag | type | access. The rows are
/// <see cref="DiscoveredTagRow"/>s (branch/leaf, Depth-indented); a branch shows its label and a summary.
/// Compact, not virtualized, RowKey = the row's own key.
/// </summary>
public class DiscoveredTagTreeGrid : ComponentBase
{
    /// <summary>Locks the checkboxes (e.g. while a driver operation runs).</summary>
    [Parameter] public bool Disabled { get; set; }
    /// <summary>Labels the checkboxes as adding a value to an existing device instead of adding a tag.</summary>
    [Parameter] public bool AddsToExistingDevice { get; set; }
    /// <summary>
    /// Defaults to an empty list, so the grid can render before the owner supplies rows.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<DiscoveredTagRow> Rows { get; set; } = [];
    /// <summary>Text shown when there are no rows.</summary>
    [Parameter] public string? EmptyText { get; set; }
    /// <summary>A row's tick changed the selection — the owner recounts (parent StateHasChanged).</summary>
    [Parameter] public EventCallback OnTicked { get; set; }

    /// <summary>
    /// Select runs before the callback so that the owner's recount sees the new selection;
    /// returning the task lets the checkbox's callback await the owner.
    /// </summary>
    private Task Tick(DiscoveredTagRow row, bool selected)
    {
        row.Select(selected);
        return OnTicked.InvokeAsync();
    }

    [Inject] private IStringLocalizer<ConnectorStrings> L { get; set; } = default!;
    [Inject] private IStringLocalizer<Application.Resources.ConnectorStrings> LayerText { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataGrid<DiscoveredTagRow>>(0);
        builder.AddComponentParameter(1, "Items", Rows);
        builder.AddComponentParameter(2, "Compact", true);
        builder.AddComponentParameter(3, "Virtualized", false);
        // Keying rows by row.Key lets the grid match each row to its previous render, so a
        // checkbox's state stays with the right row when the list changes.
        builder.AddComponentParameter(4, "RowKey", new Func<DiscoveredTagRow, object>(row => row.Key));
        // Passed through as given, including null when the owner sets none.
        builder.AddComponentParameter(5, "EmptyText", EmptyText);
        builder.AddAttribute(6, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<DataColumn<DiscoveredTagRow>>(7);
            columns.AddComponentParameter(8, "Header", L["Scan_ColumnAdd"].Value);
            columns.AddComponentParameter(9, "Width", "50px");
            columns.AddAttribute(10, "CellTemplate", (RenderFragment<DiscoveredTagRow>)(row => cell =>
            {
                cell.OpenComponent<Checkbox>(11);
                cell.AddComponentParameter(12, "Value", row.IsSelected);
                cell.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => Tick(row, v)));
                cell.AddComponentParameter(14, "Disabled", Disabled);
                // The screen-reader wording depends on whether ticking adds a value to an existing
                // device or adds a new tag; both forms include the row's label.
                cell.AddComponentParameter(15, "AriaLabel", AddsToExistingDevice
                    ? L["Scan_AddValueLabel", row.Label].Value
                    : L["Scan_AddTagLabel", row.Label].Value);
                cell.CloseComponent();
            }));
            columns.CloseComponent();
            columns.AddMarkupContent(16, " ");

            columns.OpenComponent<DataColumn<DiscoveredTagRow>>(17);
            columns.AddComponentParameter(18, "Header", L["Scan_ColumnTag"].Value);
            columns.AddComponentParameter(19, "Width", "*");
            columns.AddAttribute(20, "CellTemplate", (RenderFragment<DiscoveredTagRow>)(row => cell =>
            {
                cell.OpenElement(21, "div");
                cell.AddAttribute(22, "class", "cn-discovered-tree-cell");
                // Indentation grows by 18 pixels per level: a row at Depth 2 gets
                // padding-left:36px, and a row at Depth 0 gets 0px.
                cell.AddAttribute(23, "style", "padding-left:" + (row.Depth * 18).ToString() + "px");
                // Branches show their label in branch style followed by the text from
                // BranchSummary; leaves show only their label, styled like a tag name.
                if (row.IsBranch)
                {
                    cell.OpenElement(24, "span");
                    cell.AddAttribute(25, "class", "cn-discovered-tree-branch");
                    cell.AddAttribute(26, "title", row.Label);
                    cell.AddContent(27, row.Label);
                    cell.CloseElement();
                    cell.AddMarkupContent(28, " ");
                    cell.OpenElement(29, "span");
                    cell.AddAttribute(30, "class", "cn-discovered-tree-count");
                    cell.AddContent(31, row.BranchSummary(LayerText));
                    cell.CloseElement();
                }
                else
                {
                    cell.OpenElement(32, "span");
                    cell.AddAttribute(33, "class", "cn-discovered-tag-name");
                    cell.AddAttribute(34, "title", row.Label);
                    cell.AddContent(35, row.Label);
                    cell.CloseElement();
                }
                cell.CloseElement();
            }));
            columns.CloseComponent();
            columns.AddMarkupContent(36, " ");

            columns.OpenComponent<DataColumn<DiscoveredTagRow>>(37);
            columns.AddComponentParameter(38, "Header", L["Scan_ColumnType"].Value);
            columns.AddComponentParameter(39, "Width", "100px");
            columns.AddComponentParameter(40, "TextSelector", new Func<DiscoveredTagRow, string>(row => row.TypeText));
            columns.CloseComponent();
            columns.AddMarkupContent(41, " ");

            columns.OpenComponent<DataColumn<DiscoveredTagRow>>(42);
            columns.AddComponentParameter(43, "Header", L["Scan_ColumnAccess"].Value);
            columns.AddComponentParameter(44, "Width", "110px");
            // Access text goes through LayerText, whereas the type column uses TypeText as it is.
            columns.AddComponentParameter(45, "TextSelector", new Func<DiscoveredTagRow, string>(row => row.AccessText(LayerText)));
            columns.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
