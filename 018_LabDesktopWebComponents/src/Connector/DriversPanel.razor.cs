/*
 * Builds the drivers panel's render tree by hand: a header whose pill shows the folder summary,
 * then a grid over the folder's driver catalog, grouped and ordered through DriverCatalogGroups.
 * The component keeps no state of its own. Row marking, revealing and every row command go to the
 * Page parameter, so the page decides which row is marked and what Open, Add and Remove do.
 * RenderColumns defines the grid's five columns. The last column's cells come from ActionsCell,
 * which picks buttons from driver.IsAdded and Page.CanConfigureConnector.
 */
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// The Drivers folder panel: every driver of the catalog in named groups, with a description,
/// a device-count column, the communication-health dot, and the row actions - Open and Remove
/// for an added driver, Add for one that is not added yet.
/// </summary>
public class DriversPanel : ComponentBase
{
    /// <summary>The connector page carrying the row marking and the driver commands.</summary>
    [Parameter, EditorRequired] public Pages.Connector Page { get; set; } = default!;

    /// <summary>The drivers folder node carrying the glyph, the summary, and the driver catalog.</summary>
    [Parameter, EditorRequired] public DriversFolderNode Folder { get; set; } = default!;

    /// <summary>
    /// Passed into application-layer helpers (Summary, DriverCatalogGroups.Name, CatalogText,
    /// ConnectionHealthNames.For) so that the texts they produce come from the application's
    /// resources.
    /// </summary>
    [Inject] private IStringLocalizer<Application.Resources.ConnectorStrings> LayerText { get; set; } = default!;
    /// <summary>
    /// Supplies this panel's own title, column headers, empty text and button tooltips.
    /// </summary>
    [Inject] private IStringLocalizer<Web.Resources.ConnectorStrings> L { get; set; } = default!;

    /// <summary>
    /// Icon-font glyphs are built once as strings from their code points and shared by every row's
    /// buttons.
    /// </summary>
    private static readonly string OpenGlyph = char.ConvertFromUtf32(0xE48A);
    private static readonly string AddGlyph = char.ConvertFromUtf32(0xE00D);
    private static readonly string RemoveGlyph = char.ConvertFromUtf32(0xE667);

    /// <summary>
    /// Sequence numbers are fixed literals that are unique within each builder, and Blazor's
    /// diffing relies on them staying stable per source position; new elements need new, unused
    /// numbers rather than computed or reordered ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cn-panel");

        builder.OpenComponent<PanelHeader>(2);
        builder.AddComponentParameter(3, "Glyph", Folder.Glyph);
        builder.AddComponentParameter(4, "Title", L["Drivers_Title"].Value);
        builder.AddComponentParameter(5, "Sub", L["Drivers_Sub"].Value);
        // Pills is passed as a RenderFragment; it reads Folder.Summary when the header renders it,
        // not at this point.
        builder.AddAttribute(6, "Pills", (RenderFragment)(pills =>
        {
            pills.OpenElement(7, "span");
            pills.AddAttribute(8, "class", "field-description");
            pills.AddContent(9, Folder.Summary(LayerText));
            pills.CloseElement();
        }));
        builder.CloseComponent();
        // Literal whitespace between the header and the grid.
        builder.AddMarkupContent(10, "\r\n\r\n    ");

