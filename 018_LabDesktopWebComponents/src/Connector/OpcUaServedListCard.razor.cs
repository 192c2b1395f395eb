/*
 * Renders a card that lists the rows an OPC UA server serves, with add and delete actions, a grid
 * of rows, and an editor for the selected row. Row data, node names, refusals and source choices
 * come from the injected OpcUaServerWorkspace. Selection, permissions and the add, delete and
 * commit commands belong to the Connector page passed in as Page. Edits made in the editor go back
 * through Page.CommitOpcUaRow rather than straight to the workspace. OnInitialized registers the
 * workspace with the base component's Observe, so the card renders from workspace state the page
 * and workspace share.
 */
using Lab.Desktop.Application.Presentation;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

using Button = Lab.Desktop.Web.Components.Shared.Inputs.Button;

namespace Lab.Desktop.Web.Components.Connector;

public class OpcUaServedListCard : Shared.ObservingComponent
{
    /// <summary>
    /// The glyph strings are built once per type and shared by every instance of the card.
    /// </summary>
    private static readonly string AddGlyph = char.ConvertFromUtf32(0xE00D); // Add

    private static readonly string DeleteGlyph = char.ConvertFromUtf32(0xE667); // Delete

    /// <summary>
    /// Every render reads Page for permissions, selection and commands, so the card cannot render
    /// without it.
    /// </summary>
    [Parameter, EditorRequired]
    public Pages.Connector Page { get; set; } = default!;

    /// <summary>
    /// The same workspace instance supplies the grid rows and is the one passed to Observe in
    /// OnInitialized.
    /// </summary>
    [Inject]
    private OpcUaServerWorkspace Workspace { get; set; } = default!;

    /// <summary>
    /// Used only to turn access values into display names through ConnectorOptionNames, in the grid
    /// column and the access combo box.
    /// </summary>
    [Inject]
    private IStringLocalizer<ConnectorStrings> ConnectorText { get; set; } = default!;

    [Inject]
    private IStringLocalizer<OpcUaStrings> L { get; set; } = default!;

