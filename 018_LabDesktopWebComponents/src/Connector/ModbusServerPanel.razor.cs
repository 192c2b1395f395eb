/*
 * Renders the Modbus TCP server panel of the connector page as a hand-built Blazor render tree: a
 * header with the server's health, a server card (port, state notes, client count, firewall rule
 * and connected clients), and a register map with an editor under it for the selected row. Live
 * server state, map rows, per-row readings, refusals and source choices come from the injected
 * ModbusServerWorkspace. Permissions, selection, refusal reasons and firewall state come from the
 * Page parameter. Every user action is routed back into a Page command, and each map-row edit goes
 * through Page.CommitModbusRow with a lambda that changes the row. OnInitialized hands the
 * workspace to Observe and starts a firewall-state refresh.
 */
using System;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Connector;

/// Modbus server panel — the local Modbus TCP server: its port, the firewall rule, the
/// connected clients and the register map it serves.
public class ModbusServerPanel : ObservingComponent
{
    /// The Add glyph for the map's "New" button.
    private static readonly string AddGlyph = char.ConvertFromUtf32(0xE00D);

    /// The Delete glyph for the map's "Delete" button.
    private static readonly string DeleteGlyph = char.ConvertFromUtf32(0xE667);
    /// <summary>
    /// The owning connector page, which is required. Each render reads permissions, selection,
    /// refusal texts and firewall state from it, and each button or field change calls one of its
    /// commands. The panel keeps none of these values itself, so each render shows the page's
    /// current answers.
    /// </summary>
    [Parameter, EditorRequired] public Pages.Connector Page { get; set; } = null!;
    /// <summary>
    /// Used only to format a connected client's connection time in the clients table.
    /// </summary>
    [Inject] private ILocalizationService Localization { get; set; } = null!;
    /// <summary>
    /// Source of the live server state shown here: node glyph, health and status, port, status and
    /// failure, clients, map rows, per-row readings and refusals, source choices and source names.
    /// </summary>
    [Inject] private ModbusServerWorkspace Workspace { get; set; } = null!;
    /// <summary>
    /// Localizes access option names through ConnectorOptionNames.For, both in the map's Access
    /// column and in the editor's Access picker, so the two always read alike.
    /// </summary>
    [Inject] private IStringLocalizer<Application.Resources.ConnectorStrings> ConnectorText { get; set; } = null!;
    /// <summary>
    /// Localizes texts shared with the application layer: the node name and status, the port-in-use
    /// refusal, the client count and the gap note.
    /// </summary>
    [Inject] private IStringLocalizer<Application.Resources.ModbusServerStrings> LayerText { get; set; } = null!;
    /// <summary>
    /// The panel's own strings. Several keys take format arguments, such as the port, a failure
    /// text, or a row's area and register.
    /// </summary>
    [Inject] private IStringLocalizer<ModbusServerStrings> L { get; set; } = null!;

