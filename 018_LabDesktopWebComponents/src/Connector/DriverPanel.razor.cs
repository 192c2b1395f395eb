/*
 * Renders the panel for one driver group of the connector page by building the render tree by
 * hand. It does not use markup. It takes one of three branches. Modbus RTU shows its serial lines.
 * MQTT shows its brokers. Every other kind shows devices, discovery scope forms, discovery results
 * and access cards. The panel keeps no state of its own. Every flag, reason text and list is read
 * from the `Page` and `Driver` parameters on each render. Every button, field and checkbox calls
 * back into `Page` or writes straight onto the bound item. Because the callbacks are created with
 * `this` as receiver, Blazor re-renders this panel after each of them runs.
 */
using System;
using System.Collections.Generic;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using ConnectorPage = Lab.Desktop.Web.Components.Pages.Connector;
using LayerConnectorStrings = Lab.Desktop.Application.Resources.ConnectorStrings;
using WebConnectorStrings = Lab.Desktop.Web.Resources.ConnectorStrings;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// Renders one driver group; it needs `Page` and `Driver` set before the first render, because
/// `BuildRenderTree` and every computed property read them without null checks.
/// </summary>
public class DriverPanel : ComponentBase
{
    /// <summary>
    /// The owning connector page; it supplies permissions, busy flags, reason texts, discovery
    /// state and every command the panel's buttons invoke.
    /// </summary>
    [Parameter, EditorRequired]
    public ConnectorPage Page { get; set; } = null!;

    /// <summary>
    /// The driver group shown; its kind flags (`IsModbusRtu`, `IsMqtt`, `Kind`) choose which branch
    /// of `BuildRenderTree` runs, and its collections feed the grids.
    /// </summary>
    [Parameter, EditorRequired]
    public DriverGroupNode Driver { get; set; } = null!;

    /// <summary>
    /// Whether this driver's discovery section renders the
    /// result list from <see cref="ConnectorPage.HasDiscovered"/>.
    /// </summary>
    private bool ShowsDiscoveryResults => Page.HasDiscovered && !Driver.IsModbusRtu && !Driver.IsMqtt;

    /// <summary>
    /// A header pill with a single 12px state dot coloured from the driver's overall health by
    /// `HealthDot`; all three header variants pass this same fragment.
    /// </summary>
    private RenderFragment HealthPills => pills =>
    {
        pills.OpenComponent<StateDot>(0);
        pills.AddComponentParameter(1, "State", HealthDot(Driver.Health));
        pills.AddComponentParameter(2, "Size", 12);
        pills.CloseComponent();
    };

