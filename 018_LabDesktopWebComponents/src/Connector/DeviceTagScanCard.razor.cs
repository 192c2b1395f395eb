/*
 * Renders one device's tag-scan panel straight into the render tree and takes all of its state
 * from Page. Each render first asks Page for progress text. If there is any, it draws only a live
 * status line and stops. Otherwise it asks for the scan offer and draws nothing when there is
 * none. With an offer it draws a header with the title, the selection summary, an Add button (only
 * when the page allows configuring the connector) and a Dismiss button, then an optional cut
 * notice, then the tags. The tags appear as a DiscoveredTagTreeGrid when the offer has a tag tree,
 * or else as a flat four-column DataGrid. Button clicks call Page commands, and checkbox changes
 * update the offer's items or rows in place.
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
/// The per-device tag-scan panel: while a scan of the device runs it shows a progress state; when the result is
/// ready it shows the proposed tags (an add / tag (name + path) / type / access checklist) with an "Add tags"
/// action for operators who may configure the connector and a "Dismiss".
/// </summary>
public class DeviceTagScanCard : ComponentBase
{
    /// <summary>
    /// Icon glyphs are built once from fixed code points and shared by every instance of the card;
    /// Icon receives them as its Glyph parameter.
    /// </summary>
    private static readonly string AddGlyph = char.ConvertFromUtf32(0xE00D);
    private static readonly string DismissGlyph = char.ConvertFromUtf32(0xE6CB);

    /// <summary>
    /// Page owns all scan state and commands and the card keeps none of its own, so every value
    /// shown is read again from Page and Device on each render.
    /// </summary>
    [Parameter, EditorRequired] public Pages.Connector Page { get; set; } = default!;
    [Parameter, EditorRequired] public DeviceNode Device { get; set; } = default!;

    [Inject] private IStringLocalizer<Application.Resources.ConnectorStrings> LayerText { get; set; } = default!;
    [Inject] private IStringLocalizer<ConnectorStrings> L { get; set; } = default!;

    /// <summary>
    /// The integer passed with each builder call is a sequence number that Blazor's diff uses to
    /// match output across renders; each must stay a fixed literal unique to its place in the
    /// source, so keep the existing numbers when moving code and give new calls fresh ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        string? progress = Page.DeviceScanProgressText(Device);
        // Progress wins over the offer: while Page returns progress text, the card shows only this
        // status block and returns, so the two are never shown together.
        if (progress != null)
        {
            builder.OpenElement(0, "div");
            // When the page is not awaiting cleanup, the conditional yields null, which
            // concatenates as empty and leaves the two base classes plus a trailing space.
            builder.AddAttribute(1, "class", "cn-panel-sub cn-discovery-progress " + (Page.IsAwaitingDiscoveryDriverCleanup ? "awaiting-cleanup" : null));
            builder.AddAttribute(2, "role", "status");
            // A polite live region lets screen readers announce progress changes without
            // interrupting the user.
            builder.AddAttribute(3, "aria-live", "polite");
            builder.AddContent(4, progress);
            builder.CloseElement();
            return;
        }

        DiscoveredDeviceItem? offer = Page.DeviceScanOffer(Device);
        // With no progress and no offer there is nothing to show for this device, so the card
        // renders no markup at all.
        if (offer == null)
            return;

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "cn-card cn-device-scan");
        builder.AddAttribute(7, "data-doc-region", "connector.discover-tags");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "cn-table-head");
        builder.OpenElement(10, "div");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "cn-card-title");
        builder.AddContent(13, L["DeviceScan_Title"].Value);
        builder.CloseElement();
        // Literal spaces between elements keep the whitespace that a .razor template would leave
        // between tags.
        builder.AddMarkupContent(14, " ");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "cn-device-scan-sub");
        // The localized subtitle is formatted with the offer's selection summary; because every
        // tick re-renders this card, the summary follows the checkboxes.
        builder.AddContent(17, L["DeviceScan_Sub", offer.SelectionSummary(LayerText)].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(18, " ");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "cn-table-head-actions");
        // Operators without configure rights see only the Dismiss button.
        if (Page.CanConfigureConnector)
        {
            builder.OpenComponent<Button>(21);
            builder.AddComponentParameter(22, "Accent", true);
            // Add is disabled when Page reports a block reason for this offer or when an add of it
            // is already running; the same reason is the tooltip, so a null reason gives no
            // tooltip.
            builder.AddComponentParameter(23, "Disabled", Page.DeviceScanAddBlockReason(offer) != null || Page.IsAddingDiscovered(offer));
            builder.AddComponentParameter(24, "Tooltip", Page.DeviceScanAddBlockReason(offer));
            builder.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create(this, () => Page.AddDeviceScanTagsCommand(Device)));
            builder.AddAttribute(26, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<Icon>(27);
                content.AddComponentParameter(28, "Glyph", AddGlyph);
                content.AddComponentParameter(29, "Size", 16);
                content.CloseComponent();
                content.AddMarkupContent(30, " ");
                content.OpenElement(31, "span");
                // The label switches to the adding text while the add runs, matching the disabled
                // state set above.
                content.AddContent(32, Page.IsAddingDiscovered(offer) ? L["Scan_Adding"].Value : L["Scan_AddTags"].Value);
                content.CloseElement();
            }));
            builder.CloseComponent();
        }
        builder.OpenComponent<Button>(33);
        // Dismiss is locked while any driver operation is active or while this offer is being
        // added.
        builder.AddComponentParameter(34, "Disabled", Page.IsDriverOperationActive || Page.IsAddingDiscovered(offer));
        builder.AddComponentParameter(35, "Tooltip", Page.DriverBusyRowReason);
        // Each callback is created with this card as its receiver, so the card re-renders after
        // the handler runs.
        builder.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create(this, () => { Page.DismissDeviceScanCommand(); }));
        builder.AddAttribute(37, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<Icon>(38);
            content.AddComponentParameter(39, "Glyph", DismissGlyph);
            content.AddComponentParameter(40, "Size", 15);
            content.CloseComponent();
            content.OpenElement(41, "span");
            content.AddContent(42, L["Scan_Dismiss"].Value);
            content.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        string? cut = Page.DeviceScanCutText(Device);
        // This optional notice from Page appears between the header and the list, and only when
        // Page returns text for it.
        if (cut != null)
        {
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "cn-panel-sub");
            builder.AddAttribute(45, "role", "status");
            builder.AddContent(46, cut);
            builder.CloseElement();
        }

        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "cn-device-scan-list");
        IReadOnlyList<DiscoveredTagRow>? tree = offer.TagTree;
        // A tag tree takes precedence; the flat list over offer.Tags is used only when TagTree is
        // null.
        if (tree != null)
        {
            builder.OpenComponent<DiscoveredTagTreeGrid>(49);
            builder.AddComponentParameter(50, "Rows", tree);
            builder.AddComponentParameter(51, "Disabled", Page.IsDriverOperationActive);
            builder.AddComponentParameter(52, "AddsToExistingDevice", true);
            // The do-nothing handler is still needed: it is created with this card as receiver, so
            // invoking it after a tick re-renders the card and the summary and Add button reflect
            // the new selection.
            builder.AddComponentParameter(53, "OnTicked", EventCallback.Factory.Create(this, () => { }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<DataGrid<DiscoveredTagItem>>(54);
            builder.AddComponentParameter(55, "Items", offer.Tags);
            builder.AddComponentParameter(56, "Compact", true);
            builder.AddComponentParameter(57, "Virtualized", false);
            builder.AddAttribute(58, "Columns", (RenderFragment)(columns =>
            {
                columns.OpenComponent<DataColumn<DiscoveredTagItem>>(59);
                columns.AddComponentParameter(60, "Header", L["Scan_ColumnAdd"].Value);
                columns.AddComponentParameter(61, "Width", "50px");
                columns.AddAttribute(62, "CellTemplate", (RenderFragment<DiscoveredTagItem>)(item => cell =>
                {
                    cell.OpenComponent<Checkbox>(63);
                    cell.AddComponentParameter(64, "Value", item.IsSelected);
                    // Ticking writes straight into the item, and the card's re-render after this
                    // callback refreshes the header.
                    cell.AddComponentParameter(65, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => { item.IsSelected = v; }));
                    cell.AddComponentParameter(66, "Disabled", Page.IsDriverOperationActive);
                    cell.AddComponentParameter(67, "AriaLabel", L["Scan_AddValueLabel", item.Name].Value);
                    cell.CloseComponent();
                }));
                columns.CloseComponent();
                columns.AddMarkupContent(68, " ");

                columns.OpenComponent<DataColumn<DiscoveredTagItem>>(69);
                columns.AddComponentParameter(70, "Header", L["Scan_ColumnTag"].Value);
                columns.AddComponentParameter(71, "Width", "*");
                columns.AddAttribute(72, "CellTemplate", (RenderFragment<DiscoveredTagItem>)(item => cell =>
                {
                    cell.OpenElement(73, "span");
                    cell.AddAttribute(74, "class", "cn-discovered-tag-name");
                    cell.AddAttribute(75, "title", item.Name);
                    cell.AddContent(76, item.Name);
                    cell.CloseElement();
                    string? path = item.Source.DiscoveredPath;
                    // The path line appears only for a non-empty discovered path; both spans carry
                    // their full text as a title, so values cut off by the column width stay
                    // readable.
                    if (!string.IsNullOrEmpty(path))
                    {
                        cell.OpenElement(77, "span");
                        cell.AddAttribute(78, "class", "cn-discovered-tag-path");
                        cell.AddAttribute(79, "title", path);
                        cell.AddContent(80, path);
                        cell.CloseElement();
                    }
                }));
                columns.CloseComponent();
                columns.AddMarkupContent(81, " ");

                columns.OpenComponent<DataColumn<DiscoveredTagItem>>(82);
                columns.AddComponentParameter(83, "Header", L["Scan_ColumnType"].Value);
                columns.AddComponentParameter(84, "Width", "100px");
                columns.AddComponentParameter(85, "TextSelector", new Func<DiscoveredTagItem, string>(t => t.TypeText));
                columns.CloseComponent();
                columns.AddMarkupContent(86, " ");

                columns.OpenComponent<DataColumn<DiscoveredTagItem>>(87);
                columns.AddComponentParameter(88, "Header", L["Scan_ColumnAccess"].Value);
                columns.AddComponentParameter(89, "Width", "110px");
                // Access text is localized through LayerText, while the type column shows TypeText
                // as it is.
                columns.AddComponentParameter(90, "TextSelector", new Func<DiscoveredTagItem, string>(t => t.AccessText(LayerText)));
                columns.CloseComponent();
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}
