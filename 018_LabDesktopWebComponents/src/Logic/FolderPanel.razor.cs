/*
 * Renders a folder's summary: a PanelHeader with heading, subtitle and an optional address pill,
 * then a non-virtualized DataGrid of Page.FolderChildren. The grid keeps no selection state of its
 * own; marking, testing and revealing rows all go through Page. Two flags shape the columns.
 * FolderGridListsAddresses adds an address column and gives the value column a fixed width.
 * AnswersAlarms widens the action column to make room for an acknowledge button.
 */
namespace Lab.Desktop.Web.Components.Logic;

using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

/// <summary>The folder summary page: its own sentence, then the family it organises.</summary>
public class FolderPanel : ComponentBase
{
    /// <summary>
    /// Built once from a code point and shared by every row's open button.
    /// </summary>
    private static readonly string OpenGlyph = char.ConvertFromUtf32(0xE25A);

    [Parameter, EditorRequired] public Logic Page { get; set; } = null!;
    /// <summary>
    /// True only with operate permission in the alarms context. It sizes the action column only,
    /// because the acknowledge button tests each row itself.
    /// </summary>
    private bool AnswersAlarms => Page.HasLogicOperate && Page.CurrentContext == LogicSelectionContext.Alarms;
    [Inject] private IStringLocalizer<LogicStrings> L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "lg-panel");

        builder.OpenComponent<PanelHeader>(2);
        builder.AddComponentParameter(3, "Glyph", Page.FolderHeadingGlyph);
        builder.AddComponentParameter(4, "Title", Page.FolderHeading);
        builder.AddComponentParameter(5, "Sub", Page.FolderSub);
        builder.AddAttribute(6, "Pills", (RenderFragment)(pills =>
        {
            // The pill is rendered only when Page gives an address; otherwise the header has no
            // pills.
            if (Page.FolderAddressText is { } address)
            {
                pills.OpenElement(7, "span");
                pills.AddAttribute(8, "class", "field-description mono");
                pills.AddContent(9, address);
                pills.CloseElement();
            }
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(10, " ");

        builder.OpenComponent<DataGrid<PointRow>>(11);
        builder.AddComponentParameter(12, "Items", Page.FolderChildren);
        // With virtualization off, every child row is rendered at once.
        builder.AddComponentParameter(13, "Virtualized", false);
        builder.AddComponentParameter(14, "EmptyText", L["Section_Empty"].Value);
        // Both delegates read and change marking through Page, so the grid's highlight always
        // follows Page's marked row.
        builder.AddComponentParameter(15, "IsRowSelected", new Func<PointRow, bool>(row => Page.IsMarkedRow(row)));
        builder.AddComponentParameter(16, "OnRowSelected", EventCallback.Factory.Create<PointRow>(this, row => Page.MarkRow(row)));
        builder.AddComponentParameter(17, "RevealRow", Page.RevealRow);
        // Columns are built by a method group rather than an inline lambda, since the layout
        // branches on Page flags.
        builder.AddAttribute(18, "Columns", (RenderFragment)RenderColumns);
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderColumns(RenderTreeBuilder columns)
    {
        columns.OpenComponent<DataColumn<PointRow>>(19);
        columns.AddComponentParameter(20, "Header", L["Editor_NameLabel"].Value);
        columns.AddComponentParameter(21, "Width", "*");
        columns.AddComponentParameter(22, "MinWidth", "180px");
        columns.AddComponentParameter(23, "TextSelector", new Func<PointRow, string>(r => r.Name));
        columns.CloseComponent();

        // With addresses, the address column takes 2* and the value column is a fixed 220px.
        // Without them, the value column takes 2* with a 220px minimum. Each branch uses its own
        // sequence numbers, so the renderer sees them as different columns.
        if (Page.FolderGridListsAddresses)
        {
            columns.OpenComponent<DataColumn<PointRow>>(24);
            columns.AddComponentParameter(25, "Header", L["Grid_Address"].Value);
            columns.AddComponentParameter(26, "Width", "2*");
            columns.AddComponentParameter(27, "MinWidth", "180px");
            columns.AddComponentParameter(28, "CellClass", "mono");
            columns.AddComponentParameter(29, "TextSelector", new Func<PointRow, string>(r => r.ExpressionText));
            columns.CloseComponent();
            columns.AddMarkupContent(30, " ");

            columns.OpenComponent<DataColumn<PointRow>>(31);
            columns.AddComponentParameter(32, "Header", L["Grid_Value"].Value);
            columns.AddComponentParameter(33, "Width", "220px");
            columns.AddAttribute(34, "CellTemplate", (RenderFragment<PointRow>)(row => cell =>
            {
                cell.OpenComponent<PointValueCell>(35);
                cell.AddComponentParameter(36, "Row", row);
                cell.CloseComponent();
            }));
            columns.CloseComponent();
        }
        else
        {
            columns.OpenComponent<DataColumn<PointRow>>(37);
            columns.AddComponentParameter(38, "Header", L["Grid_Value"].Value);
            columns.AddComponentParameter(39, "Width", "2*");
            columns.AddComponentParameter(40, "MinWidth", "220px");
            columns.AddAttribute(41, "CellTemplate", (RenderFragment<PointRow>)(row => cell =>
            {
                cell.OpenComponent<PointValueCell>(42);
                cell.AddComponentParameter(43, "Row", row);
                cell.CloseComponent();
            }));
            columns.CloseComponent();
        }

        columns.OpenComponent<DataColumn<PointRow>>(44);
        // The action column has no header text; its width grows from 52px to 130px when alarms are
        // answered.
        columns.AddComponentParameter(45, "Header", "");
        columns.AddComponentParameter(46, "Width", AnswersAlarms ? "130px" : "52px");
        columns.AddAttribute(47, "CellTemplate", (RenderFragment<PointRow>)(row => cell =>
        {
            cell.OpenElement(48, "div");
            cell.AddAttribute(49, "class", "ui-grid-actions");

            cell.OpenComponent<IconButton>(50);
            cell.AddComponentParameter(51, "Glyph", OpenGlyph);
            cell.AddComponentParameter(52, "Tooltip", L["Grid_Open"].Value);
            // Every row gets the open button, whatever its kind or the user's permissions.
            cell.AddComponentParameter(53, "OnClick", EventCallback.Factory.Create(this, () => Page.OpenRow(row)));
            cell.CloseComponent();

            if (row.IsAlarmRow && Page.HasLogicOperate)
            {
                cell.OpenElement(54, "button");
                cell.AddAttribute(55, "type", "button");
                cell.AddAttribute(56, "class", "ui-btn ui-btn-default lg-ack-btn");
                // Disabled when Page refuses acknowledgement. The tooltip prefers Page's block
                // reason and otherwise falls back to the generic acknowledge text.
                cell.AddAttribute(57, "disabled", !Page.CanAcknowledgeRow(row));
                cell.AddAttribute(58, "title", Page.AcknowledgeRowBlockReason(row) ?? L["Grid_AcknowledgeTooltip"].Value);
                cell.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Page.AcknowledgeRowAsync(row)));
                // Stops the click from bubbling to the enclosing row elements, so acknowledging
                // does not also trigger a handler on the row.
                cell.AddEventStopPropagationAttribute(60, "onclick", true);
                cell.AddContent(61, L["Grid_Ack"].Value);
                cell.CloseElement();
            }

            cell.CloseElement();
        }));
        columns.CloseComponent();
    }
}