        builder.OpenComponent<DataGrid<DriverGroupNode>>(11);
        builder.AddComponentParameter(12, "Items", Folder.Catalog);
        builder.AddComponentParameter(13, "Virtualized", false);
        builder.AddComponentParameter(14, "EmptyText", L["Drivers_Empty"].Value);
        // Groups are labelled by localized name but ordered by the key from Order, which takes no
        // localizer, so group order does not depend on the display language.
        builder.AddComponentParameter(15, "GroupBy", new Func<DriverGroupNode, string>(d => DriverCatalogGroups.Name(d, LayerText)));
        builder.AddComponentParameter(16, "GroupOrder", new Func<DriverGroupNode, IComparable>(d => DriverCatalogGroups.Order(d)));
        // Selection is read from and written to the page's row marking, so a row marked elsewhere
        // on the page shows as selected here too.
        builder.AddComponentParameter(17, "IsRowSelected", new Func<DriverGroupNode, bool>(row => Page.IsMarkedRow(row)));
        builder.AddComponentParameter(18, "OnRowSelected", EventCallback.Factory.Create<DriverGroupNode>(this, row => Page.MarkRow(row)));
        // The as-cast gives null when the page's reveal target is null or is not a driver row, so
        // the grid is then asked to reveal nothing.
        builder.AddComponentParameter(19, "RevealRow", Page.RevealRow as DriverGroupNode);
        builder.AddAttribute(20, "Columns", (RenderFragment)RenderColumns);
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Adds the driver name, description, device count, health and actions columns, in that order.
    /// </summary>
    private void RenderColumns(RenderTreeBuilder columns)
    {
        columns.OpenComponent<DataColumn<DriverGroupNode>>(21);
        columns.AddComponentParameter(22, "Header", L["Drivers_ColumnDriver"].Value);
        columns.AddComponentParameter(23, "Width", "160px");
        columns.AddAttribute(24, "CellTemplate", (RenderFragment<DriverGroupNode>)(driver => cell =>
        {
            cell.OpenElement(25, "span");
            cell.AddAttribute(26, "style", "font-weight:var(--font-weight-semibold)");
            cell.AddContent(27, driver.Name);
            cell.CloseElement();
        }));
        columns.CloseComponent();
        columns.AddMarkupContent(28, "\r\n            ");

        columns.OpenComponent<DataColumn<DriverGroupNode>>(29);
        columns.AddComponentParameter(30, "Header", L["Drivers_ColumnDescription"].Value);
        columns.AddComponentParameter(31, "Width", "*");
        columns.AddComponentParameter(32, "CellClass", "cn-grid-secondary");
        columns.AddComponentParameter(33, "TextSelector", new Func<DriverGroupNode, string>(d => d.CatalogText(LayerText)));
        columns.CloseComponent();
        columns.AddMarkupContent(34, "\r\n            ");

        columns.OpenComponent<DataColumn<DriverGroupNode>>(35);
        columns.AddComponentParameter(36, "Header", L["Drivers_ColumnDevices"].Value);
        columns.AddComponentParameter(37, "Width", "80px");
        columns.AddComponentParameter(38, "AlignEnd", true);
        // Shows the number of devices under the driver; a driver with three devices shows "3", and
        // one with none shows "0".
        columns.AddComponentParameter(39, "TextSelector", new Func<DriverGroupNode, string>(d => d.Devices.Count.ToString()));
        columns.CloseComponent();
        columns.AddMarkupContent(40, "\r\n            ");

        columns.OpenComponent<DataColumn<DriverGroupNode>>(41);
        columns.AddComponentParameter(42, "Header", L["Drivers_ColumnHealth"].Value);
        columns.AddComponentParameter(43, "Width", "140px");
        columns.AddAttribute(44, "CellTemplate", (RenderFragment<DriverGroupNode>)(driver => cell =>
        {
            // A driver without configured children gets an empty health cell, with no dot and no
            // text.
            if (!driver.HasConfiguredChildren)
            {
                return;
            }
            cell.OpenElement(45, "span");
            cell.AddAttribute(46, "style", "display:inline-flex;align-items:center;gap:var(--space-2)");
            cell.OpenComponent<StateDot>(47);
            cell.AddComponentParameter(48, "State", HealthDot(driver.Health));
            cell.AddComponentParameter(49, "Size", 8);
            cell.CloseComponent();
            cell.AddMarkupContent(50, "\r\n                            ");
            cell.OpenElement(51, "span");
            cell.AddContent(52, ConnectionHealthNames.For(driver.Health, LayerText));
            cell.CloseElement();
            cell.CloseElement();
        }));
        columns.CloseComponent();
        columns.AddMarkupContent(53, "\r\n            ");

        columns.OpenComponent<DataColumn<DriverGroupNode>>(54);
        columns.AddComponentParameter(55, "Header", "");
        // The wider column leaves room for two buttons (Open plus Remove on an added driver);
        // without configure rights a row shows Open at most, so the column is narrower.
        columns.AddComponentParameter(56, "Width", Page.CanConfigureConnector ? "88px" : "52px");
        columns.AddAttribute(57, "CellTemplate", (RenderFragment<DriverGroupNode>)ActionsCell);
        columns.CloseComponent();
    }

    /// <summary>
    /// Always emits the actions div. An added driver gets Open, plus Remove when the connector can
    /// be configured. A driver not yet added gets Add only when the connector can be configured.
    /// Otherwise the div stays empty.
    /// </summary>
    private RenderFragment ActionsCell(DriverGroupNode driver) => cell =>
    {
        cell.OpenElement(58, "div");
        cell.AddAttribute(59, "class", "ui-grid-actions");
        if (driver.IsAdded)
        {
            cell.OpenComponent<IconButton>(60);
            cell.AddComponentParameter(61, "Glyph", OpenGlyph);
            cell.AddComponentParameter(62, "Tooltip", L["Grid_Open"].Value);
            cell.AddComponentParameter(63, "OnClick", EventCallback.Factory.Create(this, () => Page.OpenDriverRow(driver)));
            cell.CloseComponent();
            if (Page.CanConfigureConnector)
            {
                // A non-null reason explains why removal is blocked: it replaces the tooltip and
                // disables the button. A null reason means the normal label and an enabled button.
                var removeReason = Page.RemoveDriverReason(driver);
                cell.OpenComponent<IconButton>(64);
                cell.AddComponentParameter(65, "Glyph", RemoveGlyph);
                cell.AddComponentParameter(66, "Danger", true);
                cell.AddComponentParameter(67, "Tooltip", removeReason ?? L["Menu_RemoveDriver"].Value);
                cell.AddComponentParameter(68, "Disabled", removeReason != null);
                cell.AddComponentParameter(69, "OnClick", EventCallback.Factory.Create(this, () => Page.RemoveDriverRowCommand(driver)));
                cell.CloseComponent();
            }
        }
        else if (Page.CanConfigureConnector)
        {
            // The add reason is a page-wide property, not per driver, so every row that is not
            // added shows the same reason and the same disabled state.
            var addReason = Page.AddDriverReason;
            cell.OpenComponent<IconButton>(70);
            cell.AddComponentParameter(71, "Glyph", AddGlyph);
            cell.AddComponentParameter(72, "Tooltip", addReason ?? L["Menu_AddDriver"].Value);
            cell.AddComponentParameter(73, "Disabled", addReason != null);
            cell.AddComponentParameter(74, "OnClick", EventCallback.Factory.Create(this, () => Page.AddDriverRowCommand(driver)));
            cell.CloseComponent();
        }
        cell.CloseElement();
    };

    /// <summary>
    /// Maps the communication health to the dot colour; any value other than Online, Partial or
    /// Offline gets the neutral dot.
    /// </summary>
    private static StateDot.DotState HealthDot(ConnectionHealth health) => health switch
    {
        ConnectionHealth.Online => StateDot.DotState.Success,
        ConnectionHealth.Partial => StateDot.DotState.Caution,
        ConnectionHealth.Offline => StateDot.DotState.Critical,
        _ => StateDot.DotState.Neutral,
    };
}