    /// <summary>
    /// The tree is written by hand, so every sequence number is a fixed literal tied to one source
    /// position. The conditional blocks (actions, caution note, editor) use their own numbers, so
    /// Blazor's diff can tell them apart when they appear or disappear between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "cn-card cn-networks");
        // The section's accessible name reuses the visible list title text.
        builder.AddAttribute(2, "aria-label", L["List_Title"].Value);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "cn-table-head");
        builder.OpenElement(5, "div");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "cn-card-title");
        builder.AddContent(8, L["List_Title"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(9, "\r\n            ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "cn-panel-sub");
        builder.AddContent(12, L["List_Sub"].Value);
        builder.CloseElement();
        builder.CloseElement();

        // Without configure permission the header holds only the title block, with no add or
        // delete buttons.
        if (Page.CanConfigureConnector)
        {
            // Selection and delete reason are read once here, so the delete button's Disabled flag
            // and its Tooltip agree within one render.
            var selected = Page.SelectedOpcUaRow;
            var deleteReason = Page.OpcUaRowDeleteReason;
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "cn-table-head-actions");

            builder.OpenComponent<Button>(15);
            // A non-null add reason both disables the button and becomes its tooltip, so the user
            // sees why adding is blocked.
            builder.AddComponentParameter(16, "Disabled", Page.OpcUaRowAddReason != null);
            builder.AddComponentParameter(17, "Tooltip", Page.OpcUaRowAddReason);
            builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create(this, () => Page.AddOpcUaRowCommand()));
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<Icon>(20);
                content.AddComponentParameter(21, "Glyph", AddGlyph);
                content.AddComponentParameter(22, "Size", 16);
                content.CloseComponent();
                content.OpenElement(23, "span");
                content.AddContent(24, L["List_New"].Value);
                content.CloseElement();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(25, "\r\n                ");

            builder.OpenComponent<DangerButton>(26);
            builder.AddComponentParameter(27, "Subtle", true);
            builder.AddComponentParameter(28, "Disabled", deleteReason != null);
            // The tooltip follows a fixed precedence: the delete reason if there is one, otherwise
            // a named tooltip for the selected row, otherwise no tooltip. For example, with no
            // reason and a selected row whose source name is "Pump1", the tooltip is
            // List_DeleteTooltip formatted with "Pump1".
            builder.AddComponentParameter(29, "Tooltip", deleteReason ?? (selected is null ? null : DeleteTooltip(selected)));
            builder.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create(this, () => Page.DeleteSelectedOpcUaRowCommand()));
            builder.AddAttribute(31, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<Icon>(32);
                content.AddComponentParameter(33, "Glyph", DeleteGlyph);
                content.AddComponentParameter(34, "Size", 16);
                content.CloseComponent();
                content.OpenElement(35, "span");
                content.AddContent(36, L["List_Delete"].Value);
                content.CloseElement();
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }
        builder.CloseElement();

        // The caution note sits between the header and the grid and uses role status, so it is
        // announced without interrupting the user.
        if (Workspace.ServesNothing)
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "ui-note-caution");
            builder.AddAttribute(39, "role", "status");
            builder.AddContent(40, L["List_ServesNothing"].Value);
            builder.CloseElement();
        }

        builder.OpenComponent<DataGrid<OpcUaServedRow>>(41);
        builder.AddComponentParameter(42, "Items", Workspace.Rows);
        builder.AddComponentParameter(43, "Virtualized", false);
        builder.AddComponentParameter(44, "Compact", true);
        builder.AddComponentParameter(45, "EmptyText", L["List_Empty"].Value);
        // The grid keeps no selection of its own: it asks Page whether each row is selected and
        // reports clicks to Page.SelectOpcUaRow.
        builder.AddComponentParameter(46, "IsRowSelected", new Func<OpcUaServedRow, bool>(Page.IsOpcUaRowSelected));
        builder.AddComponentParameter(47, "OnRowSelected", EventCallback.Factory.Create<OpcUaServedRow>(this, new Action<OpcUaServedRow>(Page.SelectOpcUaRow)));
        // The as cast passes null when the page's reveal target is not an OpcUaServedRow, so rows
        // of another type are never revealed here.
        builder.AddComponentParameter(48, "RevealRow", Page.RevealRow as OpcUaServedRow);
        builder.AddAttribute(49, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<DataColumn<OpcUaServedRow>>(50);
            columns.AddComponentParameter(51, "Header", L["List_ColumnSource"].Value);
            columns.AddComponentParameter(52, "Width", "2*");
            columns.AddComponentParameter(53, "TextSelector", new Func<OpcUaServedRow, string>(served => SourceName(served)));
            columns.CloseComponent();
            columns.AddMarkupContent(54, "\r\n            ");

            columns.OpenComponent<DataColumn<OpcUaServedRow>>(55);
            columns.AddComponentParameter(56, "Header", L["List_ColumnAccess"].Value);
            columns.AddComponentParameter(57, "Width", "140px");
            columns.AddComponentParameter(58, "TextSelector", new Func<OpcUaServedRow, string>(served => AccessName(served)));
            columns.CloseComponent();
            columns.AddMarkupContent(59, "\r\n            ");

            columns.OpenComponent<DataColumn<OpcUaServedRow>>(60);
            columns.AddComponentParameter(61, "Header", L["List_ColumnNode"].Value);
            columns.AddComponentParameter(62, "Width", "2*");
            columns.AddComponentParameter(63, "CellClass", "mono");
            // When the workspace has no node for a row, the cell shows an empty string.
            columns.AddComponentParameter(64, "TextSelector", new Func<OpcUaServedRow, string>(served => Workspace.NodeOf(served) ?? string.Empty));
            columns.CloseComponent();
        }));
        builder.CloseComponent();

        // The editor renders only while a row is selected.
        var row = Page.SelectedOpcUaRow;
        if (row is not null)
        {
            var refusal = Workspace.RefusalOf(row);
            var node = Workspace.NodeOf(row);
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "cn-network-editor");
            // Keying the editor on the row id makes Blazor discard and rebuild the editor when the
            // selection moves to another row, instead of reusing input components that hold the
            // previous row's state.
            builder.SetKey(row.Id);

            // A refusal from the workspace is shown above the fields with role alert.
            if (refusal != null)
            {
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "ui-note-caution");
                builder.AddAttribute(69, "role", "alert");
                builder.AddContent(70, refusal);
                builder.CloseElement();
            }

            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "cn-stage-fields");

            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "style", "flex:2 1 260px");
            builder.OpenComponent<LabelledField>(75);
            builder.AddComponentParameter(76, "Label", L["Row_SourceLabel"].Value);
            builder.AddComponentParameter(77, "LabelClass", "cn-field-label");
            builder.AddAttribute(78, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<ComboBox<ServedSourceChoice, string>>(79);
                // The available sources are computed per row, so each row can offer a different
                // list.
                content.AddComponentParameter(80, "Items", Workspace.ChoicesFor(row));
                content.AddComponentParameter(81, "DisplaySelector", new Func<ServedSourceChoice, string>(choice => choice.Name));
                content.AddComponentParameter(82, "ValueSelector", new Func<ServedSourceChoice, string>(choice => choice.Key));
                content.AddComponentParameter(83, "Value", row.SourceKey);
                content.AddComponentParameter(84, "ValueChanged", EventCallback.Factory.Create<string>(this, v =>
                {
                    // The change is wrapped in an action and handed to Page.CommitOpcUaRow, which
                    // decides how the assignment is applied. The row is the one captured when this
                    // editor was rendered.
                    Page.CommitOpcUaRow(row, () => row.SourceKey = v);
                }));
                content.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(85, "\r\n                ");

            builder.OpenElement(86, "div");
            builder.OpenComponent<LabelledField>(87);
            builder.AddComponentParameter(88, "Label", L["Row_AccessLabel"].Value);
            builder.AddComponentParameter(89, "LabelClass", "cn-field-label");
            builder.AddAttribute(90, "ChildContent", (RenderFragment)(content =>
            {
                // Command sources have no selectable access. A fixed "callable" label replaces the
                // combo box, and the early return skips the combo box entirely.
                if (row.SourceKind == ServedSourceKind.Command)
                {
                    content.OpenElement(91, "div");
                    content.AddAttribute(92, "class", "field-value");
                    content.AddAttribute(93, "style", "padding-top:var(--space-2)");
                    content.AddContent(94, L["Row_AccessCallable"].Value);
                    content.CloseElement();
                    return;
                }
                content.OpenComponent<ComboBox<TagAccessType, TagAccessType>>(95);
                content.AddComponentParameter(96, "Items", OpcUaServedRow.Accesses);
                content.AddComponentParameter(97, "DisplaySelector", new Func<TagAccessType, string>(access => ConnectorOptionNames.For(access, ConnectorText)));
                content.AddComponentParameter(98, "ValueSelector", new Func<TagAccessType, TagAccessType>(access => access));
                // ReadOnly is always selectable. Every other access option is disabled when the
                // source takes no writes. AccessOptionTooltip tests the same condition, so each
                // disabled option carries the reason.
                content.AddComponentParameter(99, "OptionDisabled", new Func<TagAccessType, bool>(access => access != TagAccessType.ReadOnly && !Workspace.SourceTakesWrites(row)));
                content.AddComponentParameter(100, "OptionTooltip", new Func<TagAccessType, string?>(access => AccessOptionTooltip(row, access)));
                content.AddComponentParameter(101, "Value", row.Access);
                content.AddComponentParameter(102, "ValueChanged", EventCallback.Factory.Create<TagAccessType>(this, v =>
                {
                    Page.CommitOpcUaRow(row, () => row.Access = v);
                }));
                content.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(103, "\r\n\r\n            ");

            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "cn-compatibility-note cn-network-help");
            // The help note is always shown; RowNote picks its text from the row's source kind and
            // whether a node exists.
            builder.AddContent(106, RowNote(row, node));
            builder.CloseElement();

            // The node line appears only when the workspace resolves a node for the row.
            if (node != null)
            {
                builder.OpenElement(107, "div");
                builder.AddAttribute(108, "class", "cn-line-summary");
                builder.OpenElement(109, "span");
                builder.AddContent(110, L["Row_NodeLabel"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(111, "\r\n                    ");
                builder.OpenElement(112, "span");
                builder.AddAttribute(113, "class", "mono");
                builder.AddContent(114, node);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // Closes the section opened with sequence 0.
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Runs once for the component's lifetime, before the first render.
        Observe(Workspace);
    }

    /// <summary>
    /// An empty source name is replaced with a placeholder. Length is read directly, so
    /// SourceNameOf is expected to return a non-null string.
    /// </summary>
    private string SourceName(OpcUaServedRow row)
    {
        var name = Workspace.SourceNameOf(row);
        return name.Length == 0 ? L["Row_NoSource"].Value : name;
    }

    /// <summary>
    /// Uses the same rule as the editor: command rows show the callable label, and every other kind
    /// shows its access name.
    /// </summary>
    private string AccessName(OpcUaServedRow row) =>
        row.SourceKind == ServedSourceKind.Command
            ? L["Row_AccessCallable"].Value
            : ConnectorOptionNames.For(row.Access, ConnectorText);

    /// <summary>
    /// With no source name the tooltip uses a generic text. Otherwise the name is passed as a
    /// format argument to the localized string.
    /// </summary>
    private string DeleteTooltip(OpcUaServedRow row)
    {
        var name = Workspace.SourceNameOf(row);
        return name.Length == 0
            ? L["List_DeleteTooltipNoSource"].Value
            : L["List_DeleteTooltip", name].Value;
    }

    private string? AccessOptionTooltip(OpcUaServedRow row, TagAccessType access) =>
        access == TagAccessType.ReadOnly || Workspace.SourceTakesWrites(row)
            ? null
            : L["Row_SourceTakesNoWrites"].Value;

    /// <summary>
    /// The checks run in order: a missing source kind comes first, then a missing node, then the
    /// note for the kind. Any kind other than Alarm or Command is split on row.Writable. For
    /// example, a non-alarm, non-command row with a node and Writable false gets Row_ReadOnlyNote.
    /// </summary>
    private string RowNote(OpcUaServedRow row, string? node)
    {
        if (row.SourceKind is null)
            return L["Row_NoSourceNote"].Value;
        if (node is null)
            return L["Row_MissingNote"].Value;
        return row.SourceKind switch
        {
            ServedSourceKind.Alarm => L["Row_AlarmNote"].Value,
            ServedSourceKind.Command => L["Row_CommandNote"].Value,
            _ => row.Writable ? L["Row_WritableNote"].Value : L["Row_ReadOnlyNote"].Value,
        };
    }
}
