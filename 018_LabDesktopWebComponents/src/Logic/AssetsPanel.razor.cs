/*
 * Renders the image library for the logic workspace: a header shell with a count pill, then one
 * body chosen on each render. The body is an inline rename editor when the editor flag is set and
 * an asset is selected, an empty-state note when the workspace has no assets, or a collection
 * layout with filters, a card grid and an inspector for the selected image. Almost all state lives
 * on the shared Page object: cards call Page.SelectAsset, the inspector's buttons call EditAsset
 * and DeleteAssetRowAsync, and the rename field calls back into Page for preview and commit. After
 * a render, OnAfterRenderAsync reads the selected image's pixel size through JavaScript interop
 * once per selection, stores it in _dimensions and asks for another render so the inspector can
 * show it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Application.Presentation.Process;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Logic;

/// <summary>
/// The ASSETS workspace: the `Images` node's browsable library. Selecting a card shows its preview and details in
/// the inspector, with an edit button that swaps in an inline rename editor.
/// Reuses the shared <see cref="AssetCardGrid{T}"/> / <see cref="AssetOriginFilter"/> / <see cref="AssetPageSizeFilter"/>.
/// </summary>
public class AssetsPanel : ComponentBase
{
    /// <summary>
    /// Injected; the panel's labels, counts and alt texts are looked up through this by resource
    /// key, some with format arguments such as a name or a count.
    /// </summary>
    [Inject]
    private IStringLocalizer<LogicStrings> L { get; set; } = null!;

    /// <summary>
    /// Injected runtime; OnAfterRenderAsync is its one user, asking the browser for the detail
    /// image's pixel size.
    /// </summary>
    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Wraps the interop call in OnAfterRenderAsync, which hands it the JavaScript function name
    /// and a text describing the fallback; _dimensions is reset to the dash before that call and
    /// changes only when a valid size comes back.
    /// </summary>
    readonly InteropGuard _interop = new(LogSource.Web, "Web logic");

    /// <summary>The detail preview's image element, whose pixel size is read through interop.</summary>
    ElementReference _detailImage;

    /// <summary>The real pixel size of the selected image, or "—" until it is measured.</summary>
    string _dimensions = "—";

    /// <summary>The id of the asset whose pixel size was last measured.</summary>
    Guid? _measuredAssetId;

    /// <summary>The shared logic workspace.</summary>
    [Parameter, EditorRequired]
    public Lab.Desktop.Web.Components.Pages.Logic Page { get; set; } = null!;

    /// <summary>
    /// Compares ids rather than references, so a card stays highlighted even if the row list holds
    /// a different object for the same asset; with no selection the left side is null and no id
    /// matches.
    /// </summary>
    bool IsSelected(AssetRow asset) => Page.SelectedAsset?.Id == asset.Id;

    /// <summary>
    /// Uses the singular resource only when count is exactly 1 and passes no argument to it; any
    /// other count, zero included, formats the plural resource with the count, e.g. Count(5, one,
    /// many) looks up many with 5.
    /// </summary>
    string Count(int count, string one, string many) => count == 1 ? L[one] : L[many, count];

    /// <summary>
    /// The URL of a stored image, built from its file-name leaf. Null when the row stores no path, so no image
    /// is requested.
    /// </summary>
    static string? UrlFor(AssetRow asset)
    {
        // Only the last segment of the stored path is used, e.g. "data/images/logo one.png"
        // becomes "/asset-files/logo%20one.png", so no directory part reaches the browser. A null
        // or empty path fails the length pattern and yields null.
        var path = asset.Path;
        return path is { Length: > 0 }
            ? $"/asset-files/{Uri.EscapeDataString(System.IO.Path.GetFileName(path))}"
            : null;
    }

    /// <summary>
    /// Builds the whole panel on each render. The integer first argument of each builder call is
    /// the sequence number the renderer uses to match frames between renders, so these numbers must
    /// stay constant and in increasing source order; reusing or reordering them would mismatch
    /// elements during diffing.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The nested fragment lambdas below read the component's members through this one captured
        // reference.
        var panel = this;

        // The shell receives the header values plus two fragments: Pills holds the count badge and
        // ChildContent holds the body chosen below.
        __builder.OpenComponent<AssetLibraryShell>(0);
        __builder.AddComponentParameter(1, "Glyph", NodeGlyphs.Images);
        __builder.AddComponentParameter(2, "Title", (string)panel.L["Assets_Images"]);
        __builder.AddComponentParameter(3, "Description", (string)panel.L["Images_Description"]);
        __builder.AddComponentParameter(4, "Mode", panel.Page.ImagesMode);
        __builder.AddComponentParameter(5, "Busy", panel.Page.AssetCommandBusy);
        // The shell gets Page's read-only reason text; the editor and inspector controls
        // separately disable themselves from CanConfigureLogic and AssetCommandBusy.
        __builder.AddComponentParameter(6, "ReadOnlyReason", panel.Page.LogicConfigurePermissionReason);
        __builder.AddAttribute(7, "Pills", new RenderFragment(__builder2 =>
        {
            __builder2.OpenElement(8, "span");
            __builder2.AddAttribute(9, "class", "lg-asset-total");
            // Counts from Workspace.ImageCount, not from the rows on the current page.
            __builder2.AddContent(10, panel.Count(panel.Page.Workspace.ImageCount, "Assets_OneImage", "Assets_Images_Count"));
            __builder2.CloseElement();
        }));
        __builder.AddAttribute(11, "ChildContent", new RenderFragment(__builder2 =>
        {
            // Declared here because the editor branch fills them and then returns early; the
            // rename callbacks capture editing and read it later, when the field calls them.
            AssetRow? editing;
            string? url;
            // The editor replaces the whole library body, but only when there is a selected asset;
            // with the flag set and no selection, control falls through to the empty-state or
            // collection branches below.
            if (panel.Page.ImageEditorOpen)
            {
                editing = panel.Page.SelectedAsset;
                if (editing is not null)
                {
                    __builder2.OpenElement(12, "section");
                    __builder2.AddAttribute(13, "class", "ui-collection-editor");
                    __builder2.AddAttribute(14, "aria-label", panel.L["Images_EditLabel"]);
                    __builder2.OpenElement(15, "div");
                    __builder2.AddAttribute(16, "class", "lg-asset-editor-heading");
                    __builder2.OpenElement(17, "div");
                    __builder2.OpenElement(18, "h3");
                    // The heading reuses the Colors_EditHeading resource, formatted with the
                    // image's name.
                    __builder2.AddContent(19, panel.L["Colors_EditHeading", editing.Name]);
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(20, "\r\n                        ");
                    __builder2.OpenElement(21, "div");
                    __builder2.AddAttribute(22, "class", "field-description");
                    __builder2.AddContent(23, panel.L["Images_EditHint"]);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(24, "\r\n                    ");
                    __builder2.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.Button>(25);
                    __builder2.AddComponentParameter(26, "Disabled", panel.Page.AssetCommandBusy);
                    // Back closes the editor through Page and is disabled while an asset command
                    // is running.
                    __builder2.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create(panel, panel.Page.CloseImageEditor));
                    __builder2.AddAttribute(28, "ChildContent", new RenderFragment(__builder3 =>
                    {
                        __builder3.AddContent(29, panel.L["Asset_Back"]);
                    }));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(30, "\r\n\r\n                ");
                    __builder2.OpenElement(31, "div");
                    __builder2.AddAttribute(32, "class", "lg-image-editor-grid");
                    __builder2.OpenElement(33, "div");
                    __builder2.AddAttribute(34, "class", "lg-asset-editor-fields");
                    __builder2.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.LabelledField>(35);
                    __builder2.AddComponentParameter(36, "Label", (string)panel.L["Editor_NameLabel"]);
                    __builder2.AddComponentParameter(37, "Class", "ui-field-stack");
                    __builder2.AddAttribute(38, "ChildContent", new RenderFragment(__builder3 =>
                    {
                        __builder3.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.RenameField>(39);
                        // The field starts from the current name and hands preview and commit back
                        // to Page together with the captured row, so both act on the asset that
                        // was selected when this render ran.
                        __builder3.AddComponentParameter(40, "Value", editing.Name);
                        __builder3.AddComponentParameter(41, "AutoFocus", true);
                        // Disabled when the user cannot configure logic or while an asset command
                        // is in flight; the same condition guards the inspector's Edit and Delete
                        // buttons.
                        __builder3.AddComponentParameter(42, "Disabled", !panel.Page.CanConfigureLogic || panel.Page.AssetCommandBusy);
                        // Passes the field's cancellation token straight through, so Page's
                        // preview can observe it when the field cancels.
                        __builder3.AddComponentParameter(43, "PreviewAsync", (Func<string, System.Threading.CancellationToken, Task<ConfigurationRenamePreview>>)((value, token) => panel.Page.PreviewImageRenameAsync(editing, value, token)));
                        __builder3.AddComponentParameter(44, "CommitAsync", (Func<string, Task>)(value => panel.Page.CommitImageRenameAsync(editing, value)));
                        __builder3.CloseComponent();
                    }));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(45, "\r\n                        ");
                    __builder2.OpenElement(46, "div");
                    __builder2.AddAttribute(47, "class", "field-description");
                    __builder2.AddAttribute(48, "role", "status");
                    __builder2.AddContent(49, panel.L["Images_RenameNote"]);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(50, "\r\n\r\n                    ");
                    __builder2.OpenElement(51, "div");
                    __builder2.AddAttribute(52, "class", "lg-asset-preview-lg");
                    // With no stored path no img is rendered at all, so the preview box stays
                    // empty instead of requesting an image with an empty source.
                    url = UrlFor(editing);
                    if (url is not null)
                    {
                        __builder2.OpenElement(53, "img");
                        __builder2.AddAttribute(54, "src", url);
                        __builder2.AddAttribute(55, "alt", panel.L["Images_PreviewAlt", editing.Name]);
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    // Returning here skips the empty-state and collection markup, so the shell
                    // holds only the editor.
                    return;
                }
            }
            // Reached when the editor is closed or has no selection; with no assets at all a plain
            // note is shown instead of filters and an empty grid.
            if (!panel.Page.Workspace.HasAssets)
            {
                __builder2.OpenElement(56, "div");
                __builder2.AddAttribute(57, "class", "ui-empty-state lg-asset-library-empty");
                __builder2.OpenElement(58, "span");
                __builder2.AddAttribute(59, "class", "ui-empty-text");
                __builder2.AddContent(60, panel.L["Images_None"]);
                __builder2.CloseElement();
                __builder2.CloseElement();
                return;
            }
            __builder2.OpenComponent<CollectionLayout>(61);
            __builder2.AddComponentParameter(62, "CollectionLabel", (string)panel.L["Assets_Images"]);
            __builder2.AddComponentParameter(63, "InspectorLabel", (string)panel.L["Images_DetailsLabel"]);
            __builder2.AddComponentParameter(64, "WidthKey", "logic-assets");
            __builder2.AddComponentParameter(65, "HasSelection", panel.Page.SelectedAsset is not null);
            // The selection key goes through a local builder alias at sequence 66, which still
            // sits between 65 and 67, so the order rule holds. The key is the same ImageItemId
            // string that the selected card uses as its element id, or null when nothing is
            // selected.
            Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder keyBuilder = __builder2;
            int keySequence = 66;
            string keyName = "SelectionKey";
            AssetRow? current = panel.Page.SelectedAsset;

            keyBuilder.AddComponentParameter(keySequence, keyName, current is null ? (object?)null : Lab.Desktop.Web.Components.Pages.Logic.ImageItemId(current.Id));
            __builder2.AddComponentParameter(67, "NoSelectionText", (string)panel.L["Images_NoSelection"]);
            __builder2.AddAttribute(68, "Collection", new RenderFragment(__builder3 =>
            {
                __builder3.OpenElement(69, "div");
                __builder3.AddAttribute(70, "class", "ui-asset-filters");
                __builder3.OpenComponent<AssetOriginFilter>(71);
                __builder3.AddComponentParameter(72, "Value", panel.Page.ImageOrigin);
                // Writes straight to Page.ImageOrigin; because the callback is created with panel
                // as its receiver, the component re-renders after the assignment.
                __builder3.AddComponentParameter(73, "ValueChanged", EventCallback.Factory.Create<AssetOrigin>(panel, value => panel.Page.ImageOrigin = value));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(74, "\r\n                        ");
                __builder3.OpenComponent<AssetPageSizeFilter>(75);
                __builder3.AddComponentParameter(76, "Value", panel.Page.ImagePage.PageSize);
                // Page size is written on the ImagePage cursor itself, the same object handed to
                // the grid as Cursor, so the filter and the grid read one value.
                __builder3.AddComponentParameter(77, "ValueChanged", EventCallback.Factory.Create<int>(panel, value => panel.Page.ImagePage.PageSize = value));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(78, "\r\n\r\n                    ");
                __builder3.OpenComponent<AssetCardGrid<AssetRow>>(79);
                // Rows are Page's current image rows, passed alongside the cursor they belong to.
                __builder3.AddComponentParameter(80, "Rows", (IReadOnlyList<AssetRow>)panel.Page.ImageRows);
                __builder3.AddComponentParameter(81, "Cursor", panel.Page.ImagePage);
                __builder3.AddComponentParameter(82, "Noun", (string)panel.L["Asset_NounImage"]);
                __builder3.AddComponentParameter(83, "NounPlural", (string)panel.L["Asset_NounImages"]);
                __builder3.AddComponentParameter(84, "Label", (string)panel.L["Images_LibraryLabel"]);
                __builder3.AddComponentParameter(85, "GridClass", "lg-image-grid");
                // Passed to the grid as its empty state; the clear button resets only the origin
                // to All and leaves the page size as it was.
                __builder3.AddAttribute(86, "EmptyState", new RenderFragment(__builder4 =>
                {
                    __builder4.OpenElement(87, "div");
                    __builder4.AddAttribute(88, "class", "ui-empty-state lg-asset-library-empty");
                    __builder4.OpenElement(89, "span");
                    __builder4.AddAttribute(90, "class", "ui-empty-text");
                    __builder4.AddContent(91, panel.L["Images_NoneMatch"]);
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(92, "\r\n                                ");
                    __builder4.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.Button>(93);
                    __builder4.AddComponentParameter(94, "OnClick", EventCallback.Factory.Create(panel, () => panel.Page.ImageOrigin = AssetOrigin.All));
                    __builder4.AddAttribute(95, "ChildContent", new RenderFragment(__builder5 =>
                    {
                        __builder5.AddContent(96, panel.L["Asset_ClearFilter"]);
                    }));
                    __builder4.CloseComponent();
                    __builder4.CloseElement();
                }));
                // Each card is a button whose id comes from ImageItemId, matching the SelectionKey
                // given to CollectionLayout for the selected card.
                __builder3.AddAttribute(97, "ItemTemplate", (RenderFragment<AssetRow>)(asset => __builder4 =>
                {
                    string? url;
                    __builder4.OpenElement(98, "button");
                    __builder4.AddAttribute(99, "id", Lab.Desktop.Web.Components.Pages.Logic.ImageItemId(asset.Id));
                    __builder4.AddAttribute(100, "type", "button");
                    // Concatenating null leaves a trailing space for unselected cards, e.g.
                    // "ui-asset-card "; aria-pressed repeats the same check as the literal strings
                    // "true" or "false".
                    __builder4.AddAttribute(101, "class", "ui-asset-card " + (panel.IsSelected(asset) ? "selected" : null));
                    __builder4.AddAttribute(102, "aria-pressed", panel.IsSelected(asset) ? "true" : "false");
                    __builder4.AddAttribute(103, "title", asset.Name);
                    // Clicking only calls Page.SelectAsset; the inspector contents and the
                    // pixel-size measurement follow from the new SelectedAsset on the next render.
                    __builder4.AddAttribute(104, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(panel, () => panel.Page.SelectAsset(asset)));
                    // Keying by asset id lets the renderer keep each card's element, its lazily
                    // loaded img included, when paging or filtering changes the list, instead of
                    // reusing elements by position.
                    __builder4.SetKey(asset.Id);
                    __builder4.OpenElement(105, "span");
                    __builder4.AddAttribute(106, "class", "ui-asset-card-figure");
                    url = UrlFor(asset);
                    if (url is not null)
                    {
                        __builder4.OpenElement(107, "img");
                        __builder4.AddAttribute(108, "src", url);
                        // The alt attribute is added with no value, which HTML treats as empty;
                        // the card's name span next to it carries the text, and lazy loading
                        // defers images that are off screen.
                        __builder4.AddAttribute(109, "alt");
                        __builder4.AddAttribute(110, "loading", "lazy");
                        __builder4.CloseElement();
                    }
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(111, "\r\n                                ");
                    __builder4.OpenElement(112, "span");
                    __builder4.AddAttribute(113, "class", "ui-asset-card-name");
                    __builder4.AddContent(114, asset.Name);
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(115, "\r\n                                ");
                    __builder4.OpenElement(116, "span");
                    __builder4.AddAttribute(117, "class", "ui-asset-card-meta");
                    __builder4.OpenElement(118, "span");
                    __builder4.AddAttribute(119, "class", "ui-asset-card-origin");
                    // The card shows only a system-or-mine origin label, chosen from IsSystem.
                    __builder4.AddContent(120, asset.IsSystem ? panel.L["Asset_OriginSystem"] : panel.L["Asset_OriginMine"]);
                    __builder4.CloseElement();
                    __builder4.CloseElement();
                    __builder4.CloseElement();
                }));
                __builder3.CloseComponent();
            }));
            __builder2.AddAttribute(121, "Inspector", new RenderFragment(__builder3 =>
            {
                AssetRow? selected;
                string? url;
                selected = panel.Page.SelectedAsset;
                if (selected is not null)
                {
                    __builder3.OpenElement(122, "div");
                    __builder3.AddAttribute(123, "class", "lg-asset-detail");
                    // Keying the detail block by the selected id makes the renderer replace it,
                    // and the img captured below, when the selection changes, rather than patching
                    // the old elements in place.
                    __builder3.SetKey(selected.Id);
                    __builder3.OpenElement(124, "div");
                    __builder3.AddAttribute(125, "class", "lg-asset-preview-lg");
                    url = UrlFor(selected);
                    if (url is not null)
                    {
                        __builder3.OpenElement(126, "img");
                        __builder3.AddAttribute(127, "src", url);
                        __builder3.AddAttribute(128, "alt", panel.L["Images_PreviewAlt", selected.Name]);
                        // Stores the live img reference for OnAfterRenderAsync; it is set only
                        // when an img is rendered, which needs the row to have a path.
                        __builder3.AddElementReferenceCapture(129, capturedValue => _detailImage = capturedValue);
                        __builder3.CloseElement();
                    }
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(130, "\r\n\r\n                            ");
                    __builder3.OpenElement(131, "h3");
                    __builder3.AddAttribute(132, "class", "lg-asset-detail-title");
                    __builder3.AddContent(133, selected.Name);
                    __builder3.CloseElement();
                    // System images get a read-only note instead of actions. Other images get Edit
                    // and Delete only when Page.HasLogicConfigure is set, and even then both
                    // buttons are disabled while CanConfigureLogic is false or a command is busy.
                    if (selected.IsSystem)
                    {
                        __builder3.OpenElement(134, "div");
                        __builder3.AddAttribute(135, "class", "lg-readonly-note");
                        __builder3.AddContent(136, panel.L["Images_SystemReadOnly"]);
                        __builder3.CloseElement();
                    }
                    else if (panel.Page.HasLogicConfigure)
                    {
                        __builder3.OpenElement(137, "div");
                        __builder3.AddAttribute(138, "class", "lg-asset-detail-actions");
                        __builder3.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.Button>(139);
                        __builder3.AddComponentParameter(140, "Disabled", !panel.Page.CanConfigureLogic || panel.Page.AssetCommandBusy);
                        __builder3.AddComponentParameter(141, "OnClick", EventCallback.Factory.Create(panel, () => panel.Page.EditAsset(selected)));
                        __builder3.AddAttribute(142, "ChildContent", new RenderFragment(__builder4 =>
                        {
                            __builder4.AddContent(143, panel.L["Asset_Edit"]);
                        }));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(144, "\r\n                                    ");
                        __builder3.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.DangerButton>(145);
                        __builder3.AddComponentParameter(146, "Disabled", !panel.Page.CanConfigureLogic || panel.Page.AssetCommandBusy);
                        // Delete shows Page's block reason as its tooltip and awaits the delete,
                        // so the component's re-render after the click happens once the delete has
                        // finished.
                        __builder3.AddComponentParameter(147, "Tooltip", panel.Page.AssetCommandBlockReason);
                        __builder3.AddComponentParameter(148, "OnClick", EventCallback.Factory.Create(panel, async () => await panel.Page.DeleteAssetRowAsync(selected)));
                        __builder3.AddAttribute(149, "ChildContent", new RenderFragment(__builder4 =>
                        {
                            __builder4.AddContent(150, panel.L["Asset_Delete"]);
                        }));
                        __builder3.CloseComponent();
                        __builder3.CloseElement();
                    }
                    __builder3.OpenElement(151, "dl");
                    __builder3.AddAttribute(152, "class", "lg-asset-metadata");
                    __builder3.OpenElement(153, "dt");
                    __builder3.AddContent(154, panel.L["Grid_Address"]);
                    __builder3.CloseElement();
                    __builder3.OpenElement(155, "dd");
                    __builder3.AddAttribute(156, "class", "mono");
                    // The address is both the text and the title, so the full value is also
                    // available as a tooltip.
                    __builder3.AddAttribute(157, "title", panel.Page.SelectedImageAddress);
                    __builder3.AddContent(158, panel.Page.SelectedImageAddress);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(159, "\r\n                                ");
                    __builder3.OpenElement(160, "dt");
                    __builder3.AddContent(161, panel.L["Asset_Origin"]);
                    __builder3.CloseElement();
                    __builder3.OpenElement(162, "dd");
                    __builder3.AddContent(163, selected.IsSystem ? panel.L["Images_OriginProduct"] : panel.L["Asset_OriginMineLibrary"]);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(164, "\r\n                                ");
                    __builder3.OpenElement(165, "dt");
                    __builder3.AddContent(166, panel.L["Scan_ColumnType"]);
                    __builder3.CloseElement();
                    __builder3.OpenElement(167, "dd");
                    __builder3.AddContent(168, panel.Page.AssetTypeText);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(169, "\r\n                                ");
                    __builder3.OpenElement(170, "dt");
                    __builder3.AddContent(171, panel.L["Images_DimensionsLabel"]);
                    __builder3.CloseElement();
                    __builder3.OpenElement(172, "dd");
                    // Shows the dash until OnAfterRenderAsync has measured this selection and
                    // rendered again.
                    __builder3.AddContent(173, panel._dimensions);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(174, "\r\n                                ");
                    __builder3.OpenElement(175, "dt");
                    __builder3.AddContent(176, panel.L["Images_FileSizeLabel"]);
                    __builder3.CloseElement();
                    __builder3.OpenElement(177, "dd");
                    __builder3.AddContent(178, panel.Page.AssetSizeText);
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                }
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }
    /// <summary>
    /// Measures the selected picture once per selection, after its preview has rendered. The pixel size comes out of
    /// an interop round-trip, so it is read back only when the selected image changes, never on every render.
    /// </summary>
    /// <param name="firstRender">Whether this is the first render of the component.</param>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs after every render, the first included; the id check makes repeat renders of the
        // same selection return at once. Deselecting leaves _measuredAssetId unchanged, so
        // selecting the same asset again skips measurement and keeps its earlier _dimensions.
        var detail = Page.SelectedAsset;
        if (detail is null || _measuredAssetId == detail.Id)
        {
            return;
        }

        // The id is recorded before the await so renders during the round-trip see it and start no
        // second measurement; the dash reset keeps the previous image's size off the new one.
        _measuredAssetId = detail.Id;
        _dimensions = "—";

        // Stays null unless the interop lambda runs and assigns it.
        int[]? size = null;
        await _interop.WiringAsync(
            "fentatiaAssets.dimensions",
            "the image detail keeps its gap mark instead of the picture's pixel size",
            async () =>
            {
                // Sends the captured img reference to the browser function and reads the reply as
                // a nullable int array.
                size = await JS.InvokeAsync<int[]?>("fentatiaAssets.dimensions", _detailImage);
            });
        // Only a two-element array with both values positive is accepted, e.g. [640, 480] is
        // formatted through Images_Dimensions with 640 and 480, while null, [0, 0] or a
        // three-element reply leaves the dash.
        if (size is { Length: 2 } && size[0] > 0 && size[1] > 0)
        {
            _dimensions = L["Images_Dimensions", size[0], size[1]];
        }

        // A second render is needed because _dimensions changed after this one; it is queued
        // through InvokeAsync on the renderer's dispatcher. The next OnAfterRenderAsync returns
        // early at the id check, so this does not loop.
        await InvokeAsync(StateHasChanged);
    }
}
