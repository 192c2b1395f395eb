/*
 * Renders a device's tags as an editable grid and sends each cell edit back to the owning
 * Connector page. BuildRenderTree draws an optional selection bar, then a DataGrid of the device's
 * ChannelNode rows; which columns appear depends on the page's configure permission and on the
 * device's polling, address and simulation flags. Most edits go through Mass, which passes the
 * device's channels, the edited row and a setter to TagMassEdit.Apply and then commits the whole
 * device once. Address edits take the single-row Edit path instead, and calibration edits go
 * through MassStageAsync, which commits each reached row on its own. Tick state is stored on the
 * rows themselves, and OnParametersSet clears it whenever a different device instance arrives.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using LayerStrings = Lab.Desktop.Application.Resources.ConnectorStrings;
using Strings = Lab.Desktop.Web.Resources.ConnectorStrings;

namespace Lab.Desktop.Web.Components.Connector;

public class TagGrid : ComponentBase
{
    /// <summary>
    /// Owning page. It supplies the permission flag, row marking, rename preview and commit, edit
    /// refusal, commit and command callbacks; the grid keeps no configuration state of its own.
    /// </summary>
    [Parameter, EditorRequired] public Pages.Connector Page { get; set; } = default!;
    /// <summary>
    /// Its Channels fill the grid and bound every mass edit. Its ShowPollingInterval, ShowAddress
    /// and IsSimulated flags are reread on each render to decide which optional columns exist.
    /// </summary>
    [Parameter, EditorRequired] public DeviceNode Device { get; set; } = default!;

    /// <summary>
    /// Read on every render and inside every cell template, so a permission change on the page
    /// appears at the next render without any state being copied here.
    /// </summary>
    private bool CanConfigure => Page.CanConfigureConnector;

    // TagGrid-zs ticks are per device — clear the selection on device switch so ticks never leak
    private DeviceNode? _ticked;

    /// <summary>
    /// Recomputed from the rows on every access, so the bar and its text always reflect the current
    /// ticks.
    /// </summary>
    private int SelectedCount => TagMassEdit.TickedCount(Device.Channels);

    /// <summary>
    /// Exactly one tick uses the singular resource. Any other count is formatted into the plural
    /// resource, so 3 ticks give TagGrid_RowsSelected with argument 3. Zero never reaches the text
    /// because the bar is hidden then.
    /// </summary>
    private string SelectedText => SelectedCount == 1
        ? L["TagGrid_OneRowSelected"]
        : L["TagGrid_RowsSelected", SelectedCount];

    /// <summary>
    /// Shared by the Raw, Scaled, Calibrated and Limited reading columns so the four readouts have
    /// equal width; internal makes it visible to other types in the assembly.
    /// </summary>
    internal const string ReadingWidth = "108px";

    /// <summary>
    /// Sequence numbers are literals so Blazor's diff can match frames between renders. A
    /// conditional block keeps its numbers whether or not it is emitted. Fragments added through
    /// AddContent form their own region, which is why the helper cells can restart at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The bar appears only while at least one row is ticked; its button clears the ticks on
        // all of the current device's channels.
        if (SelectedCount > 0)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "cn-tag-selection");
            builder.OpenElement(2, "span");
            builder.AddContent(3, SelectedText);
            builder.CloseElement();
            builder.AddMarkupContent(4, "\r\n        ");
            builder.OpenComponent<Button>(5);
            // The EventCallback targets this component, so after the synchronous ClearSelection
            // the component re-renders, and the bar disappears once the count is zero.
            builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create(this, ClearSelection));
            builder.AddComponentParameter(7, "Tooltip", (string)L["TagGrid_ClearSelectionTooltip"]);
            builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(content => content.AddContent(9, (string)L["TagGrid_ClearSelection"])));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Rows are grouped under a label that each ChannelNode builds from the application-layer
        // localizer, and the groups are ordered by TypeGroupOrder.
        builder.OpenComponent<DataGrid<ChannelNode>>(10);
        builder.AddComponentParameter(11, "Items", Device.Channels);
        // When configuring is allowed, the tick column sits before the name column, so two columns
        // are pinned; otherwise only the name column is pinned.
        builder.AddComponentParameter(12, "PinnedColumns", CanConfigure ? 2 : 1);
        builder.AddComponentParameter(13, "GroupBy", (Func<ChannelNode, string>)(c => c.TypeGroup(LayerText)));
        builder.AddComponentParameter(14, "GroupOrder", (Func<ChannelNode, IComparable>)(c => c.TypeGroupOrder));
        builder.AddComponentParameter(15, "MinHeightPx", 160);
        builder.AddComponentParameter(16, "EmptyText", (string)L["TagGrid_Empty"]);
        builder.AddComponentParameter(17, "Class", "cn-tag-grid");
        // Row highlight belongs to the page: IsMarkedRow answers for each row, and a row click
        // calls MarkRow.
        builder.AddComponentParameter(18, "IsRowSelected", (Func<ChannelNode, bool>)(row => Page.IsMarkedRow(row)));
        builder.AddComponentParameter(19, "OnRowSelected", EventCallback.Factory.Create<ChannelNode>(this, row => { Page.MarkRow(row); }));
        // The as-cast yields null when the page's RevealRow is not a ChannelNode, so only a tag
        // row ever reaches the grid's RevealRow.
        builder.AddComponentParameter(20, "RevealRow", Page.RevealRow as ChannelNode);
        builder.AddComponentParameter(21, "Columns", (RenderFragment)(columns =>
        {
            // Tick column for mass edits, shown only to users who may configure.
            if (CanConfigure)
            {
                columns.OpenComponent<DataColumn<ChannelNode>>(22);
                columns.AddComponentParameter(23, "Header", "");
                columns.AddComponentParameter(24, "Width", "34px");
                columns.AddComponentParameter(25, "CellTemplate", (RenderFragment<ChannelNode>)(context => cell =>
                {
                    cell.OpenComponent<Checkbox>(26);
                    cell.AddComponentParameter(27, "Value", context.IsSelectedForEdit);
                    // A tick writes straight to the row's IsSelectedForEdit, bypassing Mass and
                    // the page, so it is never refused and never committed as a configuration
                    // change.
                    cell.AddComponentParameter(28, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => { context.IsSelectedForEdit = v; }));
                    cell.AddComponentParameter(29, "AriaLabel", (string)L["TagGrid_SelectRowLabel", context.Name]);
                    cell.AddComponentParameter(30, "Tooltip", (string)L["TagGrid_SelectRowTooltip"]);
                    cell.CloseComponent();
                }));
                columns.CloseComponent();
            }

            columns.OpenComponent<DataColumn<ChannelNode>>(31);
            columns.AddComponentParameter(32, "Header", (string)L["LinePanel_NameLabel"]);
            columns.AddComponentParameter(33, "Width", "220px");
            // Renames are single-row even when other rows are ticked. PreviewAsync forwards the
            // typed text and its cancellation token to the page, and CommitAsync hands the final
            // text to the page.
            columns.AddComponentParameter(34, "CellTemplate", (RenderFragment<ChannelNode>)(context => cell =>
            {
                cell.OpenElement(35, "div");
                cell.AddAttribute(36, "class", "cn-name-cell");
                cell.OpenComponent<RenameField>(37);
                cell.AddComponentParameter(38, "Value", context.Name);
                cell.AddComponentParameter(39, "Disabled", !CanConfigure);
                cell.AddComponentParameter(40, "PreviewAsync", (Func<string, CancellationToken, Task<ConfigurationRenamePreview>>)((v, token) => Page.PreviewTagRenameAsync(context, v, token)));
                cell.AddComponentParameter(41, "CommitAsync", (Func<string, Task>)(v => Page.CommitTagRenameAsync(context, v)));
                cell.AddComponentParameter(42, "Legend", (string)L["LinePanel_NameLabel"]);
                cell.CloseComponent();
                cell.AddMarkupContent(43, "\r\n                    ");
                cell.OpenComponent<ConnectorErrorMark>(44);
                // The error mark text is asked from the device for this row on every render.
                cell.AddComponentParameter(45, "Text", Device.TagErrorMark(context));
                cell.CloseComponent();
                cell.CloseElement();
            }));
            columns.CloseComponent();
            columns.AddMarkupContent(46, "\r\n\r\n        ");

            columns.OpenComponent<DataColumn<ChannelNode>>(47);
            columns.AddComponentParameter(48, "Header", (string)L["Scan_ColumnType"]);
            columns.AddComponentParameter(49, "Width", "110px");
            columns.AddComponentParameter(50, "CellTemplate", (RenderFragment<ChannelNode>)(context => cell =>
            {
                // The choices are the row's own OpcUaTypes list. The chosen type is spread through
                // MassType, where each reached row gets the change notification only if
                // TrySetOpcUaType succeeds.
                cell.OpenComponent<ComboBox<OpcUaDataType, OpcUaDataType>>(51);
                cell.AddComponentParameter(52, "Items", context.OpcUaTypes);
                cell.AddComponentParameter(53, "DisplaySelector", (Func<OpcUaDataType, string>)(t => t.ToString()));
                cell.AddComponentParameter(54, "ValueSelector", (Func<OpcUaDataType, OpcUaDataType>)(t => t));
                cell.AddComponentParameter(55, "Value", context.OpcUaType);
                cell.AddComponentParameter(56, "Disabled", !CanConfigure);
                cell.AddComponentParameter(57, "ValueChanged", EventCallback.Factory.Create<OpcUaDataType>(this, v => { MassType(context, v); }));
                cell.AddComponentParameter(58, "AriaLabel", (string)L["Scan_ColumnType"]);
                cell.CloseComponent();
            }));
            columns.CloseComponent();
            columns.AddMarkupContent(59, "\r\n        ");

            columns.OpenComponent<DataColumn<ChannelNode>>(60);
            columns.AddComponentParameter(61, "Header", (string)L["Scan_ColumnAccess"]);
            columns.AddComponentParameter(62, "Width", "176px");
            columns.AddComponentParameter(63, "CellTemplate", (RenderFragment<ChannelNode>)(context => cell =>
            {
                cell.OpenComponent<ComboBox<TagAccessType, TagAccessType>>(64);
                cell.AddComponentParameter(65, "Items", context.AccessTypes);
                cell.AddComponentParameter(66, "DisplaySelector", (Func<TagAccessType, string>)(a => ConnectorOptionNames.For(a, LayerText)));
                cell.AddComponentParameter(67, "ValueSelector", (Func<TagAccessType, TagAccessType>)(a => a));
                cell.AddComponentParameter(68, "Value", context.AccessType);
                cell.AddComponentParameter(69, "Disabled", !CanConfigure);
                // AccessType is assigned unconditionally to each reached row, followed by
                // OnAccessTypeChanged.
                cell.AddComponentParameter(70, "ValueChanged", EventCallback.Factory.Create<TagAccessType>(this, v => { MassAccess(context, v); }));
                cell.AddComponentParameter(71, "AriaLabel", (string)L["Scan_ColumnAccess"]);
                cell.CloseComponent();
            }));
            columns.CloseComponent();
            columns.AddMarkupContent(72, "\r\n        ");

            columns.OpenComponent<DataColumn<ChannelNode>>(73);
            columns.AddComponentParameter(74, "Header", (string)L["TagGrid_ColumnUnit"]);
            columns.AddComponentParameter(75, "Width", "60px");
            columns.AddComponentParameter(76, "CellTemplate", (RenderFragment<ChannelNode>)(context => cell =>
            {
                cell.OpenComponent<TextField>(77);
                cell.AddComponentParameter(78, "Value", context.EngineeringUnit);
                cell.AddComponentParameter(79, "CommitOnBlur", true);
                cell.AddComponentParameter(80, "Disabled", !CanConfigure);
                // Unit is a mass edit, unlike Address, which changes only its own row.
                cell.AddComponentParameter(81, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { Mass(context, c => c.EngineeringUnit = v); }));
                cell.AddComponentParameter(82, "AriaLabel", (string)L["TagGrid_ColumnUnit"]);
                cell.CloseComponent();
            }));
            columns.CloseComponent();

            // Optional column controlled by a device flag; because the flag is reread each render,
            // toggling it adds or removes the column on the next render.
            if (Device.ShowPollingInterval)
            {
                columns.OpenComponent<DataColumn<ChannelNode>>(83);
                columns.AddComponentParameter(84, "Header", (string)L["TagGrid_ColumnPoll"]);
                columns.AddComponentParameter(85, "Width", "72px");
                columns.AddComponentParameter(86, "CellTemplate", (RenderFragment<ChannelNode>)(context => cell =>
                {
                    cell.OpenComponent<NumberField<int>>(87);
                    cell.AddComponentParameter(88, "Value", context.PollingIntervalMs);
                    cell.AddComponentParameter(89, "Disabled", !CanConfigure);
                    cell.AddComponentParameter(90, "ValueChanged", EventCallback.Factory.Create<int>(this, v => { Mass(context, c => c.PollingIntervalMs = v); }));
                    cell.AddComponentParameter(91, "AriaLabel", (string)L["TagGrid_ColumnPoll"]);
                    cell.CloseComponent();
                }));
                columns.CloseComponent();
            }

            if (Device.ShowAddress)
            {
                columns.OpenComponent<DataColumn<ChannelNode>>(92);
                columns.AddComponentParameter(93, "Header", (string)L["TagGrid_ColumnAddress"]);
                columns.AddComponentParameter(94, "Width", "160px");
                columns.AddComponentParameter(95, "CellTemplate", (RenderFragment<ChannelNode>)(context => cell =>
                {
                    cell.OpenComponent<TextField>(96);
                    cell.AddComponentParameter(97, "Value", context.Address);
                    // Uses Edit rather than Mass, so only this row changes even when others are
                    // ticked; Edit then calls OnAddressChanged and commits the device.
                    cell.AddComponentParameter(98, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { Edit(context, c => c.Address = v); }));
                    cell.AddComponentParameter(99, "CommitOnBlur", true);
                    cell.AddComponentParameter(100, "Mono", true);
                    cell.AddComponentParameter(101, "Disabled", !CanConfigure);
                    cell.AddComponentParameter(102, "AriaLabel", (string)L["TagGrid_ColumnAddress"]);
                    cell.CloseComponent();
                }));
                columns.CloseComponent();
            }

            // Signal column for simulated devices only. Choices come from the row's
            // CompatibleSignalKinds, and each reached row receives the kind through
            // TrySetSignalKind.
            if (Device.IsSimulated)
            {
                columns.OpenComponent<DataColumn<ChannelNode>>(103);
                columns.AddComponentParameter(104, "Header", (string)L["TagGrid_ColumnSignal"]);
                columns.AddComponentParameter(105, "Width", "288px");
                columns.AddComponentParameter(106, "CellTemplate", (RenderFragment<ChannelNode>)(context => cell =>
                {
                    cell.OpenComponent<ComboBox<SimulatedSignalKind, SimulatedSignalKind>>(107);
                    cell.AddComponentParameter(108, "Items", context.CompatibleSignalKinds);
                    cell.AddComponentParameter(109, "DisplaySelector", (Func<SimulatedSignalKind, string>)(s => ConnectorOptionNames.For(s, LayerText)));
                    cell.AddComponentParameter(110, "ValueSelector", (Func<SimulatedSignalKind, SimulatedSignalKind>)(s => s));
                    cell.AddComponentParameter(111, "Value", context.SignalKind);
                    cell.AddComponentParameter(112, "Disabled", !CanConfigure);
                    cell.AddComponentParameter(113, "ValueChanged", EventCallback.Factory.Create<SimulatedSignalKind>(this, v => { MassSignalKind(context, v); }));
                    cell.AddComponentParameter(114, "AriaLabel", (string)L["TagGrid_ColumnSignal"]);
                    // Supplies a ChoiceMark fragment for each signal option offered by the combo.
                    cell.AddComponentParameter(115, "OptionMark", (RenderFragment<SimulatedSignalKind>)(option => mark =>
                    {
                        mark.OpenComponent<ChoiceMark>(116);
                        mark.AddComponentParameter(117, "Option", option);
                        mark.CloseComponent();
                    }));
                    cell.CloseComponent();
                }));
                columns.CloseComponent();
            }

            // The reading columns use TextSelector instead of a CellTemplate, so they are
            // read-only and show the row's preformatted text in monospace.
            columns.OpenComponent<DataColumn<ChannelNode>>(118);
            columns.AddComponentParameter(119, "Header", (string)L["TagGrid_ColumnRaw"]);
            columns.AddComponentParameter(120, "Width", ReadingWidth);
            columns.AddComponentParameter(121, "CellClass", "mono");
            columns.AddComponentParameter(122, "TextSelector", (Func<ChannelNode, string>)(c => c.RawDisplay));
            columns.CloseComponent();
            columns.AddMarkupContent(123, "\r\n\r\n        ");

            columns.OpenComponent<DataColumn<ChannelNode>>(124);
            columns.AddComponentParameter(125, "Header", (string)L["TagGrid_ColumnScaleFactor"]);
            columns.AddComponentParameter(126, "Width", "66px");
            // Scale factor and offset are mass-edited doubles. For a non-numeric row, NumCell
            // emits only an empty div carrying the disabled-cell class instead of an input.
            columns.AddComponentParameter(127, "CellTemplate", (RenderFragment<ChannelNode>)(context => cell =>
                cell.AddContent(128, NumCell(context, c => c.ScaleFactor, (c, v) => c.ScaleFactor = v, c => c.IsNumeric, L["TagGrid_ColumnScaleFactor"]))));
            columns.CloseComponent();
            columns.AddMarkupContent(129, "\r\n        ");

            columns.OpenComponent<DataColumn<ChannelNode>>(130);
            columns.AddComponentParameter(131, "Header", (string)L["TagGrid_ColumnScaleOffset"]);
            columns.AddComponentParameter(132, "Width", "66px");
            columns.AddComponentParameter(133, "CellTemplate", (RenderFragment<ChannelNode>)(context => cell =>
                cell.AddContent(134, NumCell(context, c => c.ScaleOffset, (c, v) => c.ScaleOffset = v, c => c.IsNumeric, L["TagGrid_ColumnScaleOffset"]))));
            columns.CloseComponent();
            columns.AddMarkupContent(135, "\r\n        ");

            columns.OpenComponent<DataColumn<ChannelNode>>(136);
            columns.AddComponentParameter(137, "Header", (string)L["TagGrid_ColumnScaled"]);
            columns.AddComponentParameter(138, "Width", ReadingWidth);
            columns.AddComponentParameter(139, "CellClass", "mono");
            columns.AddComponentParameter(140, "TextSelector", (Func<ChannelNode, string>)(c => c.ScaledDisplay));
            columns.CloseComponent();
            columns.AddMarkupContent(141, "\r\n\r\n        ");

            columns.OpenComponent<DataColumn<ChannelNode>>(142);
            columns.AddComponentParameter(143, "Header", (string)L["TagGrid_ColumnCalOn"]);
            columns.AddComponentParameter(144, "Width", "56px");
            // The calibration columns use the Stage helpers. These disable editing from the page's
            // block reason for the Calibration stage, not from CanConfigure, and they commit per
            // row.
            columns.AddComponentParameter(145, "CellTemplate", (RenderFragment<ChannelNode>)(context => cell =>
                cell.AddContent(146, StageSwitchCell(context, c => c.CalibrationEnabled, (c, v) => c.CalibrationEnabled = v, L["TagGrid_ColumnCalOn"]))));
            columns.CloseComponent();
            columns.AddMarkupContent(147, "\r\n        ");

            columns.OpenComponent<DataColumn<ChannelNode>>(148);
            columns.AddComponentParameter(149, "Header", (string)L["TagGrid_ColumnCalFactor"]);
            columns.AddComponentParameter(150, "Width", "66px");
            columns.AddComponentParameter(151, "CellTemplate", (RenderFragment<ChannelNode>)(context => cell =>
                cell.AddContent(152, StageCell(context, c => c.CalibrationFactor, (c, v) => c.CalibrationFactor = v, L["TagGrid_ColumnCalFactor"]))));
            columns.CloseComponent();
            columns.AddMarkupContent(153, "\r\n        ");

            columns.OpenComponent<DataColumn<ChannelNode>>(154);
            columns.AddComponentParameter(155, "Header", (string)L["TagGrid_ColumnCalOffset"]);
            columns.AddComponentParameter(156, "Width", "66px");
            columns.AddComponentParameter(157, "CellTemplate", (RenderFragment<ChannelNode>)(context => cell =>
                cell.AddContent(158, StageCell(context, c => c.CalibrationOffset, (c, v) => c.CalibrationOffset = v, L["TagGrid_ColumnCalOffset"]))));
            columns.CloseComponent();
            columns.AddMarkupContent(159, "\r\n        ");

            columns.OpenComponent<DataColumn<ChannelNode>>(160);
            columns.AddComponentParameter(161, "Header", (string)L["TagGrid_ColumnCalibrated"]);
            columns.AddComponentParameter(162, "Width", ReadingWidth);
            columns.AddComponentParameter(163, "CellClass", "mono");
            columns.AddComponentParameter(164, "TextSelector", (Func<ChannelNode, string>)(c => c.CalibratedDisplay));
            columns.CloseComponent();
            columns.AddMarkupContent(165, "\r\n\r\n        ");

            columns.OpenComponent<DataColumn<ChannelNode>>(166);
            columns.AddComponentParameter(167, "Header", (string)L["TagGrid_ColumnLimitsOn"]);
            columns.AddComponentParameter(168, "Width", "62px");
            // BoolCell always gates on IsNumeric and is disabled by CanConfigure.
            columns.AddComponentParameter(169, "CellTemplate", (RenderFragment<ChannelNode>)(context => cell =>
                cell.AddContent(170, BoolCell(context, c => c.LimitsEnabled, (c, v) => c.LimitsEnabled = v, L["TagGrid_ColumnLimitsOn"]))));
            columns.CloseComponent();
            columns.AddMarkupContent(171, "\r\n        ");

            columns.OpenComponent<DataColumn<ChannelNode>>(172);
            columns.AddComponentParameter(173, "Header", (string)L["TagGrid_ColumnMin"]);
            columns.AddComponentParameter(174, "Width", "60px");
            columns.AddComponentParameter(175, "CellTemplate", (RenderFragment<ChannelNode>)(context => cell =>
                cell.AddContent(176, NumCell(context, c => c.MinValue, (c, v) => c.MinValue = v, c => c.IsNumeric, L["TagGrid_ColumnMin"]))));
            columns.CloseComponent();
            columns.AddMarkupContent(177, "\r\n        ");

            columns.OpenComponent<DataColumn<ChannelNode>>(178);
            columns.AddComponentParameter(179, "Header", (string)L["TagGrid_ColumnMax"]);
            columns.AddComponentParameter(180, "Width", "60px");
            columns.AddComponentParameter(181, "CellTemplate", (RenderFragment<ChannelNode>)(context => cell =>
                cell.AddContent(182, NumCell(context, c => c.MaxValue, (c, v) => c.MaxValue = v, c => c.IsNumeric, L["TagGrid_ColumnMax"]))));
            columns.CloseComponent();
            columns.AddMarkupContent(183, "\r\n        ");

            columns.OpenComponent<DataColumn<ChannelNode>>(184);
            columns.AddComponentParameter(185, "Header", (string)L["TagGrid_ColumnLimit"]);
            columns.AddComponentParameter(186, "Width", "188px");
            columns.AddComponentParameter(187, "CellTemplate", (RenderFragment<ChannelNode>)(context => cell =>
            {
                cell.OpenElement(188, "div");
                // Unlike NumCell, this cell renders the combo for non-numeric rows too. The
                // disabled-cell class only styles the wrapper, and the combo itself is disabled
                // only by CanConfigure.
                cell.AddAttribute(189, "class", context.IsNumeric ? null : "disabled-cell");
                cell.OpenComponent<ComboBox<LimitAction, LimitAction>>(190);
                cell.AddComponentParameter(191, "Items", context.LimitActions);
                cell.AddComponentParameter(192, "DisplaySelector", (Func<LimitAction, string>)(a => ConnectorOptionNames.For(a, LayerText)));
                cell.AddComponentParameter(193, "ValueSelector", (Func<LimitAction, LimitAction>)(a => a));
                cell.AddComponentParameter(194, "Value", context.LimitAction);
                cell.AddComponentParameter(195, "Disabled", !CanConfigure);
                cell.AddComponentParameter(196, "ValueChanged", EventCallback.Factory.Create<LimitAction>(this, v => { MassLimitAction(context, v); }));
                cell.AddComponentParameter(197, "AriaLabel", (string)L["TagGrid_ColumnLimit"]);
                cell.CloseComponent();
                cell.CloseElement();
            }));
            columns.CloseComponent();
            columns.AddMarkupContent(198, "\r\n        ");

            columns.OpenComponent<DataColumn<ChannelNode>>(199);
            columns.AddComponentParameter(200, "Header", (string)L["TagGrid_ColumnLimited"]);
            columns.AddComponentParameter(201, "Width", ReadingWidth);
            columns.AddComponentParameter(202, "CellClass", "mono");
            columns.AddComponentParameter(203, "TextSelector", (Func<ChannelNode, string>)(c => c.LimitedDisplay));
            columns.CloseComponent();
            columns.AddMarkupContent(204, "\r\n\r\n        ");

            columns.OpenComponent<DataColumn<ChannelNode>>(205);
            columns.AddComponentParameter(206, "Header", (string)L["TagGrid_ColumnDecOn"]);
            columns.AddComponentParameter(207, "Width", "58px");
            columns.AddComponentParameter(208, "CellTemplate", (RenderFragment<ChannelNode>)(context => cell =>
                cell.AddContent(209, BoolCell(context, c => c.DecimalsEnabled, (c, v) => c.DecimalsEnabled = v, L["TagGrid_ColumnDecOn"]))));
            columns.CloseComponent();
            columns.AddMarkupContent(210, "\r\n        ");

            columns.OpenComponent<DataColumn<ChannelNode>>(211);
            columns.AddComponentParameter(212, "Header", (string)L["TagGrid_ColumnDec"]);
            columns.AddComponentParameter(213, "Width", "52px");
            columns.AddComponentParameter(214, "CellTemplate", (RenderFragment<ChannelNode>)(context => cell =>
                cell.AddContent(215, DecimalsCell(context, L["TagGrid_ColumnDec"]))));
            columns.CloseComponent();
            columns.AddMarkupContent(216, "\r\n\r\n        ");

            columns.OpenComponent<DataColumn<ChannelNode>>(217);
            columns.AddComponentParameter(218, "Header", (string)L["TagGrid_ColumnInvert"]);
            columns.AddComponentParameter(219, "Width", "56px");
            columns.AddComponentParameter(220, "CellTemplate", (RenderFragment<ChannelNode>)(context => cell =>
            {
                cell.OpenElement(221, "div");
                // Same pattern as the limit action: the wrapper is styled when the row is not a
                // boolean conversion, but the checkbox is still rendered and is disabled only by
                // CanConfigure.
                cell.AddAttribute(222, "class", context.IsBooleanConversion ? null : "disabled-cell");
                cell.OpenComponent<Checkbox>(223);
                cell.AddComponentParameter(224, "Value", context.InvertBool);
                cell.AddComponentParameter(225, "Disabled", !CanConfigure);
                cell.AddComponentParameter(226, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => { Mass(context, c => c.InvertBool = v); }));
                cell.AddComponentParameter(227, "AriaLabel", (string)L["TagGrid_CellOfRowLabel", L["TagGrid_ColumnInvert"], context.Name]);
                cell.CloseComponent();
                cell.CloseElement();
            }));
            columns.CloseComponent();
            columns.AddMarkupContent(228, "\r\n        ");

            columns.OpenComponent<DataColumn<ChannelNode>>(229);
            columns.AddComponentParameter(230, "Header", (string)L["TagGrid_ColumnSubStart"]);
            columns.AddComponentParameter(231, "Width", "68px");
            columns.AddComponentParameter(232, "CellTemplate", (RenderFragment<ChannelNode>)(context => cell =>
                cell.AddContent(233, NumCellNullableInt(context, c => c.SubstringStart, (c, v) => c.SubstringStart = v, c => c.IsStringConversion, L["TagGrid_ColumnSubStart"]))));
            columns.CloseComponent();
            columns.AddMarkupContent(234, "\r\n        ");

            columns.OpenComponent<DataColumn<ChannelNode>>(235);
            columns.AddComponentParameter(236, "Header", (string)L["TagGrid_ColumnSubLength"]);
            columns.AddComponentParameter(237, "Width", "64px");
            columns.AddComponentParameter(238, "CellTemplate", (RenderFragment<ChannelNode>)(context => cell =>
                cell.AddContent(239, NumCellNullableInt(context, c => c.SubstringLength, (c, v) => c.SubstringLength = v, c => c.IsStringConversion, L["TagGrid_ColumnSubLength"]))));
            columns.CloseComponent();
            columns.AddMarkupContent(240, "\r\n\r\n        ");

            columns.OpenComponent<DataColumn<ChannelNode>>(241);
            columns.AddComponentParameter(242, "Header", (string)L["DevicePanel_ColumnValue"]);
            columns.AddComponentParameter(243, "Width", "100px");
            columns.AddComponentParameter(244, "CellClass", "mono");
            columns.AddComponentParameter(245, "TextSelector", (Func<ChannelNode, string>)(c => c.DisplayValue));
            columns.CloseComponent();
            columns.AddMarkupContent(246, "\r\n\r\n        ");

            columns.OpenComponent<DataColumn<ChannelNode>>(247);
            columns.AddComponentParameter(248, "Header", "");
            // The width follows the button count: 150px fits all four configure buttons, while
            // 52px holds only Open.
            columns.AddComponentParameter(249, "Width", CanConfigure ? "150px" : "52px");
            columns.AddComponentParameter(250, "CellTemplate", (RenderFragment<ChannelNode>)(context => cell =>
            {
                cell.OpenElement(251, "div");
                cell.AddAttribute(252, "class", "ui-grid-actions");
                cell.OpenComponent<IconButton>(253);
                // Open is offered even without configure rights; the remaining buttons appear only
                // when CanConfigure is true.
                cell.AddComponentParameter(254, "Glyph", OpenGlyph);
                cell.AddComponentParameter(255, "Tooltip", (string)L["Grid_Open"]);
                cell.AddComponentParameter(256, "OnClick", EventCallback.Factory.Create(this, () => { Page.OpenTagRow(context); }));
                cell.CloseComponent();
                if (CanConfigure)
                {
                    cell.OpenComponent<IconButton>(257);
                    cell.AddComponentParameter(258, "Glyph", EnableGlyph);
                    // Each button is disabled when the row reports it cannot take that action. Its
                    // tooltip comes from a static helper on the page type, fed with the page's
                    // Text localizer.
                    cell.AddComponentParameter(259, "Disabled", !context.CanEnable);
                    cell.AddComponentParameter(260, "Tooltip", Pages.Connector.TagEnableHint(context, Page.Text));
                    cell.AddComponentParameter(261, "OnClick", EventCallback.Factory.Create(this, () => { Page.EnableTagRowCommand(context); }));
                    cell.CloseComponent();
                    cell.AddMarkupContent(262, "\r\n                        ");
                    cell.OpenComponent<IconButton>(263);
                    cell.AddComponentParameter(264, "Glyph", DisableGlyph);
                    cell.AddComponentParameter(265, "Disabled", !context.CanDisable);
                    cell.AddComponentParameter(266, "Tooltip", Pages.Connector.TagDisableHint(context, Page.Text));
                    cell.AddComponentParameter(267, "OnClick", EventCallback.Factory.Create(this, () => { Page.DisableTagRowCommand(context); }));
                    cell.CloseComponent();
                    cell.AddMarkupContent(268, "\r\n                        ");
                    cell.OpenComponent<IconButton>(269);
                    cell.AddComponentParameter(270, "Glyph", DeleteGlyph);
                    cell.AddComponentParameter(271, "Tooltip", (string)L["Menu_Delete"]);
                    cell.AddComponentParameter(272, "Danger", true);
                    // The cast to Func<Task> lets the EventCallback await the page's delete before
                    // this component re-renders.
                    cell.AddComponentParameter(273, "OnClick", EventCallback.Factory.Create(this, (Func<Task>)(() => Page.DeleteTagRowCommand(context))));
                    cell.CloseComponent();
                }
                cell.CloseElement();
            }));
            columns.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs on the first parameter set and after every parent render. Since _ticked starts null,
    /// the first call also clears ticks. The comparison is by reference: if the parent switches
    /// from device A to device B, ClearSelection runs on B's channels, and re-rendering with the
    /// same instance keeps the ticks.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (!ReferenceEquals(_ticked, Device))
        {
            _ticked = Device;
            ClearSelection();
        }
    }

    /// <summary>
    /// A refused edit returns before the setter runs, so nothing changes and nothing is committed.
    /// Otherwise this one row is updated, OnAddressChanged is called on it, and the whole device is
    /// committed.
    /// </summary>
    private void Edit(ChannelNode edited, Action<ChannelNode> set)
    {
        if (Page.ConfigureEditRefused()) return;
        set(edited);
        edited.OnAddressChanged();
        Page.CommitTagEdit(Device);
    }

    /// <summary>
    /// The refusal check comes first, so a refused edit leaves every row untouched.
    /// TagMassEdit.Apply gets the device's channels, the edited row and the setter. The device is
    /// then committed once, however many rows the setter touched.
    /// </summary>
    private void Mass(ChannelNode edited, Action<ChannelNode> set)
    {
        if (Page.ConfigureEditRefused()) return;
        TagMassEdit.Apply(Device.Channels, edited, set);
        Page.CommitTagEdit(Device);
    }

    /// <summary>
    /// TrySetOpcUaType controls the follow-up: OnOpcUaTypeChanged runs only for rows where the set
    /// succeeded.
    /// </summary>
    private void MassType(ChannelNode edited, OpcUaDataType type)
        => Mass(edited, row => { if (row.TrySetOpcUaType(type)) row.OnOpcUaTypeChanged(); });

    /// <summary>
    /// Access, limit action and signal kind all go through Mass. Only access gets an explicit
    /// change notification; the other two rely on the Try setters, whose results are ignored.
    /// </summary>
    private void MassAccess(ChannelNode edited, TagAccessType access) => Mass(edited, row => { row.AccessType = access; row.OnAccessTypeChanged(); });
    private void MassLimitAction(ChannelNode edited, LimitAction action) => Mass(edited, row => row.TrySetLimitAction(action));
    private void MassSignalKind(ChannelNode edited, SimulatedSignalKind kind) => Mass(edited, row => row.TrySetSignalKind(kind));

    /// <summary>
    /// Acts on the channels of the current Device only.
    /// </summary>
    private void ClearSelection() => TagMassEdit.Clear(Device.Channels);

    /// <summary>
    /// Accessible label that names both the column and the row; for a column "Min" and a row named
    /// "T1", TagGrid_CellOfRowLabel is formatted with those two values.
    /// </summary>
    private string RowLabel(string column, ChannelNode row) => L["TagGrid_CellOfRowLabel", column, row.Name];

    /// <summary>
    /// Editor for double fields, with enabled checked per row. When it is false, only an empty div
    /// with the disabled-cell class is emitted; when it is true, the class value is null, which
    /// makes Blazor omit the attribute. Edits go through Mass, so they honor the refusal check and
    /// the commit. The aria label is the bare column text, not RowLabel.
    /// </summary>
    private RenderFragment NumCell(ChannelNode row, Func<ChannelNode, double> get, Action<ChannelNode, double> set, Func<ChannelNode, bool> enabled, string column) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", enabled(row) ? null : "disabled-cell");
        if (enabled(row))
        {
            builder.OpenComponent<NumberField<double>>(2);
            builder.AddAttribute(3, nameof(NumberField<>.Value), get(row));
            builder.AddAttribute(4, nameof(NumberField<>.ValueChanged),
                EventCallback.Factory.Create<double>(this, v => Mass(row, c => set(c, v))));
            builder.AddAttribute(5, nameof(NumberField<>.Disabled), !CanConfigure);
            builder.AddAttribute(6, nameof(NumberField<>.AriaLabel), column);
            builder.CloseComponent();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Same shape as NumCell, but the gate is always IsNumeric, and RowLabel gives each checkbox an
    /// aria label naming its row.
    /// </summary>
    private RenderFragment BoolCell(ChannelNode row, Func<ChannelNode, bool> get, Action<ChannelNode, bool> set, string column) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", row.IsNumeric ? null : "disabled-cell");
        if (row.IsNumeric)
        {
            builder.OpenComponent<Checkbox>(2);
            builder.AddAttribute(3, nameof(Checkbox.Value), get(row));
            builder.AddAttribute(4, nameof(Checkbox.Disabled), !CanConfigure);
            builder.AddAttribute(5, nameof(Checkbox.ValueChanged),
                EventCallback.Factory.Create<bool>(this, v => Mass(row, c => set(c, v))));
            builder.AddAttribute(6, nameof(Checkbox.AriaLabel), RowLabel(column, row));
            builder.CloseComponent();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Calibration toggle. StageEditBlockReason is asked once per cell render: a non-null reason
    /// both disables the checkbox and becomes its tooltip, while null enables it with no tooltip.
    /// Edits run through MassStageAsync, so neither CanConfigure nor ConfigureEditRefused is
    /// consulted here.
    /// </summary>
    private RenderFragment StageSwitchCell(ChannelNode row, Func<ChannelNode, bool> get, Action<ChannelNode, bool> set, string column) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", row.IsNumeric ? null : "disabled-cell");
        if (row.IsNumeric)
        {
            var blocked = Page.StageEditBlockReason(NumericTransformStage.Calibration);
            builder.OpenComponent<Checkbox>(2);
            builder.AddAttribute(3, nameof(Checkbox.Value), get(row));
            builder.AddAttribute(4, nameof(Checkbox.Disabled), blocked is not null);
            builder.AddAttribute(5, nameof(Checkbox.Tooltip), blocked);
            builder.AddAttribute(6, nameof(Checkbox.ValueChanged),
                EventCallback.Factory.Create<bool>(this, v => MassStageAsync(row, c => set(c, v))));
            builder.AddAttribute(7, nameof(Checkbox.AriaLabel), RowLabel(column, row));
            builder.CloseComponent();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Double-valued counterpart of StageSwitchCell for calibration factor and offset, with the
    /// same block-reason gating and per-row stage commits.
    /// </summary>
    private RenderFragment StageCell(ChannelNode row, Func<ChannelNode, double> get, Action<ChannelNode, double> set, string column) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", row.IsNumeric ? null : "disabled-cell");
        if (row.IsNumeric)
        {
            var blocked = Page.StageEditBlockReason(NumericTransformStage.Calibration);
            builder.OpenComponent<NumberField<double>>(2);
            builder.AddAttribute(3, nameof(NumberField<>.Value), get(row));
            builder.AddAttribute(4, nameof(NumberField<>.ValueChanged),
                EventCallback.Factory.Create<double>(this, v => MassStageAsync(row, c => set(c, v))));
            builder.AddAttribute(5, nameof(NumberField<>.Disabled), blocked is not null);
            builder.AddAttribute(6, nameof(NumberField<>.Tooltip), blocked);
            builder.AddAttribute(7, nameof(NumberField<>.AriaLabel), column);
            builder.CloseComponent();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Reached rows are collected before Apply runs, so the commit list comes from the state the
    /// user edited. Each reached row is then committed in turn and awaited, so stage commits never
    /// overlap. For example, three reached rows produce three sequential CommitStageEditAsync
    /// calls, in the order Reached returned them, and no device-level CommitTagEdit.
    /// </summary>
    private async Task MassStageAsync(ChannelNode edited, Action<ChannelNode> set)
    {
        var reached = TagMassEdit.Reached(Device.Channels, edited);
        TagMassEdit.Apply(Device.Channels, edited, set);
        foreach (var row in reached)
            await Page.CommitStageEditAsync(row, NumericTransformStage.Calibration);
    }

    /// <summary>
    /// Fixed range of 0 to 15 decimals, passed as double bounds to NumCellInt.
    /// </summary>
    private RenderFragment DecimalsCell(ChannelNode row, string column) => NumCellInt(row, c => c.Decimals, (c, v) => c.Decimals = v, c => c.IsNumeric, column, 0, 15);

    /// <summary>
    /// Int variant of NumCell. Optional Min and Max are forwarded as given and are null when the
    /// caller omits them.
    /// </summary>
    private RenderFragment NumCellInt(ChannelNode row, Func<ChannelNode, int> get, Action<ChannelNode, int> set, Func<ChannelNode, bool> enabled, string column,
        double? min = null, double? max = null) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", enabled(row) ? null : "disabled-cell");
        if (enabled(row))
        {
            builder.OpenComponent<NumberField<int>>(2);
            builder.AddAttribute(3, nameof(NumberField<>.Value), get(row));
            builder.AddAttribute(4, nameof(NumberField<>.ValueChanged),
                EventCallback.Factory.Create<int>(this, v => Mass(row, c => set(c, v))));
            builder.AddAttribute(5, nameof(NumberField<>.Min), min);
            builder.AddAttribute(6, nameof(NumberField<>.Max), max);
            builder.AddAttribute(7, nameof(NumberField<>.Disabled), !CanConfigure);
            builder.AddAttribute(8, nameof(NumberField<>.AriaLabel), column);
            builder.CloseComponent();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Nullable variant: the value and callback are int?, so a cleared field can be written through
    /// Mass as null; an empty placeholder is passed.
    /// </summary>
    private RenderFragment NumCellNullableInt(ChannelNode row, Func<ChannelNode, int?> get, Action<ChannelNode, int?> set, Func<ChannelNode, bool> enabled, string column) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", enabled(row) ? null : "disabled-cell");
        if (enabled(row))
        {
            builder.OpenComponent<NumberField<int?>>(2);
            builder.AddAttribute(3, nameof(NumberField<>.Value), get(row));
            builder.AddAttribute(4, nameof(NumberField<>.ValueChanged),
                EventCallback.Factory.Create<int?>(this, v => Mass(row, c => set(c, v))));
            builder.AddAttribute(5, nameof(NumberField<>.Placeholder), string.Empty);
            builder.AddAttribute(6, nameof(NumberField<>.Disabled), !CanConfigure);
            builder.AddAttribute(7, nameof(NumberField<>.AriaLabel), column);
            builder.CloseComponent();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Application-layer localizer, used for type group labels and for option display names through
    /// ConnectorOptionNames.
    /// </summary>
    [Inject] private IStringLocalizer<LayerStrings> LayerText { get; set; } = default!;
    /// <summary>
    /// Web-layer localizer. Its indexer results are cast to string wherever a parameter is typed as
    /// string.
    /// </summary>
    [Inject] private IStringLocalizer<Strings> L { get; set; } = default!;

    /// <summary>
    /// Glyph strings are built once from code points, shared by every grid instance, and passed as
    /// IconButton glyphs.
    /// </summary>
    private static readonly string OpenGlyph = char.ConvertFromUtf32(0xE48A);
    private static readonly string EnableGlyph = char.ConvertFromUtf32(0xEE5F);
    private static readonly string DisableGlyph = char.ConvertFromUtf32(0xF14F);
    private static readonly string DeleteGlyph = char.ConvertFromUtf32(0xE667);
}