    /// The panel: header, server card with port, firewall and clients, then the register map.
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are literals that never repeat in this file, the helpers included: the
        // server card uses 20 to 106, the separator uses 107, the map card starts at 108 and the
        // row editor at 187. Blazor's diff matches frames by these numbers, so each one must stay
        // tied to a single place in the code.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cn-panel");
        builder.OpenComponent<PanelHeader>(2);
        builder.AddComponentParameter(3, "Glyph", Workspace.Node.Glyph);
        builder.AddComponentParameter(4, "Title", ModbusServerNode.Name(LayerText));
        builder.AddComponentParameter(5, "Sub", L["Panel_Sub"].Value);
        // Pills is passed as a RenderFragment, so the health dot and status text are built inside
        // the header component; both read Workspace.Node each time the fragment runs.
        builder.AddAttribute(6, "Pills", (RenderFragment)(pills =>
        {
            pills.OpenComponent<StateDot>(7);
            // HealthDot maps Online to Success, Partial to Caution, Offline to Critical, and any
            // other health to Neutral.
            pills.AddComponentParameter(8, "State", HealthDot(Workspace.Node.Health));
            pills.AddComponentParameter(9, "Size", 12);
            pills.CloseComponent();
            pills.AddMarkupContent(10, " ");
            pills.OpenElement(11, "span");
            pills.AddAttribute(12, "class", "cn-line-state");
            pills.AddContent(13, Workspace.Node.StatusText(LayerText));
            pills.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(14, " ");

        // Both cards are built inside this surface. It is Locked whenever the page denies
        // connector configuration, Readable is always true, and Reason carries the page's
        // explanation of the permission.
        builder.OpenComponent<EngineeringReadOnlySurface>(15);
        builder.AddComponentParameter(16, "Locked", !Page.CanConfigureConnector);
        builder.AddComponentParameter(17, "Readable", true);
        builder.AddComponentParameter(18, "Reason", Page.ConnectorConfigurePermissionReason);
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(content =>
        {
            BuildServerCard(content);
            // The separator takes 107, which sits between the server card's numbers and the map
            // card's, so it collides with neither helper.
            content.AddMarkupContent(107, " ");
            BuildMapCard(content);
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// The server card: port, state notes, client count, firewall row and the client table.
    private void BuildServerCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "cn-card");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "cn-card-title");
        builder.AddContent(24, L["Server_Title"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(25, " ");
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "cn-wrap");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "ui-field-stack");
        builder.OpenComponent<LabelledField>(30);
        builder.AddComponentParameter(31, "Label", L["Server_PortLabel"].Value);
        builder.AddComponentParameter(32, "LabelClass", "cn-field-label");
        builder.AddAttribute(33, "ChildContent", (RenderFragment)(field =>
        {
            // The port is bounded 1..65535; NumberField takes both limits as nullable doubles.
            field.OpenComponent<NumberField<int>>(34);
            field.AddComponentParameter(35, "Class", "w-110");
            field.AddComponentParameter(36, "Value", Workspace.Port);
            field.AddComponentParameter(37, "Min", (double?)1);
            field.AddComponentParameter(38, "Max", (double?)65535);
            // A changed value is passed to Page.SetModbusPortCommand and is not written anywhere
            // here. Because the field's Value is Workspace.Port, the shown port only moves when
            // the workspace's port does.
            field.AddComponentParameter(39, "ValueChanged",
                EventCallback.Factory.Create<int>(this, v => Page.SetModbusPortCommand(v)));
            // Keying the field on Page.ModbusPortFieldRevision makes Blazor drop and recreate it
            // whenever the revision changes. The new instance then shows Workspace.Port instead of
            // text typed into the old one.
            field.SetKey(Page.ModbusPortFieldRevision);
            field.CloseComponent();
        }));
        builder.CloseComponent();
        // At most one note appears under the port, checked in this order: the page's refusal (as
        // an alert), then a port-in-use status, then a failed status. For example, a refusal hides
        // the PortInUse note even while the workspace still reports that status.
        string? portRefusal = Page.ModbusPortRefusal;
        if (portRefusal != null)
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "ui-note-caution");
            builder.AddAttribute(42, "role", "alert");
            builder.AddContent(43, portRefusal);
            builder.CloseElement();
        }
        else if (Workspace.Status == ModbusServerStatus.PortInUse)
        {
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "ui-note-caution");
            builder.AddAttribute(46, "role", "status");
            builder.AddContent(47, LayerText["Refusal_PortInUse", Workspace.Port].Value);
            builder.CloseElement();
        }
        else if (Workspace.Status == ModbusServerStatus.Failed)
        {
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "ui-note-caution");
            builder.AddAttribute(50, "role", "status");
            // A null Failure is passed as an empty string, so the failed note still formats with
            // the port and an empty reason.
            builder.AddContent(51, L["Server_Failed", Workspace.Port, Workspace.Failure ?? string.Empty].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(52, " ");

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "ui-field-stack");
        builder.OpenElement(55, "span");
        builder.AddAttribute(56, "class", "cn-field-label");
        builder.AddContent(57, L["Server_ClientsLabel"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(58, " ");
        builder.OpenElement(59, "span");
        builder.AddAttribute(60, "class", "cn-readout");
        // The count text comes from ModbusServerText.Clients with the workspace's client count, so
        // it shows even when the client table below is left out.
        builder.AddContent(61, ModbusServerText.Clients(Workspace.Clients.Count, LayerText));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(62, " ");

        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "cn-compatibility-note");
        // The hint is formatted with the current port on each render, so it follows the port as
        // soon as the workspace reports a new one.
        builder.AddContent(65, L["Server_PortHint", Workspace.Port].Value);
        builder.CloseElement();
        builder.AddMarkupContent(66, " ");

        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "ui-firewall-row");
        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "ui-firewall-state");
        builder.OpenComponent<StateDot>(71);
        // FirewallDot shows Allowed as Success, NotConfigured as Caution, and every other rule
        // state as Neutral. The same status text serves as the dot's title and as the description
        // beside it.
        builder.AddComponentParameter(72, "State", FirewallDot(Page.ModbusFirewallState));
        builder.AddComponentParameter(73, "Size", 9);
        builder.AddComponentParameter(74, "Title", Page.ModbusFirewallStatusText);
        builder.CloseComponent();
        builder.AddMarkupContent(75, " ");
        builder.OpenElement(76, "div");
        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "field-label");
        builder.AddContent(79, L["Firewall_Label"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(80, " ");
        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "field-description");
        builder.AddContent(83, Page.ModbusFirewallStatusText);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // The allow button appears only when the page asks for it. Permitted still gates it by the
        // configure permission, and it is disabled, with the page's reason as its tooltip,
        // whenever that reason is non-null.
        if (Page.ShowModbusFirewallAction)
        {
            builder.OpenComponent<Button>(84);
            builder.AddComponentParameter(85, "Permitted", Page.CanConfigureConnector);
            builder.AddComponentParameter(86, "Disabled", Page.ModbusFirewallActionReason != null);
            builder.AddComponentParameter(87, "Tooltip", Page.ModbusFirewallActionReason);
            builder.AddComponentParameter(88, "OnClick",
                EventCallback.Factory.Create(this, () => Page.AllowModbusThroughFirewallCommand()));
            builder.AddAttribute(89, "ChildContent", (RenderFragment)(label =>
                label.AddContent(90, Page.ModbusFirewallBusy ? L["Firewall_Applying"].Value : L["Firewall_Allow"].Value)));
            builder.CloseComponent();
        }
        builder.CloseElement();

        // With no connected clients the grid is left out entirely rather than shown empty.
        if (Workspace.Clients.Count > 0)
        {
            builder.OpenComponent<DataGrid<ModbusServerClient>>(91);
            builder.AddComponentParameter(92, "Items", Workspace.Clients);
            builder.AddComponentParameter(93, "Class", "cn-connected-clients");
            builder.AddComponentParameter(94, "Compact", true);
            builder.AddComponentParameter(95, "Virtualized", false);
            builder.AddAttribute(96, "Columns", (RenderFragment)(columns =>
            {
                columns.OpenComponent<DataColumn<ModbusServerClient>>(97);
                columns.AddComponentParameter(98, "Header", L["Clients_ColumnAddress"].Value);
                columns.AddComponentParameter(99, "Width", "*");
                columns.AddComponentParameter(100, "CellClass", "mono");
                columns.AddComponentParameter(101, "TextSelector",
                    new Func<ModbusServerClient, string>(client => client.Address));
                columns.CloseComponent();
                columns.AddMarkupContent(102, " ");
                columns.OpenComponent<DataColumn<ModbusServerClient>>(103);
                columns.AddComponentParameter(104, "Header", L["Clients_ColumnSince"].Value);
                columns.AddComponentParameter(105, "Width", "200px");
                columns.AddComponentParameter(106, "TextSelector",
                    new Func<ModbusServerClient, string>(client => DateTimeReadout.DateAndTime(client.ConnectedAt, Localization)));
                columns.CloseComponent();
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    /// The register map: head with New and Delete, the table, and the selected row's editor.
    private void BuildMapCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(108, "section");
        builder.AddAttribute(109, "class", "cn-card cn-networks");
        builder.AddAttribute(110, "aria-label", L["Map_Title"].Value);
        builder.OpenElement(111, "div");
        builder.AddAttribute(112, "class", "cn-table-head");
        builder.OpenElement(113, "div");
        builder.OpenElement(114, "div");
        builder.AddAttribute(115, "class", "cn-card-title");
        builder.AddContent(116, L["Map_Title"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(117, " ");
        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "cn-panel-sub");
        builder.AddContent(120, L["Map_Sub"].Value);
        builder.CloseElement();
        builder.CloseElement();
        // New and Delete are rendered only for users who may configure the connector. Without that
        // permission the table head holds just the title and subtitle.
        if (Page.CanConfigureConnector)
        {
            // The selection and the delete reason are read once, so Delete's Disabled flag and its
            // tooltip are built from the same values.
            ModbusMapRow? selected = Page.SelectedModbusRow;
            string? deleteReason = Page.ModbusRowDeleteReason;
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "cn-table-head-actions");
            builder.OpenComponent<Button>(123);
            // New is disabled exactly when the page gives a reason against adding, and that reason
            // becomes its tooltip.
            builder.AddComponentParameter(124, "Disabled", Page.ModbusRowAddReason != null);
            builder.AddComponentParameter(125, "Tooltip", Page.ModbusRowAddReason);
            builder.AddComponentParameter(126, "OnClick",
                EventCallback.Factory.Create(this, () => Page.AddModbusRowCommand()));
            builder.AddAttribute(127, "ChildContent", (RenderFragment)(label =>
            {
                label.OpenComponent<Icon>(128);
                label.AddComponentParameter(129, "Glyph", AddGlyph);
                label.AddComponentParameter(130, "Size", 16);
                label.CloseComponent();
                label.OpenElement(131, "span");
                label.AddContent(132, L["Map_New"].Value);
                label.CloseElement();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(133, " ");
            builder.OpenComponent<DangerButton>(134);
            builder.AddComponentParameter(135, "Subtle", true);
            builder.AddComponentParameter(136, "Disabled", deleteReason != null);
            // Tooltip precedence: the delete reason if there is one; else a text naming the
            // selected row's area and register; else no tooltip when nothing is selected.
            builder.AddComponentParameter(137, "Tooltip",
                deleteReason ?? (selected == null ? null : L["Map_DeleteTooltip", selected.Area, selected.Register].Value));
            builder.AddComponentParameter(138, "OnClick",
                EventCallback.Factory.Create(this, () => Page.DeleteSelectedModbusRowCommand()));
            builder.AddAttribute(139, "ChildContent", (RenderFragment)(label =>
            {
                label.OpenComponent<Icon>(140);
                label.AddComponentParameter(141, "Glyph", DeleteGlyph);
                label.AddComponentParameter(142, "Size", 16);
                label.CloseComponent();
                label.OpenElement(143, "span");
                label.AddContent(144, L["Map_Delete"].Value);
                label.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(145, " ");

        builder.OpenComponent<DataGrid<ModbusMapRow>>(146);
        // The grid lists Workspace.Rows in full, without virtualization; EmptyText supplies its
        // message when the map has no rows.
        builder.AddComponentParameter(147, "Items", Workspace.Rows);
        builder.AddComponentParameter(148, "Virtualized", false);
        builder.AddComponentParameter(149, "Compact", true);
        builder.AddComponentParameter(150, "EmptyText", L["Map_Empty"].Value);
        // Selection state lives on the page: the grid asks Page.IsModbusRowSelected for each row
        // and reports clicks to Page.SelectModbusRow, while the editor below reads
        // Page.SelectedModbusRow.
        builder.AddComponentParameter(151, "IsRowSelected", new Func<ModbusMapRow, bool>(Page.IsModbusRowSelected));
        builder.AddComponentParameter(152, "OnRowSelected",
            EventCallback.Factory.Create<ModbusMapRow>(this, new Action<ModbusMapRow>(Page.SelectModbusRow)));
        // RevealRow is cast with as, so a page reveal target that is not a map row reaches the
        // grid as null.
        builder.AddComponentParameter(153, "RevealRow", Page.RevealRow as ModbusMapRow);
        builder.AddAttribute(154, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<DataColumn<ModbusMapRow>>(155);
            columns.AddComponentParameter(156, "Header", L["Map_ColumnClass"].Value);
            columns.AddComponentParameter(157, "Width", "150px");
            // The class and type columns show the enum names through ToString, not localized text.
            columns.AddComponentParameter(158, "TextSelector", new Func<ModbusMapRow, string>(row => ClassName(row)));
            columns.CloseComponent();
            columns.AddMarkupContent(159, " ");
            columns.OpenComponent<DataColumn<ModbusMapRow>>(160);
            columns.AddComponentParameter(161, "Header", L["Map_ColumnRegister"].Value);
            columns.AddComponentParameter(162, "Width", "110px");
            columns.AddComponentParameter(163, "CellClass", "mono");
            // Span gives one number for a single-register row and a first-last range otherwise,
            // formatted with the invariant culture so the text does not depend on the current
            // culture.
            columns.AddComponentParameter(164, "TextSelector", new Func<ModbusMapRow, string>(row => Span(row)));
            columns.CloseComponent();
            columns.AddMarkupContent(165, " ");
            columns.OpenComponent<DataColumn<ModbusMapRow>>(166);
            columns.AddComponentParameter(167, "Header", L["Map_ColumnType"].Value);
            columns.AddComponentParameter(168, "Width", "110px");
            columns.AddComponentParameter(169, "TextSelector", new Func<ModbusMapRow, string>(row => TypeName(row)));
            columns.CloseComponent();
            columns.AddMarkupContent(170, " ");
            columns.OpenComponent<DataColumn<ModbusMapRow>>(171);
            columns.AddComponentParameter(172, "Header", L["Map_ColumnAccess"].Value);
            columns.AddComponentParameter(173, "Width", "140px");
            columns.AddComponentParameter(174, "TextSelector",
                new Func<ModbusMapRow, string>(row => ConnectorOptionNames.For(row.Access, ConnectorText)));
            columns.CloseComponent();
            columns.AddMarkupContent(175, " ");
            columns.OpenComponent<DataColumn<ModbusMapRow>>(176);
            columns.AddComponentParameter(177, "Header", L["Map_ColumnSource"].Value);
            columns.AddComponentParameter(178, "Width", "2*");
            // This is the only column whose text may be null. SourceName asks the workspace for
            // the current name of the row's source each time the cell is rendered.
            columns.AddComponentParameter(179, "TextSelector", new Func<ModbusMapRow, string?>(row => SourceName(row)));
            columns.CloseComponent();
            columns.AddMarkupContent(180, " ");
            columns.OpenComponent<DataColumn<ModbusMapRow>>(181);
            columns.AddComponentParameter(182, "Header", L["Map_ColumnValue"].Value);
            columns.AddComponentParameter(183, "Width", "120px");
            columns.AddComponentParameter(184, "AlignEnd", true);
            columns.AddComponentParameter(185, "CellClass", "mono");
            columns.AddComponentParameter(186, "TextSelector",
                new Func<ModbusMapRow, string>(row => ModbusServerText.Value(Workspace.ValueOf(row))));
            columns.CloseComponent();
        }));
        builder.CloseComponent();

        // The editor is built only while a row is selected, and it stays inside the same section,
        // after the grid.
        ModbusMapRow? editedRow = Page.SelectedModbusRow;
        if (editedRow != null)
            BuildRowEditor(builder, editedRow);
        builder.CloseElement();
    }

    /// The editor under the map for the selected row.
    private void BuildRowEditor(RenderTreeBuilder builder, ModbusMapRow row)
    {
        // The reading and refusal are fetched once per render. The refusal feeds the alert at the
        // top of the editor and the reading feeds the value line at the bottom.
        ModbusServedReading reading = Workspace.ValueOf(row);
        string? refusal = Workspace.RefusalOf(row);
        builder.OpenElement(187, "div");
        builder.AddAttribute(188, "class", "cn-network-editor");
        // Keying the editor on row.Id makes Blazor recreate the whole editor when another row is
        // selected, so no input carries state from one row to the next.
        builder.SetKey(row.Id);
        if (refusal != null)
        {
            builder.OpenElement(189, "div");
            builder.AddAttribute(190, "class", "ui-note-caution");
            builder.AddAttribute(191, "role", "alert");
            builder.AddContent(192, refusal);
            builder.CloseElement();
        }

        builder.OpenElement(193, "div");
        builder.AddAttribute(194, "class", "cn-stage-fields");
        builder.OpenElement(195, "div");
        builder.OpenComponent<LabelledField>(196);
        builder.AddComponentParameter(197, "Label", L["Row_ClassLabel"].Value);
        builder.AddComponentParameter(198, "LabelClass", "cn-field-label");
        builder.AddAttribute(199, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<ComboBox<ModbusRegisterEntity, ModbusRegisterEntity>>(200);
            // The class picker offers ModbusPointShape.Classes. A change sets Area first and then
            // calls OnClassChanged, both inside Page.CommitModbusRow, so the row reacts to the new
            // class.
            field.AddComponentParameter(201, "Items", ModbusPointShape.Classes);
            field.AddComponentParameter(202, "DisplaySelector", new Func<ModbusRegisterEntity, string>(area => area.ToString()));
            field.AddComponentParameter(203, "ValueSelector", new Func<ModbusRegisterEntity, ModbusRegisterEntity>(area => area));
            field.AddComponentParameter(204, "Value", row.Area);
            field.AddComponentParameter(205, "ValueChanged", EventCallback.Factory.Create<ModbusRegisterEntity>(this,
                v => Page.CommitModbusRow(row, () =>
                {
                    row.Area = v;
                    row.OnClassChanged();
                })));
            field.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(206, " ");
        builder.OpenElement(207, "div");
        builder.OpenComponent<LabelledField>(208);
        builder.AddComponentParameter(209, "Label", L["Row_RegisterLabel"].Value);
        builder.AddComponentParameter(210, "LabelClass", "cn-field-label");
        builder.AddAttribute(211, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<NumberField<int>>(212);
            field.AddComponentParameter(213, "Value", row.Register);
            // The register is bounded 0..65535, unlike the port, whose minimum is 1.
            field.AddComponentParameter(214, "Min", (double?)0);
            field.AddComponentParameter(215, "Max", (double?)65535);
            field.AddComponentParameter(216, "ValueChanged", EventCallback.Factory.Create<int>(this,
                v => Page.CommitModbusRow(row, () => row.Register = v)));
            field.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(217, " ");

        builder.OpenElement(218, "div");
        builder.AddAttribute(219, "class", "cn-stage-fields");
        builder.OpenElement(220, "div");
        builder.OpenComponent<LabelledField>(221);
        builder.AddComponentParameter(222, "Label", L["Row_TypeLabel"].Value);
        builder.AddComponentParameter(223, "LabelClass", "cn-field-label");
        builder.AddAttribute(224, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<ComboBox<OpcUaDataType, OpcUaDataType>>(225);
            field.AddComponentParameter(226, "Items", ModbusPointShape.OrderedTypes);
            field.AddComponentParameter(227, "DisplaySelector", new Func<OpcUaDataType, string>(type => type.ToString()));
            field.AddComponentParameter(228, "ValueSelector", new Func<OpcUaDataType, OpcUaDataType>(type => type));
            field.AddComponentParameter(229, "Value", row.DataType);
            // A type change sets DataType and then calls OnTypeChanged inside CommitModbusRow. The
            // Show flags below are read from the row on each render, so the fields they gate
            // follow the new type.
            field.AddComponentParameter(230, "ValueChanged", EventCallback.Factory.Create<OpcUaDataType>(this,
                v => Page.CommitModbusRow(row, () =>
                {
                    row.DataType = v;
                    row.OnTypeChanged();
                })));
            field.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        // The length field appears only when the row asks for it. Its value is a nullable int,
        // bounded 1..65535 when set.
        if (row.ShowLength)
        {
            builder.OpenElement(231, "div");
            builder.OpenComponent<LabelledField>(232);
            builder.AddComponentParameter(233, "Label", L["Row_LengthLabel"].Value);
            builder.AddComponentParameter(234, "LabelClass", "cn-field-label");
            builder.AddAttribute(235, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<NumberField<int?>>(236);
                field.AddComponentParameter(237, "Value", row.Length);
                field.AddComponentParameter(238, "Min", (double?)1);
                field.AddComponentParameter(239, "Max", (double?)65535);
                field.AddComponentParameter(240, "ValueChanged", EventCallback.Factory.Create<int?>(this,
                    v => Page.CommitModbusRow(row, () => row.Length = v)));
                field.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();

        // The word-order checkbox is nested inside the byte-order block, so it appears only when
        // ShowByteOrder and ShowWordOrder are both true.
        if (row.ShowByteOrder)
        {
            builder.OpenElement(241, "div");
            builder.AddAttribute(242, "style", "display:flex;gap:var(--space-5);margin-top:var(--space-3)");
            builder.OpenComponent<Checkbox>(243);
            builder.AddComponentParameter(244, "Label", L["Row_MsbFirst"].Value);
            builder.AddComponentParameter(245, "Value", row.MostSignificantByte);
            builder.AddComponentParameter(246, "ValueChanged", EventCallback.Factory.Create<bool>(this,
                v => Page.CommitModbusRow(row, () => row.MostSignificantByte = v)));
            builder.CloseComponent();
            if (row.ShowWordOrder)
            {
                builder.OpenComponent<Checkbox>(247);
                builder.AddComponentParameter(248, "Label", L["Row_MswFirst"].Value);
                builder.AddComponentParameter(249, "Value", row.MostSignificantWord);
                builder.AddComponentParameter(250, "ValueChanged", EventCallback.Factory.Create<bool>(this,
                    v => Page.CommitModbusRow(row, () => row.MostSignificantWord = v)));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        builder.OpenElement(251, "div");
        builder.AddAttribute(252, "class", "cn-stage-fields");
        builder.OpenElement(253, "div");
        builder.OpenComponent<LabelledField>(254);
        builder.AddComponentParameter(255, "Label", L["Row_AccessLabel"].Value);
        builder.AddComponentParameter(256, "LabelClass", "cn-field-label");
        builder.AddAttribute(257, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<ComboBox<TagAccessType, TagAccessType>>(258);
            field.AddComponentParameter(259, "Items", ModbusMapRow.Accesses);
            field.AddComponentParameter(260, "DisplaySelector",
                new Func<TagAccessType, string>(access => ConnectorOptionNames.For(access, ConnectorText)));
            field.AddComponentParameter(261, "ValueSelector", new Func<TagAccessType, TagAccessType>(access => access));
            // Every option other than ReadOnly is disabled when the row cannot take writes.
            // AccessOptionTooltip tests the same condition, so a disabled option carries a reason
            // and an enabled one carries none; alarm rows get their own wording.
            field.AddComponentParameter(262, "OptionDisabled",
                new Func<TagAccessType, bool>(access => access != TagAccessType.ReadOnly && !row.CanTakeWrites));
            field.AddComponentParameter(263, "OptionTooltip",
                new Func<TagAccessType, string?>(access => AccessOptionTooltip(row, access)));
            field.AddComponentParameter(264, "Value", row.Access);
            // An access change sets Access and then calls OnAccessChanged inside CommitModbusRow,
            // the same set-then-notify order as class and type.
            field.AddComponentParameter(265, "ValueChanged", EventCallback.Factory.Create<TagAccessType>(this,
                v => Page.CommitModbusRow(row, () =>
                {
                    row.Access = v;
                    row.OnAccessChanged();
                })));
            field.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(266, " ");
        builder.OpenElement(267, "div");
        builder.AddAttribute(268, "style", "flex:2 1 260px");
        builder.OpenComponent<LabelledField>(269);
        builder.AddComponentParameter(270, "Label", L["Row_SourceLabel"].Value);
        builder.AddComponentParameter(271, "LabelClass", "cn-field-label");
        builder.AddAttribute(272, "ChildContent", (RenderFragment)(field =>
        {
            // The source picker works on string keys: its items come from
            // Workspace.ChoicesFor(row), it shows each choice's Name, and it stores the chosen Key
            // in row.SourceKey.
            field.OpenComponent<ComboBox<ServedSourceChoice, string>>(273);
            field.AddComponentParameter(274, "Items", Workspace.ChoicesFor(row));
            field.AddComponentParameter(275, "DisplaySelector", new Func<ServedSourceChoice, string>(choice => choice.Name));
            field.AddComponentParameter(276, "ValueSelector", new Func<ServedSourceChoice, string>(choice => choice.Key));
            field.AddComponentParameter(277, "Value", row.SourceKey);
            field.AddComponentParameter(278, "ValueChanged", EventCallback.Factory.Create<string>(this,
                v => Page.CommitModbusRow(row, () => row.SourceKey = v)));
            field.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // The alarm value picker appears only when the row asks for it, and names each value
        // through the Row_AlarmValue_ key built from the enum name.
        if (row.ShowAlarmValue)
        {
            builder.OpenElement(279, "div");
            builder.AddAttribute(280, "class", "cn-stage-fields");
            builder.OpenElement(281, "div");
            builder.OpenComponent<LabelledField>(282);
            builder.AddComponentParameter(283, "Label", L["Row_AlarmValueLabel"].Value);
            builder.AddComponentParameter(284, "LabelClass", "cn-field-label");
            builder.AddAttribute(285, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<ComboBox<ServedAlarmValue, ServedAlarmValue>>(286);
                field.AddComponentParameter(287, "Items", ModbusMapRow.AlarmValues);
                field.AddComponentParameter(288, "DisplaySelector", new Func<ServedAlarmValue, string>(value => AlarmValueName(value)));
                field.AddComponentParameter(289, "ValueSelector", new Func<ServedAlarmValue, ServedAlarmValue>(value => value));
                field.AddComponentParameter(290, "Value", row.AlarmValue);
                field.AddComponentParameter(291, "ValueChanged", EventCallback.Factory.Create<ServedAlarmValue>(this,
                    v => Page.CommitModbusRow(row, () => row.AlarmValue = v)));
                field.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(292, "div");
        builder.AddAttribute(293, "class", "cn-compatibility-note cn-network-help");
        // With one register the help names just that register; otherwise it names the range. For
        // example, Register 40005 with LastRegister 40027 takes the range form.
        builder.AddContent(294, row.Registers == 1
            ? L["Row_SpanOne", row.Register].Value
            : L["Row_Span", row.Register, row.LastRegister].Value);
        builder.AddMarkupContent(295, " ");
        // The alarm note takes precedence; only non-alarm rows are told whether they are writable
        // or read-only.
        builder.AddContent(296, row.IsAlarm
            ? L["Row_AlarmNote"].Value
            : row.Writable ? L["Row_WritableNote"].Value : L["Row_ReadOnlyNote"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(297, " ");

        builder.OpenElement(298, "div");
        builder.AddAttribute(299, "class", "cn-line-summary");
        builder.OpenElement(300, "span");
        builder.AddContent(301, L["Row_ValueNow", ModbusServerText.Value(reading)].Value);
        builder.CloseElement();
        // Gap returns null when there is nothing to report, and then the status span is left out.
        string? gap = ModbusServerText.Gap(reading.Gap, LayerText);
        if (gap != null)
        {
            builder.OpenElement(302, "span");
            builder.AddAttribute(303, "role", "status");
            builder.AddContent(304, gap);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// Observes the workspace and fetches the firewall rule's state when the panel opens.
    protected override void OnInitialized()
    {
        // The workspace is handed to Observe before the first render, and the firewall-state
        // refresh is started here, once per panel instance.
        Observe(Workspace);
        Page.RefreshModbusFirewallStateAsync();
    }

    /// The firewall rule's state as the dot tints it.
    private static StateDot.DotState FirewallDot(FirewallRuleState state) => state switch
    {
        FirewallRuleState.Allowed => StateDot.DotState.Success,
        FirewallRuleState.NotConfigured => StateDot.DotState.Caution,
        _ => StateDot.DotState.Neutral,
    };

    /// An address's class as words.
    private static string ClassName(ModbusMapRow row) => row.Area.ToString();

    /// The type as words.
    private static string TypeName(ModbusMapRow row) => row.DataType.ToString();

    /// The address span, "40021"; "40005-40027".
    private static string Span(ModbusMapRow row) => row.Registers == 1
        ? row.Register.ToString(System.Globalization.CultureInfo.InvariantCulture)
        : row.Register.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-" +
          row.LastRegister.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// Why an access option cannot be offered: write access on a class that takes no writes.
    private string? AccessOptionTooltip(ModbusMapRow row, TagAccessType access) =>
        access != TagAccessType.ReadOnly && !row.CanTakeWrites
            ? (row.IsAlarm ? L["Row_AlarmTakesNoWrites"].Value : L["Row_ClassTakesNoWrites"].Value)
            : null;

    /// A source key's current name for the picker.
    private string? SourceName(ModbusMapRow row) => Workspace.SourceNameOf(row);

    /// An alarm value, as words.
    private string AlarmValueName(ServedAlarmValue value) =>
        L[$"Row_AlarmValue_{value}"].Value;

    /// The server's health as the header dot tints it.
    private static StateDot.DotState HealthDot(Application.Presentation.Connector.ConnectionHealth health) => health switch
    {
        Application.Presentation.Connector.ConnectionHealth.Online => StateDot.DotState.Success,
        Application.Presentation.Connector.ConnectionHealth.Partial => StateDot.DotState.Caution,
        Application.Presentation.Connector.ConnectionHealth.Offline => StateDot.DotState.Critical,
        _ => StateDot.DotState.Neutral,
    };

}