    /// <summary>
    /// The serial-line heading and grid, kept as a fragment because two branches render it: the
    /// Modbus RTU branch always, and the general branch when `Driver.MixesLinesAndDevices` is true.
    /// Sequence numbers here start again at 0 because a fragment forms its own region in the render
    /// tree.
    /// </summary>
    private Microsoft.AspNetCore.Components.RenderFragment SerialLinesTable =>
        __builder2 =>
        {
            // Table heading row: the title and, for users who may configure the connector, the
            // add-line button.
            __builder2.OpenElement(0, "div");
            __builder2.AddAttribute(1, "class", "cn-table-head");
            __builder2.OpenElement(2, "span");
            __builder2.AddAttribute(3, "class", "cn-card-title");
            __builder2.AddContent(4, L["DriverPanel_SerialLinesTitle"].Value);
            __builder2.CloseElement();
            // Without configure rights the heading holds only the title, so read-only users get no
            // add button at all rather than a disabled one.
            if (Page.CanConfigureConnector)
            {
                __builder2.OpenComponent<Button>(5);
                // The add button is disabled if any one of three conditions holds: no line can be
                // added, a discovery is running, or engineering is locked. For example,
                // `CanAddSerialLine` true, `IsDiscovering` false and `EngineeringLocked` true
                // gives `false || false || true`, so the button stays disabled.
                __builder2.AddComponentParameter(6, "Disabled",
                    !Page.CanAddSerialLine ||
                    Page.IsDiscovering ||
                    Page.EngineeringLocked);
                __builder2.AddComponentParameter(7, "Tooltip", Page.SerialLineSituationReason);
                __builder2.AddComponentParameter(8, "OnClick",
                    EventCallback.Factory.Create(this, () => Page.AddSerialLineCommand()));
                // The button body is an add icon followed by its localized label.
                __builder2.AddComponentParameter(9, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<Icon>(0);
                    content.AddComponentParameter(1, "Glyph", AddGlyph);
                    content.AddComponentParameter(2, "Size", 16);
                    content.CloseComponent();
                    content.OpenElement(3, "span");
                    content.AddContent(4, L["Menu_AddLine"].Value);
                    content.CloseElement();
                }));
                __builder2.CloseComponent();
            }
            __builder2.CloseElement();

            // Grid of the driver's serial lines; selection state lives on `Page`, so marking a row
            // here uses the same `IsMarkedRow`/`MarkRow` pair as the broker and device grids.
            __builder2.OpenComponent<DataGrid<SerialLineNode>>(10);
            __builder2.AddComponentParameter(11, "Items", Driver.SerialLines);
            __builder2.AddComponentParameter(12, "EmptyText", L["DriverPanel_NoSerialLines"].Value);
            __builder2.AddComponentParameter(13, "IsRowSelected", new Func<SerialLineNode, bool>(row => Page.IsMarkedRow(row)));
            __builder2.AddComponentParameter(14, "OnRowSelected",
                EventCallback.Factory.Create<SerialLineNode>(this, row => Page.MarkRow(row)));
            // `as` gives null when the page's row to reveal is not a serial line (for example a
            // device), so this grid only scrolls to a row of its own type.
            __builder2.AddComponentParameter(15, "RevealRow", Page.RevealRow as SerialLineNode);
            // Five columns follow; their sequence numbers run on across the whole columns fragment
            // (0, 4, 9, 14, 18) rather than restarting per column.
            __builder2.AddComponentParameter(16, "Columns", (RenderFragment)(columns =>
            {
                columns.OpenComponent<DataColumn<SerialLineNode>>(0);
                columns.AddComponentParameter(1, "Header", L["DriverPanel_ColumnLine"].Value);
                columns.AddComponentParameter(2, "Width", "*");
                // The name cell shows the line name with the full name as hover title, plus an
                // error mark fed from the line's last error.
                columns.AddComponentParameter(3, "CellTemplate", (RenderFragment<SerialLineNode>)(context => cell =>
                {
                    cell.OpenElement(0, "span");
                    cell.AddAttribute(1, "class", "cn-name-cell");
                    cell.OpenElement(2, "span");
                    cell.AddAttribute(3, "class", "cn-name-text");
                    cell.AddAttribute(4, "title", context.Name);
                    cell.AddContent(5, context.Name);
                    cell.CloseElement();
                    cell.OpenComponent<ConnectorErrorMark>(6);
                    cell.AddComponentParameter(7, "Text", context.LastError);
                    cell.CloseComponent();
                    cell.CloseElement();
                }));
                columns.CloseComponent();

                // The physical tuple is shown as plain text in a monospace cell.
                columns.OpenComponent<DataColumn<SerialLineNode>>(4);
                columns.AddComponentParameter(5, "Header", L["DriverPanel_ColumnPhysicalTuple"].Value);
                columns.AddComponentParameter(6, "Width", "2fr");
                columns.AddComponentParameter(7, "CellClass", "mono");
                columns.AddComponentParameter(8, "TextSelector", new Func<SerialLineNode, string>(line => line.PhysicalTuple));
                columns.CloseComponent();

                columns.OpenComponent<DataColumn<SerialLineNode>>(9);
                columns.AddComponentParameter(10, "Header", L["Drivers_ColumnDevices"].Value);
                columns.AddComponentParameter(11, "Width", "86px");
                columns.AddComponentParameter(12, "AlignEnd", true);
                // The count of devices on the line, formatted with the current culture and
                // right-aligned.
                columns.AddComponentParameter(13, "TextSelector", new Func<SerialLineNode, string>(line => line.Devices.Count.ToString()));
                columns.CloseComponent();

                columns.OpenComponent<DataColumn<SerialLineNode>>(14);
                columns.AddComponentParameter(15, "Header", L["DriverPanel_ColumnState"].Value);
                columns.AddComponentParameter(16, "Width", "180px");
                // State cell: an 8px dot from `HealthDot` and the line's own health summary text,
                // localized through the application-layer strings.
                columns.AddComponentParameter(17, "CellTemplate", (RenderFragment<SerialLineNode>)(context => cell =>
                {
                    cell.OpenElement(0, "span");
                    cell.AddAttribute(1, "style", "display:inline-flex;align-items:center;gap:var(--space-2)");
                    cell.OpenComponent<StateDot>(2);
                    cell.AddComponentParameter(3, "State", HealthDot(context.Health));
                    cell.AddComponentParameter(4, "Size", 8);
                    cell.CloseComponent();
                    cell.OpenElement(5, "span");
                    cell.AddContent(6, context.HealthSummary(LayerText));
                    cell.CloseElement();
                    cell.CloseElement();
                }));
                columns.CloseComponent();

                columns.OpenComponent<DataColumn<SerialLineNode>>(18);
                columns.AddComponentParameter(19, "Header", "");
                // The actions column is wide enough for four buttons with configure rights and for
                // the open button alone without them.
                columns.AddComponentParameter(20, "Width", Page.CanConfigureConnector ? "150px" : "52px");
                columns.AddComponentParameter(21, "CellTemplate", (RenderFragment<SerialLineNode>)(context => cell =>
                {
                    cell.OpenElement(0, "div");
                    cell.AddAttribute(1, "class", "ui-grid-actions");
                    cell.OpenComponent<IconButton>(2);
                    cell.AddComponentParameter(3, "Glyph", OpenGlyph);
                    // When `Page.ScanRowReason` is set it replaces the tooltip of every row
                    // button, so the user sees why the row is blocked; otherwise the normal label
                    // or hint shows.
                    cell.AddComponentParameter(4, "Tooltip", Page.ScanRowReason ?? L["Grid_Open"].Value);
                    // Opening a row is blocked only while a discovery runs; it is offered even
                    // without configure rights.
                    cell.AddComponentParameter(5, "Disabled", Page.IsDiscovering);
                    cell.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create(this, () => Page.OpenSerialLineRow(context)));
                    cell.CloseComponent();
                    // Enable, disable and delete exist only for users who may configure the
                    // connector.
                    if (Page.CanConfigureConnector)
                    {
                        cell.OpenComponent<IconButton>(7);
                        cell.AddComponentParameter(8, "Glyph", EnableGlyph);
                        cell.AddComponentParameter(9, "Tooltip", Page.ScanRowReason ?? ConnectorPage.LineEnableHint(context, Page.Text));
                        // Enabling needs the line to allow it and to be valid, and no discovery
                        // running; for example a line with `CanEnable` true but `IsValid` false
                        // stays disabled.
                        cell.AddComponentParameter(10, "Disabled", !context.CanEnable || !context.IsValid || Page.IsDiscovering);
                        cell.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create(this, () => Page.EnableSerialLineRowCommand(context)));
                        cell.CloseComponent();
                        cell.OpenComponent<IconButton>(12);
                        cell.AddComponentParameter(13, "Glyph", DisableGlyph);
                        cell.AddComponentParameter(14, "Tooltip", Page.ScanRowReason ?? ConnectorPage.LineDisableHint(context, Page.Text));
                        // Disabling checks only `CanDisable` and the discovery flag; validity is
                        // not part of this condition.
                        cell.AddComponentParameter(15, "Disabled", !context.CanDisable || Page.IsDiscovering);
                        cell.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create(this, () => Page.DisableSerialLineRowCommand(context)));
                        cell.CloseComponent();
                        cell.OpenComponent<IconButton>(17);
                        cell.AddComponentParameter(18, "Glyph", DeleteGlyph);
                        // Delete is styled as a danger action and is blocked only while
                        // discovering.
                        cell.AddComponentParameter(19, "Tooltip", Page.ScanRowReason ?? L["Menu_Delete"].Value);
                        cell.AddComponentParameter(20, "Danger", true);
                        cell.AddComponentParameter(21, "Disabled", Page.IsDiscovering);
                        cell.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create(this, () => Page.DeleteSerialLineRowCommand(context)));
                        cell.CloseComponent();
                    }
                    cell.CloseElement();
                }));
                columns.CloseComponent();
            }));
            __builder2.CloseComponent();
        };

    /// <summary>
    /// Localizer for the application-layer connector strings; it is handed to node methods such as
    /// `HealthSummary`, `ErrorSummary` and `StateText` so that they can phrase their own text.
    /// </summary>
    [Inject]
    private IStringLocalizer<LayerConnectorStrings> LayerText { get; set; } = null!;

    /// <summary>
    /// Localizer for the web-layer connector strings used for titles, labels and button text in
    /// this panel.
    /// </summary>
    [Inject]
    private IStringLocalizer<WebConnectorStrings> L { get; set; } = null!;

    /// <summary>
    /// Icon glyphs, each a single character built from a code point and passed to `Icon` and
    /// `IconButton`. They are computed once per type because they are static.
    /// </summary>
    private static readonly string AddGlyph = char.ConvertFromUtf32(0xE10D);
    private static readonly string DiscoverGlyph = char.ConvertFromUtf32(0xEFA3);
    private static readonly string DismissGlyph = char.ConvertFromUtf32(0xE6CB);
    private static readonly string RefreshGlyph = char.ConvertFromUtf32(0xE16F);
    private static readonly string OpenGlyph = char.ConvertFromUtf32(0xE48A);
    private static readonly string EnableGlyph = char.ConvertFromUtf32(0xEE5F);
    private static readonly string DisableGlyph = char.ConvertFromUtf32(0xF14F);
    private static readonly string DeleteGlyph = char.ConvertFromUtf32(0xE667);
    /// <summary>
    /// Minimum widths for the device grid's endpoint and last-error columns; they are internal, so
    /// other code in the assembly can reuse them.
    /// </summary>
    internal const string EndpointMinWidth = "330px";
    internal const string LastErrorMinWidth = "160px";

    /// <summary>
    /// The header subtitle. A missing driver always gets the missing text, whatever the user's
    /// rights. Otherwise, without configure rights it is the read-only text, and with them the
    /// first matching kind test wins in the order written, ending with the generic subtitle. For
    /// example, a present Matter driver with configure rights yields `DriverPanel_SubMatter`. The
    /// localized strings convert to `string` implicitly.
    /// </summary>
    private string Sub => !Driver.IsDriverMissing
        ? !Page.CanConfigureConnector
            ? L["DriverPanel_SubReadOnly"]
            : Driver.Kind == DriverKind.Matter
                ? L["DriverPanel_SubMatter"]
                : Driver.IsGenericSerialTcp ? L["DriverPanel_GenericSub"]
                : Driver.IsScpi ? L["DriverPanel_ScpiSub"]
                : Driver.IsOmron ? L["DriverPanel_OmronSub"]
                : Driver.Kind == DriverKind.File ? L["DriverPanel_FileSub"]
                : Driver.Kind == DriverKind.Database ? L["DriverPanel_DatabaseSub"]
                : L["DriverPanel_Sub"]
        : L["DriverPanel_SubMissing"];

    /// <summary>
    /// Builds the panel in one pass. The outer div wraps exactly one of the three branches, and
    /// each branch decides from the current `Page` and `Driver` state which cards appear.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Adds the fill class only when discovery results will be shown; for example, when results
        // exist but the driver is MQTT, `ShowsDiscoveryResults` is false and the class is just
        // `cn-panel`, because concatenating null adds nothing.
        builder.AddAttribute(1, "class", "cn-panel" + (ShowsDiscoveryResults ? " cn-panel-fill" : null));
        // The Modbus RTU branch shows a fixed subtitle, the error summary and the serial-line
        // table. It has no missing-driver banner, device grid or discovery section.
        if (Driver.IsModbusRtu)
        {
            builder.OpenComponent<PanelHeader>(2);
            builder.AddComponentParameter(3, "Glyph", Driver.Glyph);
            builder.AddComponentParameter(4, "Title", Driver.Header());
            builder.AddComponentParameter(5, "Sub", L["DriverPanel_RtuSub"].Value);
            builder.AddComponentParameter(6, "Pills", HealthPills);
            builder.CloseComponent();
            // The driver's error summary sentences come from the driver node, phrased with the
            // application-layer strings.
            builder.OpenComponent<ConnectorErrorSummaryLines>(7);
            builder.AddComponentParameter(8, "Sentences", Driver.ErrorSummary(LayerText));
            builder.CloseComponent();
            builder.AddContent(9, SerialLinesTable);
        }
        else if (Driver.IsMqtt)
        {
            // MQTT branch: header, optional missing-driver banner, error summary, broker grid and,
            // for a present driver, the TLS certificate card.
            builder.OpenComponent<PanelHeader>(10);
            builder.AddComponentParameter(11, "Glyph", Driver.Glyph);
            builder.AddComponentParameter(12, "Title", Driver.Header());
            builder.AddComponentParameter(13, "Sub", L["DriverPanel_MqttSub"].Value);
            builder.AddComponentParameter(14, "Pills", HealthPills);
            builder.CloseComponent();
            // A caution banner shown above everything else in this branch whenever the driver is
            // missing.
            if (Driver.IsDriverMissing)
            {
                builder.OpenComponent<Banner>(15);
                builder.AddComponentParameter(16, "Severity", Banner.BannerSeverity.Caution);
                builder.AddComponentParameter(17, "Title", L["DriverPanel_MissingTitle"].Value);
                builder.AddComponentParameter(18, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(0, L["DriverPanel_MissingCopy"].Value)));
                builder.CloseComponent();
            }
            builder.OpenComponent<ConnectorErrorSummaryLines>(19);
            builder.AddComponentParameter(20, "Sentences", Driver.ErrorSummary(LayerText));
            builder.CloseComponent();

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "cn-table-head");
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "cn-card-title");
            builder.AddContent(25, L["DriverPanel_BrokersTitle"].Value);
            builder.CloseElement();
            if (Page.CanConfigureConnector)
            {
                builder.OpenComponent<Button>(26);
                // Adding a broker is also blocked when the driver is missing, on top of the
                // capacity, discovery and engineering-lock checks.
                builder.AddComponentParameter(27, "Disabled",
                    !Page.CanAddMqttBroker || Page.IsDiscovering || Page.EngineeringLocked || Driver.IsDriverMissing);
                // The tooltip explains the missing driver first; only for a present driver does
                // the page's broker situation text show.
                builder.AddComponentParameter(28, "Tooltip", Driver.IsDriverMissing
                    ? ConnectorDriverText.MissingNotice(LayerText)
                    : Page.MqttBrokerSituationReason);
                builder.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create(this, () => Page.AddMqttBrokerCommand()));
                builder.AddComponentParameter(30, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<Icon>(0);
                    content.AddComponentParameter(1, "Glyph", AddGlyph);
                    content.AddComponentParameter(2, "Size", 16);
                    content.CloseComponent();
                    content.OpenElement(3, "span");
                    content.AddContent(4, L["Menu_AddBroker"].Value);
                    content.CloseElement();
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();

            // The broker grid follows the same selection and reveal pattern as the serial-line
            // grid, using `Page.IsMarkedRow` and `Page.MarkRow`, with the reveal target cast to
            // `MqttBrokerNode`.
            builder.OpenComponent<DataGrid<MqttBrokerNode>>(31);
            builder.AddComponentParameter(32, "Items", Driver.MqttBrokers);
            builder.AddComponentParameter(33, "EmptyText", L["DriverPanel_NoBrokers"].Value);
            builder.AddComponentParameter(34, "IsRowSelected", new Func<MqttBrokerNode, bool>(row => Page.IsMarkedRow(row)));
            builder.AddComponentParameter(35, "OnRowSelected",
                EventCallback.Factory.Create<MqttBrokerNode>(this, row => Page.MarkRow(row)));
            builder.AddComponentParameter(36, "RevealRow", Page.RevealRow as MqttBrokerNode);
            builder.AddComponentParameter(37, "Columns", (RenderFragment)(columns =>
            {
                columns.OpenComponent<DataColumn<MqttBrokerNode>>(0);
                columns.AddComponentParameter(1, "Header", L["DriverPanel_ColumnBroker"].Value);
                columns.AddComponentParameter(2, "Width", "*");
                columns.AddComponentParameter(3, "CellTemplate", (RenderFragment<MqttBrokerNode>)(context => cell =>
                {
                    cell.OpenElement(0, "span");
                    cell.AddAttribute(1, "class", "cn-name-cell");
                    cell.OpenElement(2, "span");
                    cell.AddAttribute(3, "class", "cn-name-text");
                    cell.AddAttribute(4, "title", context.Name);
                    cell.AddContent(5, context.Name);
                    cell.CloseElement();
                    cell.OpenComponent<ConnectorErrorMark>(6);
                    cell.AddComponentParameter(7, "Text", context.LastError);
                    cell.CloseComponent();
                    cell.CloseElement();
                }));
                columns.CloseComponent();

                columns.OpenComponent<DataColumn<MqttBrokerNode>>(4);
                columns.AddComponentParameter(5, "Header", L["DriverPanel_ColumnBrokerAddress"].Value);
                columns.AddComponentParameter(6, "Width", "2fr");
                columns.AddComponentParameter(7, "CellClass", "mono");
                // The broker address is shown as plain monospace text.
                columns.AddComponentParameter(8, "TextSelector", new Func<MqttBrokerNode, string>(broker => broker.Address));
                columns.CloseComponent();

                columns.OpenComponent<DataColumn<MqttBrokerNode>>(9);
                columns.AddComponentParameter(10, "Header", L["Drivers_ColumnDevices"].Value);
                columns.AddComponentParameter(11, "Width", "86px");
                columns.AddComponentParameter(12, "AlignEnd", true);
                columns.AddComponentParameter(13, "TextSelector", new Func<MqttBrokerNode, string>(broker => broker.Devices.Count.ToString()));
                columns.CloseComponent();

                columns.OpenComponent<DataColumn<MqttBrokerNode>>(14);
                columns.AddComponentParameter(15, "Header", L["DriverPanel_ColumnState"].Value);
                columns.AddComponentParameter(16, "Width", "180px");
                columns.AddComponentParameter(17, "CellTemplate", (RenderFragment<MqttBrokerNode>)(context => cell =>
                {
                    cell.OpenElement(0, "span");
                    cell.AddAttribute(1, "style", "display:inline-flex;align-items:center;gap:var(--space-2)");
                    cell.OpenComponent<StateDot>(2);
                    cell.AddComponentParameter(3, "State", HealthDot(context.Health));
                    cell.AddComponentParameter(4, "Size", 8);
                    cell.CloseComponent();
                    cell.OpenElement(5, "span");
                    cell.AddContent(6, context.HealthSummary(LayerText));
                    cell.CloseElement();
                    cell.CloseElement();
                }));
                columns.CloseComponent();

                columns.OpenComponent<DataColumn<MqttBrokerNode>>(18);
                columns.AddComponentParameter(19, "Header", "");
                columns.AddComponentParameter(20, "Width", Page.CanConfigureConnector ? "150px" : "52px");
                columns.AddComponentParameter(21, "CellTemplate", (RenderFragment<MqttBrokerNode>)(context => cell =>
                {
                    cell.OpenElement(0, "div");
                    cell.AddAttribute(1, "class", "ui-grid-actions");
                    cell.OpenComponent<IconButton>(2);
                    cell.AddComponentParameter(3, "Glyph", OpenGlyph);
                    // As in the serial-line grid, a scan reason overrides every button tooltip in
                    // the row.
                    cell.AddComponentParameter(4, "Tooltip", Page.ScanRowReason ?? L["Grid_Open"].Value);
                    cell.AddComponentParameter(5, "Disabled", Page.IsDiscovering);
                    cell.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create(this, () => Page.OpenMqttBrokerRow(context)));
                    cell.CloseComponent();
                    if (Page.CanConfigureConnector)
                    {
                        cell.OpenComponent<IconButton>(7);
                        cell.AddComponentParameter(8, "Glyph", EnableGlyph);
                        // The enable and disable hints for a broker come from static helpers on
                        // the page that take the row and the page's text source.
                        cell.AddComponentParameter(9, "Tooltip", Page.ScanRowReason ?? ConnectorPage.BrokerEnableHint(context, Page.Text));
                        cell.AddComponentParameter(10, "Disabled", !context.CanEnable || !context.IsValid || Page.IsDiscovering);
                        cell.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create(this, () => Page.EnableMqttBrokerRowCommand(context)));
                        cell.CloseComponent();
                        cell.OpenComponent<IconButton>(12);
                        cell.AddComponentParameter(13, "Glyph", DisableGlyph);
                        cell.AddComponentParameter(14, "Tooltip", Page.ScanRowReason ?? ConnectorPage.BrokerDisableHint(context, Page.Text));
                        cell.AddComponentParameter(15, "Disabled", !context.CanDisable || Page.IsDiscovering);
                        cell.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create(this, () => Page.DisableMqttBrokerRowCommand(context)));
                        cell.CloseComponent();
                        cell.OpenComponent<IconButton>(17);
                        cell.AddComponentParameter(18, "Glyph", DeleteGlyph);
                        // The tooltip falls through three levels: the scan reason first, then the
                        // reason this broker cannot be deleted from this station, then the plain
                        // delete label.
                        cell.AddComponentParameter(19, "Tooltip",
                            Page.ScanRowReason ?? Page.ThisStationDeleteReason(context) ?? L["Menu_Delete"].Value);
                        cell.AddComponentParameter(20, "Danger", true);
                        // Delete is disabled while discovering or whenever
                        // `ThisStationDeleteReason` returns a reason. It is evaluated separately
                        // here and in the tooltip above, so both calls must agree for the tooltip
                        // to match the button state.
                        cell.AddComponentParameter(21, "Disabled", Page.IsDiscovering || Page.ThisStationDeleteReason(context) != null);
                        cell.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create(this, () => Page.DeleteMqttBrokerRowCommand(context)));
                        cell.CloseComponent();
                    }
                    cell.CloseElement();
                }));
                columns.CloseComponent();
            }));
            builder.CloseComponent();
            // The broker's TLS certificates wait for approval on this card, as in the general branch.
            if (!Driver.IsDriverMissing)
            {
                // Uses sequence numbers 266–268, the same as the TLS card in the general branch;
                // only one branch runs per render, so they never appear together.
                builder.OpenComponent<TlsEquipmentAccessCard>(266);
                builder.AddComponentParameter(267, "Page", Page);
                builder.AddComponentParameter(268, "Driver", Driver.Kind);
                builder.CloseComponent();
            }
        }
        else
        {
            // The general branch serves every other kind. The order below is header, banners,
            // error summary, kind-specific cards, discovery scope, progress, the device grid,
            // discovery results, then access cards.
            builder.OpenComponent<PanelHeader>(40);
            builder.AddComponentParameter(41, "Glyph", Driver.Glyph);
            builder.AddComponentParameter(42, "Title", Driver.Header());
            // Uses the computed `Sub`, which chooses the subtitle from the driver kind, its
            // missing state and the user's rights.
            builder.AddComponentParameter(43, "Sub", Sub);
            builder.AddComponentParameter(44, "Pills", HealthPills);
            builder.CloseComponent();

            // The missing-driver banner and the missing-prerequisite banner exclude each other: a
            // missing driver never gets the prerequisite check.
            if (Driver.IsDriverMissing)
            {
                builder.OpenComponent<Banner>(45);
                builder.AddComponentParameter(46, "Severity", Banner.BannerSeverity.Caution);
                builder.AddComponentParameter(47, "Title", L["DriverPanel_MissingTitle"].Value);
                builder.AddComponentParameter(48, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(0, L["DriverPanel_MissingCopy"].Value)));
                builder.CloseComponent();
            }
            else if (Page.ConnectorWorkspace.MissingPrerequisite(Driver) is { } prerequisite)
            {
                // Shown only when the workspace reports a prerequisite for this driver; the
                // property pattern above binds it only when it is not null.
                builder.OpenComponent<MissingPrerequisiteBanner>(49);
                builder.AddComponentParameter(50, "Prerequisite", prerequisite);
                builder.AddComponentParameter(51, "ForDriver", true);
                builder.CloseComponent();
            }

            builder.OpenComponent<ConnectorErrorSummaryLines>(52);
            builder.AddComponentParameter(53, "Sentences", Driver.ErrorSummary(LayerText));
            builder.CloseComponent();

            // The Matter pairing panel needs both a Matter driver and the page's pairing flag.
            if (Driver.Kind == DriverKind.Matter && Page.ShowMatterPairing)
            {
                builder.OpenComponent<MatterPairingPanel>(54);
                builder.AddComponentParameter(55, "Page", Page);
                builder.CloseComponent();
            }

            // The Matter networks card is for users who may configure the connector and is gated
            // on `Driver.IsMatter`, a different property from the `Kind` test above.
            if (Driver.IsMatter && Page.CanConfigureConnector)
            {
                builder.OpenComponent<MatterNetworksCard>(56);
                builder.AddComponentParameter(57, "Page", Page);
                builder.AddComponentParameter(58, "Driver", Driver);
                builder.CloseComponent();
            }

            // Drivers that mix lines and devices show the same serial-line table as the RTU
            // branch, above their devices.
            if (Driver.MixesLinesAndDevices)
            {
                builder.AddContent(59, SerialLinesTable);
            }

            // The certificate card exists only for LoRaWAN when the page knows the certificate's
            // expiry; the pattern both checks for a value and binds it as `validUntil`.
            if (Driver.Kind == DriverKind.LoRaWan && Page.LoRaWanCertificateValidUntil is DateTime validUntil)
            {
                // When the certificate was replaced, a caution banner names the file; a null file
                // name is passed as an empty string so formatting the message still works.
                if (Page.LoRaWanCertificateWasReplaced)
                {
                    builder.OpenComponent<Banner>(60);
                    builder.AddComponentParameter(61, "Severity", Banner.BannerSeverity.Caution);
                    builder.AddComponentParameter(62, "Title", L["LoRaWan_CertificateReplacedTitle"].Value);
                    builder.AddComponentParameter(63, "ChildContent", (RenderFragment)(content =>
                        content.AddContent(0, L["LoRaWan_CertificateReplacedCopy", Page.LoRaWanCertificateFileName ?? string.Empty].Value)));
                    builder.CloseComponent();
                }
                // Certificate card: a read-only "valid until" field and, when a path is known, a
                // line for the file to install.
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "cn-card");
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "cn-card-title");
                builder.AddContent(68, L["LoRaWan_CertificateTitle"].Value);
                builder.CloseElement();
                builder.OpenElement(69, "div");
                builder.AddAttribute(70, "class", "cn-wrap");
                builder.OpenElement(71, "div");
                builder.AddAttribute(72, "class", "ui-field-stack");
                builder.OpenElement(73, "span");
                builder.AddAttribute(74, "class", "cn-field-label");
                builder.AddContent(75, L["LoRaWan_ValidUntil"].Value);
                builder.CloseElement();
                builder.OpenElement(76, "div");
                builder.AddAttribute(77, "class", "field-value cn-readout");
                // The "d" format gives the short date pattern of the current culture.
                builder.AddContent(78, validUntil.ToString("d"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                // The file line is omitted when the page has no certificate path.
                if (Page.LoRaWanCertificatePath is string certificatePath)
                {
                    builder.OpenComponent<StationFileLine>(79);
                    builder.AddComponentParameter(80, "Path", certificatePath);
                    builder.AddComponentParameter(81, "Label", L["LoRaWan_FileToInstall"].Value);
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }

            // Free-text target setup for drivers that offer discovery, built from the driver's own
            // target hint.
            if (Driver.ShowDiscover)
            {
                // A null hint means the driver takes no free-text target, so no setup block is
                // drawn.
                var targetHint = Driver.DiscoveryTargetHint(LayerText);
                // Siemens discovery is excluded here because it draws its own scope component
                // further down; read-only users never see the target field.
                if (targetHint != null && Page.CanConfigureConnector && !Page.IsSiemensDiscovery)
                {
                    builder.OpenElement(82, "div");
                    builder.AddAttribute(83, "class", "cn-discovery-setup");
                    builder.AddAttribute(84, "aria-label", L["Scan_ScopeLabelFor", Driver.Name].Value);
                    builder.OpenElement(85, "div");
                    builder.AddAttribute(86, "class", "cn-discovery-setup-head");
                    builder.OpenElement(87, "span");
                    builder.AddAttribute(88, "class", "cn-card-title");
                    builder.AddContent(89, L["Scan_ScopeTitle"].Value);
                    builder.CloseElement();
                    builder.OpenElement(90, "span");
                    builder.AddContent(91, DriverGroupNode.DiscoverToolTip(LayerText));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(92, "div");
                    builder.AddAttribute(93, "class", "cn-wrap");
                    builder.OpenElement(94, "div");
                    builder.AddAttribute(95, "class", "ui-field-stack cn-discovery-target-field");
                    builder.OpenComponent<LabelledField>(96);
                    builder.AddComponentParameter(97, "Label", targetHint);
                    builder.AddComponentParameter(98, "LabelClass", "cn-field-label");
                    builder.AddComponentParameter(99, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<TextField>(0);
                        // A null target shows as an empty field; edits are written straight to
                        // `Page.DiscoveryTarget`.
                        field.AddComponentParameter(1, "Value", Page.DiscoveryTarget ?? string.Empty);
                        field.AddComponentParameter(2, "ValueChanged",
                            EventCallback.Factory.Create<string>(this, v => Page.DiscoveryTarget = v));
                        field.AddComponentParameter(3, "Placeholder", targetHint);
                        // With commit-on-blur the target is written back when the field loses
                        // focus rather than on each keystroke, as far as `TextField` implements
                        // that flag.
                        field.AddComponentParameter(4, "CommitOnBlur", true);
                        field.AddComponentParameter(5, "Disabled", Page.IsDiscovering);
                        field.CloseComponent();
                    }));
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                    // The page's refusal text for the target is shown under the field whenever it
                    // is not null.
                    if (Page.DiscoveryTargetRefusal is string refusal)
                    {
                        builder.OpenElement(100, "div");
                        // With an error the class becomes `cn-discovery-budget error`; without one
                        // it is `cn-discovery-budget ` with a trailing space, since the null
                        // concatenates to nothing.
                        builder.AddAttribute(101, "class", "cn-discovery-budget " + (Page.ScanScopeNoteIsError ? "error" : null));
                        // An error note is announced as an alert and any other note as a polite
                        // status.
                        builder.AddAttribute(102, "role", Page.ScanScopeNoteIsError ? "alert" : "status");
                        builder.AddContent(103, refusal);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
            }

            // SNMP, file and database discovery each have their own scope component, and every one
            // of them needs configure rights.
            if (Page.IsSnmpDiscovery && Page.CanConfigureConnector)
            {
                builder.OpenComponent<SnmpScanScope>(104);
                builder.AddComponentParameter(105, "Page", Page);
                builder.CloseComponent();
            }

            // The Siemens scope also needs `Driver.ShowDiscover`, unlike the other scope
            // components.
            if (Page.IsSiemensDiscovery && Driver.ShowDiscover && Page.CanConfigureConnector)
            {
                builder.OpenComponent<SiemensScanScope>(106);
                builder.AddComponentParameter(107, "Page", Page);
                builder.CloseComponent();
            }

            if (Page.IsFileDiscovery && Page.CanConfigureConnector)
            {
                builder.OpenComponent<FileScanScope>(108);
                builder.AddComponentParameter(109, "Page", Page);
                builder.CloseComponent();
            }

            if (Page.IsDatabaseDiscovery && Page.CanConfigureConnector)
            {
                builder.OpenComponent<DatabaseScanScope>(110);
                builder.AddComponentParameter(111, "Page", Page);
                builder.CloseComponent();
            }

            // Modbus TCP scope is built inline: host, port, unit IDs, framing and minimum
            // transaction interval, each bound directly to a property on the page.
            if (Page.IsModbusTcpDiscovery && Page.CanConfigureConnector)
            {
                builder.OpenElement(112, "div");
                builder.AddAttribute(113, "class", "cn-discovery-setup");
                builder.AddAttribute(114, "aria-label", L["Scan_ModbusTcpScopeLabel"].Value);
                builder.OpenElement(115, "div");
                builder.AddAttribute(116, "class", "cn-discovery-setup-head");
                builder.OpenElement(117, "span");
                builder.AddAttribute(118, "class", "cn-card-title");
                builder.AddContent(119, L["Scan_ScopeTitle"].Value);
                builder.CloseElement();
                builder.OpenElement(120, "span");
                builder.AddContent(121, L["Scan_ModbusTcpScopeHint"].Value);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(122, "div");
                builder.AddAttribute(123, "class", "cn-wrap");

                builder.OpenElement(124, "div");
                builder.AddAttribute(125, "class", "ui-field-stack cn-discovery-target-field");
                builder.OpenComponent<LabelledField>(126);
                builder.AddComponentParameter(127, "Label", L["Scan_HostLabel"].Value);
                builder.AddComponentParameter(128, "LabelClass", "cn-field-label");
                builder.AddComponentParameter(129, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<TextField>(0);
                    // The host shares `Page.DiscoveryTarget` with the generic target field above.
                    field.AddComponentParameter(1, "Value", Page.DiscoveryTarget ?? string.Empty);
                    field.AddComponentParameter(2, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, v => Page.DiscoveryTarget = v));
                    field.AddComponentParameter(3, "Placeholder", L["Scan_HostPlaceholder"].Value);
                    field.AddComponentParameter(4, "Tooltip", L["Scan_HostTooltip"].Value);
                    field.AddComponentParameter(5, "Disabled", Page.IsDiscovering);
                    field.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(130, "div");
                builder.AddAttribute(131, "class", "ui-field-stack");
                builder.OpenComponent<LabelledField>(132);
                builder.AddComponentParameter(133, "Label", L["Scan_PortLabel"].Value);
                builder.AddComponentParameter(134, "LabelClass", "cn-field-label");
                builder.AddComponentParameter(135, "ChildContent", (RenderFragment)(field =>
                {
                    // Port is an integer field; each change writes `Page.ModbusTcpPort` directly.
                    field.OpenComponent<NumberField<int>>(0);
                    field.AddComponentParameter(1, "Class", "w-90");
                    field.AddComponentParameter(2, "Value", Page.ModbusTcpPort);
                    field.AddComponentParameter(3, "ValueChanged",
                        EventCallback.Factory.Create<int>(this, v => Page.ModbusTcpPort = v));
                    field.AddComponentParameter(4, "Disabled", Page.IsDiscovering);
                    field.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(136, "div");
                builder.AddAttribute(137, "class", "ui-field-stack cn-discovery-units-field");
                builder.OpenComponent<LabelledField>(138);
                builder.AddComponentParameter(139, "Label", L["Scan_UnitIdsLabel"].Value);
                builder.AddComponentParameter(140, "LabelClass", "cn-field-label");
                builder.AddComponentParameter(141, "ChildContent", (RenderFragment)(field =>
                {
                    // The unit IDs are kept as raw text on the page; the placeholder shows the
                    // expected form of single IDs and dash ranges separated by commas.
                    field.OpenComponent<TextField>(0);
                    field.AddComponentParameter(1, "Value", Page.ModbusTcpUnitIds);
                    field.AddComponentParameter(2, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, v => Page.ModbusTcpUnitIds = v));
                    field.AddComponentParameter(3, "Placeholder", "1, 3, 8-16");
                    field.AddComponentParameter(4, "Tooltip", L["Scan_UnitIdsTooltip"].Value);
                    field.AddComponentParameter(5, "Disabled", Page.IsDiscovering);
                    field.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(142, "div");
                builder.AddAttribute(143, "class", "ui-field-stack");
                builder.OpenComponent<LabelledField>(144);
                builder.AddComponentParameter(145, "Label", L["Scan_FramingLabel"].Value);
                builder.AddComponentParameter(146, "LabelClass", "cn-field-label");
                builder.AddComponentParameter(147, "ChildContent", (RenderFragment)(field =>
                {
                    // Framing picker in which the enum value is both item and value; display names
                    // and per-option hints come from `DeviceNode` helpers localized with the
                    // application-layer strings.
                    field.OpenComponent<ComboBox<ModbusTcpFraming, ModbusTcpFraming>>(0);
                    field.AddComponentParameter(1, "Class", "w-110");
                    field.AddComponentParameter(2, "Items", DeviceNode.Framings);
                    field.AddComponentParameter(3, "DisplaySelector",
                        new Func<ModbusTcpFraming, string>(framing => DeviceNode.FramingName(framing, LayerText)));
                    field.AddComponentParameter(4, "ValueSelector",
                        new Func<ModbusTcpFraming, ModbusTcpFraming>(framing => framing));
                    field.AddComponentParameter(5, "OptionTooltip",
                        new Func<ModbusTcpFraming, string>(framing => DeviceNode.FramingHint(framing, LayerText)));
                    field.AddComponentParameter(6, "Title", L["Scan_FramingTooltip"].Value);
                    field.AddComponentParameter(7, "Value", Page.ModbusTcpFraming);
                    field.AddComponentParameter(8, "ValueChanged",
                        EventCallback.Factory.Create<ModbusTcpFraming>(this, v => Page.ModbusTcpFraming = v));
                    field.AddComponentParameter(9, "Disabled", Page.IsDiscovering);
                    field.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(148, "div");
                builder.AddAttribute(149, "class", "ui-field-stack cn-compatibility-field");
                builder.OpenComponent<LabelledField>(150);
                builder.AddComponentParameter(151, "Label", L["Scan_IntervalLabel"].Value);
                builder.AddComponentParameter(152, "LabelClass", "cn-field-label");
                builder.AddComponentParameter(153, "ChildContent", (RenderFragment)(field =>
                {
                    // Minimum gap between Modbus transactions in milliseconds, passed to the field
                    // with bounds 0 to 1000.
                    field.OpenComponent<NumberField<int>>(0);
                    field.AddComponentParameter(1, "Class", "w-120");
                    field.AddComponentParameter(2, "Value", Page.ModbusTcpMinimumTransactionIntervalMs);
                    field.AddComponentParameter(3, "ValueChanged",
                        EventCallback.Factory.Create<int>(this, v => Page.ModbusTcpMinimumTransactionIntervalMs = v));
                    field.AddComponentParameter(4, "Min", (double?)0d);
                    field.AddComponentParameter(5, "Max", (double?)1000d);
                    field.AddComponentParameter(6, "Tooltip", L["Scan_IntervalTooltip"].Value);
                    field.AddComponentParameter(7, "Disabled", Page.IsDiscovering);
                    field.CloseComponent();
                }));
                builder.CloseComponent();
                builder.OpenElement(154, "span");
                builder.AddAttribute(155, "class", "cn-compatibility-note");
                builder.AddContent(156, L["Scan_IntervalNote"].Value);
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();

                // The page's configuration message is shown only when it is not null.
                if (Page.DiscoveryConfigurationMessage is string configurationMessage)
                {
                    // The message is styled and announced as an error only when the configuration
                    // has an error and the scope note is flagged as an error as well; for example,
                    // an error with the note flag false still shows as a neutral status.
                    var showsError = Page.DiscoveryConfigurationHasError && Page.ScanScopeNoteIsError;
                    builder.OpenElement(157, "div");
                    builder.AddAttribute(158, "class", "cn-discovery-budget " + (showsError ? "error" : null));
                    builder.AddAttribute(159, "role", showsError ? "alert" : "status");
                    builder.AddContent(160, configurationMessage);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // Progress text is shown only while discovering and only when the page supplies it;
            // `aria-live` polite lets screen readers announce changes.
            if (Page.IsDiscovering && Page.DiscoveryProgressText is string progressText)
            {
                builder.OpenElement(161, "div");
                // The extra `awaiting-cleanup` class marks the wait for driver cleanup after
                // discovery.
                builder.AddAttribute(162, "class",
                    "cn-panel-sub cn-discovery-progress " + (Page.IsAwaitingDiscoveryDriverCleanup ? "awaiting-cleanup" : null));
                builder.AddAttribute(163, "role", "status");
                builder.AddAttribute(164, "aria-live", "polite");
                builder.AddContent(165, progressText);
                builder.CloseElement();
            }

            builder.OpenElement(166, "div");
            builder.AddAttribute(167, "class", "cn-table-head");
            builder.OpenElement(168, "span");
            builder.AddAttribute(169, "class", "cn-card-title");
            builder.AddContent(170, L["Folder_DevicesTitle"].Value);
            builder.CloseElement();
            // Matter drivers get no add-device button, since their devices come through the
            // pairing panel; other kinds need configure rights.
            if (Page.CanConfigureConnector && Driver.Kind != DriverKind.Matter)
            {
                builder.OpenComponent<Button>(171);
                // Device actions depend on `IsDriverOperationActive` rather than `IsDiscovering`,
                // so any running driver operation blocks them, not just a scan.
                builder.AddComponentParameter(172, "Disabled",
                    !Page.CanAddDevice || Page.IsDriverOperationActive || Page.EngineeringLocked);
                builder.AddComponentParameter(173, "Tooltip", Page.AddDeviceBlockReason);
                builder.AddComponentParameter(174, "OnClick", EventCallback.Factory.Create(this, () => Page.AddDeviceCommand()));
                builder.AddComponentParameter(175, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<Icon>(0);
                    content.AddComponentParameter(1, "Glyph", AddGlyph);
                    content.AddComponentParameter(2, "Size", 16);
                    content.CloseComponent();
                    content.OpenElement(3, "span");
                    content.AddContent(4, L["Menu_AddDevice"].Value);
                    content.CloseElement();
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();

            // Device grid with the same selection and reveal pattern as the line and broker grids,
            // here for `DeviceNode` rows.
            builder.OpenComponent<DataGrid<DeviceNode>>(176);
            builder.AddComponentParameter(177, "Items", Driver.Devices);
            builder.AddComponentParameter(178, "EmptyText", L["DriverPanel_NoDevices"].Value);
            builder.AddComponentParameter(179, "IsRowSelected", new Func<DeviceNode, bool>(row => Page.IsMarkedRow(row)));
            builder.AddComponentParameter(180, "OnRowSelected",
                EventCallback.Factory.Create<DeviceNode>(this, row => Page.MarkRow(row)));
            builder.AddComponentParameter(181, "RevealRow", Page.RevealRow as DeviceNode);
            builder.AddComponentParameter(182, "Columns", (RenderFragment)(columns =>
            {
                columns.OpenComponent<DataColumn<DeviceNode>>(0);
                columns.AddComponentParameter(1, "Header", L["Grid_Device"].Value);
                columns.AddComponentParameter(2, "Width", "*");
                columns.AddComponentParameter(3, "CellTemplate", (RenderFragment<DeviceNode>)(context => cell =>
                {
                    cell.OpenElement(0, "span");
                    cell.AddAttribute(1, "class", "cn-name-cell");
                    cell.OpenElement(2, "span");
                    cell.AddAttribute(3, "class", "cn-name-text");
                    cell.AddAttribute(4, "title", context.Name);
                    cell.AddContent(5, context.Name);
                    cell.CloseElement();
                    cell.OpenComponent<ConnectorErrorMark>(6);
                    // A device uses `ErrorMark` for its mark, while lines and brokers use
                    // `LastError`.
                    cell.AddComponentParameter(7, "Text", context.ErrorMark);
                    cell.CloseComponent();
                    cell.CloseElement();
                }));
                columns.CloseComponent();

                columns.OpenComponent<DataColumn<DeviceNode>>(4);
                columns.AddComponentParameter(5, "Header", L["Grid_Endpoint"].Value);
                columns.AddComponentParameter(6, "Width", "2*");
                // Endpoint and last-error columns both take a proportional width with a fixed
                // floor from the constants above.
                columns.AddComponentParameter(7, "MinWidth", EndpointMinWidth);
                columns.AddComponentParameter(8, "CellClass", "mono");
                columns.AddComponentParameter(9, "TextSelector", new Func<DeviceNode, string>(d => d.Endpoint));
                columns.CloseComponent();

                columns.OpenComponent<DataColumn<DeviceNode>>(10);
                columns.AddComponentParameter(11, "Header", L["Grid_Tags"].Value);
                columns.AddComponentParameter(12, "Width", "64px");
                columns.AddComponentParameter(13, "AlignEnd", true);
                columns.AddComponentParameter(14, "TextSelector", new Func<DeviceNode, string>(d => d.TagCount.ToString()));
                columns.CloseComponent();

                columns.OpenComponent<DataColumn<DeviceNode>>(15);
                columns.AddComponentParameter(16, "Header", L["Drivers_ColumnHealth"].Value);
                columns.AddComponentParameter(17, "Width", "140px");
                columns.AddComponentParameter(18, "CellTemplate", (RenderFragment<DeviceNode>)(context => cell =>
                {
                    cell.OpenElement(0, "span");
                    cell.AddAttribute(1, "style", "display:inline-flex;align-items:center;gap:var(--space-2)");
                    cell.OpenComponent<StateDot>(2);
                    cell.AddComponentParameter(3, "State", HealthDot(context.Health));
                    cell.AddComponentParameter(4, "Size", 8);
                    cell.CloseComponent();
                    cell.OpenElement(5, "span");
                    // The health text comes from `ConnectionHealthNames` for the raw health value,
                    // whereas lines and brokers use their own summary.
                    cell.AddContent(6, ConnectionHealthNames.For(context.Health, LayerText));
                    cell.CloseElement();
                    cell.CloseElement();
                }));
                columns.CloseComponent();

                columns.OpenComponent<DataColumn<DeviceNode>>(19);
                columns.AddComponentParameter(20, "Header", L["DriverPanel_ColumnLastError"].Value);
                columns.AddComponentParameter(21, "Width", "2*");
                columns.AddComponentParameter(22, "MinWidth", LastErrorMinWidth);
                columns.AddComponentParameter(23, "CellClass", "cn-clamp-cell");
                // The clamped cell shows the short state text and puts the full detail in its
                // hover title.
                columns.AddComponentParameter(24, "TextSelector", new Func<DeviceNode, string>(d => d.StateText(LayerText)));
                columns.AddComponentParameter(25, "TitleSelector", new Func<DeviceNode, string>(d => d.StateDetail(LayerText)));
                columns.CloseComponent();

                columns.OpenComponent<DataColumn<DeviceNode>>(26);
                columns.AddComponentParameter(27, "Header", "");
                columns.AddComponentParameter(28, "Width", Page.CanConfigureConnector ? "150px" : "52px");
                columns.AddComponentParameter(29, "CellTemplate", (RenderFragment<DeviceNode>)(context => cell =>
                {
                    cell.OpenElement(0, "div");
                    cell.AddAttribute(1, "class", "ui-grid-actions");
                    cell.OpenComponent<IconButton>(2);
                    cell.AddComponentParameter(3, "Glyph", OpenGlyph);
                    // Device row tooltips give way to `Page.DriverBusyRowReason`, the device-grid
                    // counterpart of the scan reason used for lines and brokers.
                    cell.AddComponentParameter(4, "Tooltip", Page.DriverBusyRowReason ?? L["Grid_Open"].Value);
                    cell.AddComponentParameter(5, "Disabled", Page.IsDriverOperationActive);
                    cell.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create(this, () => Page.OpenDeviceRow(context)));
                    cell.CloseComponent();
                    if (Page.CanConfigureConnector)
                    {
                        cell.OpenComponent<IconButton>(7);
                        cell.AddComponentParameter(8, "Glyph", EnableGlyph);
                        cell.AddComponentParameter(9, "Tooltip", Page.DriverBusyRowReason ?? ConnectorPage.DeviceEnableHint(context, Page.Text));
                        // Enabling a device checks only `CanEnable` and the busy flag; devices
                        // have no validity test here.
                        cell.AddComponentParameter(10, "Disabled", !context.CanEnable || Page.IsDriverOperationActive);
                        cell.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create(this, () => Page.EnableDeviceRowCommand(context)));
                        cell.CloseComponent();
                        cell.OpenComponent<IconButton>(12);
                        cell.AddComponentParameter(13, "Glyph", DisableGlyph);
                        cell.AddComponentParameter(14, "Tooltip", Page.DriverBusyRowReason ?? ConnectorPage.DeviceDisableHint(context, Page.Text));
                        cell.AddComponentParameter(15, "Disabled", !context.CanDisable || Page.IsDriverOperationActive);
                        cell.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create(this, () => Page.DisableDeviceRowCommand(context)));
                        cell.CloseComponent();
                        cell.OpenComponent<IconButton>(17);
                        cell.AddComponentParameter(18, "Glyph", DeleteGlyph);
                        cell.AddComponentParameter(19, "Tooltip", Page.DriverBusyRowReason ?? L["Menu_Delete"].Value);
                        cell.AddComponentParameter(20, "Danger", true);
                        cell.AddComponentParameter(21, "Disabled", Page.IsDriverOperationActive);
                        cell.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create(this, () => Page.DeleteDeviceRowCommand(context)));
                        cell.CloseComponent();
                    }
                    cell.CloseElement();
                }));
                columns.CloseComponent();
            }));
            builder.CloseComponent();

            // The discovery results section, reached only in this branch, since
            // `ShowsDiscoveryResults` excludes RTU and MQTT.
            if (ShowsDiscoveryResults)
            {
                builder.OpenElement(183, "div");
                builder.AddAttribute(184, "class", "cn-discovery");
                builder.OpenElement(185, "div");
                // Results heading row: icon and title on the left, dismiss button on the right.
                builder.AddAttribute(186, "style", "display:flex;align-items:center;justify-content:space-between;gap:var(--space-3)");
                builder.OpenElement(187, "div");
                builder.AddAttribute(188, "style", "display:flex;align-items:center;gap:var(--space-2)");
                builder.OpenComponent<Icon>(189);
                builder.AddComponentParameter(190, "Glyph", DiscoverGlyph);
                builder.AddComponentParameter(191, "Size", 18);
                builder.AddComponentParameter(192, "Color", "var(--color-accent-text)");
                builder.CloseComponent();
                builder.OpenElement(193, "span");
                builder.AddAttribute(194, "style", "font-weight:var(--font-weight-semibold)");
                builder.AddContent(195, L["Scan_ResultsTitle"].Value);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenComponent<Button>(196);
                builder.AddComponentParameter(197, "Disabled", Page.IsDriverOperationActive);
                // Dismissing calls `Page.ClearDiscoveredCommand` and is blocked while a driver
                // operation runs.
                builder.AddComponentParameter(198, "OnClick", EventCallback.Factory.Create(this, () => Page.ClearDiscoveredCommand()));
                builder.AddComponentParameter(199, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<Icon>(0);
                    content.AddComponentParameter(1, "Glyph", DismissGlyph);
                    content.AddComponentParameter(2, "Size", 15);
                    content.CloseComponent();
                    content.OpenElement(3, "span");
                    content.AddContent(4, L["Scan_Dismiss"].Value);
                    content.CloseElement();
                }));
                builder.CloseComponent();
                builder.CloseElement();

                // The page's text about the results being cut short shows as a status line when it
                // is not null.
                if (Page.DiscoveryCutText is string cutText)
                {
                    builder.OpenElement(200, "div");
                    builder.AddAttribute(201, "class", "cn-panel-sub");
                    builder.AddAttribute(202, "role", "status");
                    builder.AddContent(203, cutText);
                    builder.CloseElement();
                }

                builder.OpenElement(204, "div");
                builder.AddAttribute(205, "class", "cn-discovery-list");
                // One card per discovered device. Every iteration uses the same sequence numbers,
                // and cards are matched to the previous render by position.
                foreach (var discovered in Page.DiscoveredDevices)
                {
                    builder.OpenElement(206, "div");
                    builder.AddAttribute(207, "class", "cn-discovered-card");
                    builder.OpenElement(208, "div");
                    builder.AddAttribute(209, "style",
                        "display:flex;align-items:flex-start;justify-content:space-between;gap:var(--space-4);margin-bottom:var(--space-3)");
                    builder.OpenElement(210, "div");
                    builder.AddAttribute(211, "class", "ui-field-stack");
                    builder.AddAttribute(212, "style", "flex:1 1 auto");
                    // A device that is already configured shows its existing name as plain text; a
                    // new one gets an editable name that is written straight to `discovered.Name`.
                    if (discovered.IsAlreadyConfigured)
                    {
                        builder.OpenElement(213, "span");
                        builder.AddAttribute(214, "style", "font-weight:var(--font-weight-semibold)");
                        builder.AddContent(215, discovered.ExistingDevice.Name);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenComponent<TextField>(216);
                        builder.AddComponentParameter(217, "Value", discovered.Name);
                        builder.AddComponentParameter(218, "ValueChanged",
                            EventCallback.Factory.Create<string>(this, v => discovered.Name = v));
                        builder.AddComponentParameter(219, "CommitOnBlur", true);
                        builder.AddComponentParameter(220, "Disabled", Page.IsDriverOperationActive);
                        builder.AddComponentParameter(221, "AriaLabel", L["Pairing_NameLabel"].Value);
                        builder.CloseComponent();
                    }
                    builder.OpenElement(222, "span");
                    builder.AddAttribute(223, "class", "cn-readout");
                    builder.AddAttribute(224, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary)");
                    builder.AddContent(225, discovered.Endpoint);
                    builder.CloseElement();
                    builder.OpenElement(226, "span");
                    builder.AddAttribute(227, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary)");
                    builder.AddContent(228, ConnectorPage.DiscoveredCardLine(discovered, L, LayerText));
                    builder.CloseElement();
                    builder.CloseElement();

                    // Two verb buttons appear only when tags can be ticked and they add to an
                    // existing device; every other case gets the single button in the `else`
                    // branch.
                    if (OffersTicks(discovered) && discovered.AddsToExistingDevice)
                    {
                        builder.OpenElement(229, "div");
                        builder.AddAttribute(230, "class", "cn-discovered-verbs");
                        // The add-tags button needs configure rights; without them only the open
                        // button is shown.
                        if (Page.CanConfigureConnector)
                        {
                            builder.OpenComponent<Button>(231);
                            builder.AddComponentParameter(232, "Accent", true);
                            // Blocked when the page gives a reason or this device is already being
                            // added, and the same reason serves as tooltip; the label switches to
                            // the adding text while the add runs.
                            builder.AddComponentParameter(233, "Disabled",
                                Page.AddDiscoveredTagsBlockReason(discovered) != null || Page.IsAddingDiscovered(discovered));
                            builder.AddComponentParameter(234, "Tooltip", Page.AddDiscoveredTagsBlockReason(discovered));
                            builder.AddComponentParameter(235, "OnClick",
                                EventCallback.Factory.Create(this, () => Page.AddDiscoveredTagsCommand(discovered)));
                            builder.AddComponentParameter(236, "ChildContent", (RenderFragment)(content =>
                            {
                                content.OpenComponent<Icon>(0);
                                content.AddComponentParameter(1, "Glyph", AddGlyph);
                                content.AddComponentParameter(2, "Size", 16);
                                content.CloseComponent();
                                content.OpenElement(3, "span");
                                content.AddContent(4, Page.IsAddingDiscovered(discovered)
                                    ? L["Scan_Adding"].Value
                                    : L["Scan_AddTags"].Value);
                                content.CloseElement();
                            }));
                            builder.CloseComponent();
                        }
                        // This button opens the existing device through `AddDiscoveredCommand`,
                        // the same command used for adding a new device.
                        builder.OpenComponent<Button>(237);
                        builder.AddComponentParameter(238, "Disabled", Page.IsDriverOperationActive || Page.IsAddingDiscovered(discovered));
                        builder.AddComponentParameter(239, "OnClick",
                            EventCallback.Factory.Create(this, () => Page.AddDiscoveredCommand(discovered)));
                        builder.AddComponentParameter(240, "ChildContent", (RenderFragment)(content =>
                        {
                            content.OpenComponent<Icon>(0);
                            content.AddComponentParameter(1, "Glyph", OpenGlyph);
                            content.AddComponentParameter(2, "Size", 16);
                            content.CloseComponent();
                            content.OpenElement(3, "span");
                            content.AddContent(4, L["Grid_Open"].Value);
                            content.CloseElement();
                        }));
                        builder.CloseComponent();
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenComponent<Button>(241);
                        // The single button is accented only for a new device. An already
                        // configured one gets the open glyph and label, and a new one shows the
                        // add or adding label.
                        builder.AddComponentParameter(242, "Accent", !discovered.IsAlreadyConfigured);
                        builder.AddComponentParameter(243, "Disabled", Page.IsDriverOperationActive || Page.IsAddingDiscovered(discovered));
                        builder.AddComponentParameter(244, "OnClick",
                            EventCallback.Factory.Create(this, () => Page.AddDiscoveredCommand(discovered)));
                        builder.AddComponentParameter(245, "ChildContent", (RenderFragment)(content =>
                        {
                            content.OpenComponent<Icon>(0);
                            content.AddComponentParameter(1, "Glyph", discovered.IsAlreadyConfigured ? OpenGlyph : AddGlyph);
                            content.AddComponentParameter(2, "Size", 16);
                            content.CloseComponent();
                            content.OpenElement(3, "span");
                            content.AddContent(4, discovered.IsAlreadyConfigured
                                ? L["Grid_Open"].Value
                                : Page.IsAddingDiscovered(discovered)
                                    ? L["Scan_Adding"].Value
                                    : L["Menu_AddDevice"].Value);
                            content.CloseElement();
                        }));
                        builder.CloseComponent();
                    }
                    builder.CloseElement();

                    // Tags are offered as a tree when the device has a tag tree and as a flat grid
                    // otherwise, in both cases only when `OffersTicks` is true.
                    if (OffersTicks(discovered) && discovered.TagTree is { } tagTree)
                    {
                        builder.OpenComponent<DiscoveredTagTreeGrid>(246);
                        builder.AddComponentParameter(247, "Rows", tagTree);
                        builder.AddComponentParameter(248, "Disabled", Page.IsDriverOperationActive);
                        builder.AddComponentParameter(249, "AddsToExistingDevice", discovered.AddsToExistingDevice);
                        builder.AddComponentParameter(250, "EmptyText", L["Scan_NoTagsReported"].Value);
                        // The callback body is empty; invoking it still re-renders this panel,
                        // because an `EventCallback` created with `this` as receiver triggers a
                        // render of the receiver after it runs.
                        builder.AddComponentParameter(251, "OnTicked", EventCallback.Factory.Create(this, () => { }));
                        builder.CloseComponent();
                    }
                    else if (OffersTicks(discovered))
                    {
                        // Flat tag grid, compact and not virtualized, so every tag row is
                        // rendered.
                        builder.OpenComponent<DataGrid<DiscoveredTagItem>>(252);
                        // The tag list is passed as `IReadOnlyList` to match the grid's `Items`
                        // parameter type.
                        builder.AddComponentParameter(253, "Items", (IReadOnlyList<DiscoveredTagItem>)discovered.Tags);
                        builder.AddComponentParameter(254, "Compact", true);
                        builder.AddComponentParameter(255, "Virtualized", false);
                        builder.AddComponentParameter(256, "EmptyText", L["Scan_NoTagsReported"].Value);
                        builder.AddComponentParameter(257, "Columns", (RenderFragment)(columns =>
                        {
                            columns.OpenComponent<DataColumn<DiscoveredTagItem>>(0);
                            columns.AddComponentParameter(1, "Header", L["Scan_ColumnAdd"].Value);
                            columns.AddComponentParameter(2, "Width", "50px");
                            columns.AddComponentParameter(3, "CellTemplate", (RenderFragment<DiscoveredTagItem>)(context => cell =>
                            {
                                // Ticking writes `IsSelected` straight onto the tag item; the
                                // accessible label says "value" or "tag" depending on whether the
                                // tags go into an existing device.
                                cell.OpenComponent<Checkbox>(0);
                                cell.AddComponentParameter(1, "Value", context.IsSelected);
                                cell.AddComponentParameter(2, "ValueChanged",
                                    EventCallback.Factory.Create<bool>(this, v => context.IsSelected = v));
                                cell.AddComponentParameter(3, "Disabled", Page.IsDriverOperationActive);
                                cell.AddComponentParameter(4, "AriaLabel", discovered.AddsToExistingDevice
                                    ? L["Scan_AddValueLabel", context.Name].Value
                                    : L["Scan_AddTagLabel", context.Name].Value);
                                cell.CloseComponent();
                            }));
                            columns.CloseComponent();

                            columns.OpenComponent<DataColumn<DiscoveredTagItem>>(4);
                            columns.AddComponentParameter(5, "Header", L["Scan_ColumnTag"].Value);
                            columns.AddComponentParameter(6, "Width", "*");
                            columns.AddComponentParameter(7, "CellTemplate", (RenderFragment<DiscoveredTagItem>)(context => cell =>
                            {
                                cell.OpenElement(0, "span");
                                cell.AddAttribute(1, "class", "cn-discovered-tag-name");
                                cell.AddAttribute(2, "title", context.Name);
                                cell.AddContent(3, context.Name);
                                cell.CloseElement();
                                // The discovered path is drawn under the name only when it is
                                // neither null nor empty, which the `Length: > 0` pattern checks
                                // at once.
                                if (context.Source.DiscoveredPath is { Length: > 0 } discoveredPath)
                                {
                                    cell.OpenElement(4, "span");
                                    cell.AddAttribute(5, "class", "cn-discovered-tag-path");
                                    cell.AddAttribute(6, "title", discoveredPath);
                                    cell.AddContent(7, discoveredPath);
                                    cell.CloseElement();
                                }
                            }));
                            columns.CloseComponent();

                            columns.OpenComponent<DataColumn<DiscoveredTagItem>>(8);
                            columns.AddComponentParameter(9, "Header", L["Scan_ColumnType"].Value);
                            columns.AddComponentParameter(10, "Width", "100px");
                            columns.AddComponentParameter(11, "TextSelector", new Func<DiscoveredTagItem, string>(t => t.TypeText));
                            columns.CloseComponent();

                            columns.OpenComponent<DataColumn<DiscoveredTagItem>>(12);
                            columns.AddComponentParameter(13, "Header", L["Scan_ColumnAccess"].Value);
                            columns.AddComponentParameter(14, "Width", "110px");
                            columns.AddComponentParameter(15, "TextSelector", new Func<DiscoveredTagItem, string>(t => t.AccessText(LayerText)));
                            columns.CloseComponent();
                        }));
                        builder.CloseComponent();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            // OPC UA drivers get the equipment access card, whether or not the driver is missing.
            if (Driver.Kind == DriverKind.OpcUa)
            {
                builder.OpenComponent<EquipmentAccessCard>(258);
                builder.AddComponentParameter(259, "Page", Page);
                builder.CloseComponent();
            }

            // OCPP and LoRaWAN are mutually exclusive kinds, and each gets the inbound access
            // card for its own server. A missing driver gets neither card.
            if (Driver.Kind == DriverKind.Ocpp && !Driver.IsDriverMissing)
            {
                // Each server passes a different `InboundEquipmentServer` value and uses its own
                // sequence numbers, since only one kind can match.
                builder.OpenComponent<InboundEquipmentAccessCard>(260);
                builder.AddComponentParameter(261, "Page", Page);
                builder.AddComponentParameter(262, "Server", InboundEquipmentServer.Ocpp);
                builder.CloseComponent();
            }
            else if (Driver.Kind == DriverKind.LoRaWan && !Driver.IsDriverMissing)
            {
                builder.OpenComponent<InboundEquipmentAccessCard>(263);
                builder.AddComponentParameter(264, "Page", Page);
                builder.AddComponentParameter(265, "Server", InboundEquipmentServer.LoRaWan);
                builder.CloseComponent();
            }

            // Every kind that `TlsEquipmentEndpoint.Covers` accepts gets the TLS card when the
            // driver is present; the MQTT branch draws the same card on its own.
            if (TlsEquipmentEndpoint.Covers(Driver.Kind) && !Driver.IsDriverMissing)
            {
                builder.OpenComponent<TlsEquipmentAccessCard>(266);
                builder.AddComponentParameter(267, "Page", Page);
                builder.AddComponentParameter(268, "Driver", Driver.Kind);
                builder.CloseComponent();
            }
        }
        // Closes the outer panel div opened at the start, whichever branch ran.
        builder.CloseElement();
    }

    /// <summary>
    /// True for every device not yet configured, and for a configured one only when its tags add to
    /// it and there is at least one tag. For example, configured with `AddsToExistingDevice` true
    /// and zero tags gives false, so no tag grid and the single open button.
    /// </summary>
    private static bool OffersTicks(DiscoveredDeviceItem discovered)
        => !discovered.IsAlreadyConfigured || (discovered.AddsToExistingDevice && discovered.Tags.Count > 0);

    /// <summary>
    /// Maps connection health to a dot state: online to success, partial to caution, offline to
    /// critical, and any other value to neutral. For example, `Partial` gives a caution dot.
    /// </summary>
    private static Lab.Desktop.Web.Components.Shared.DataDisplay.StateDot.DotState HealthDot(
        ConnectionHealth health) => health switch
    {
        ConnectionHealth.Online => Lab.Desktop.Web.Components.Shared.DataDisplay.StateDot.DotState.Success,
        ConnectionHealth.Partial => Lab.Desktop.Web.Components.Shared.DataDisplay.StateDot.DotState.Caution,
        ConnectionHealth.Offline => Lab.Desktop.Web.Components.Shared.DataDisplay.StateDot.DotState.Critical,
        _ => Lab.Desktop.Web.Components.Shared.DataDisplay.StateDot.DotState.Neutral
    };
}
