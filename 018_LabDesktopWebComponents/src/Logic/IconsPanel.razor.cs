/*
 * Renders the icon library panel by building the Blazor render tree by hand. It takes all of its
 * data from the parent Logic page passed in as Page and sends every user action back to that page.
 * BuildRenderTree wraps everything in an AssetLibraryShell, then fills the shell body with one of
 * two views: the editor form when Page.IconEditorOpen is set, or a CollectionLayout holding a
 * filterable card grid (BuildCatalog and BuildIconCard) and an inspector for the selected icon
 * (BuildInspector). The panel keeps no state of its own besides the injected localizer. Inputs
 * call Page setters or methods, and the next render reads the changed values back from Page.
 * Sequence numbers are distinct constants from 0 to 236 across all the nested fragments, so Blazor
 * can diff each call site reliably.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Logic;

/// <summary>
/// UI Icons panel. Bundled rows are read-only; sanitized user icons can create,
/// rename inline, or delete when <c>logic.configure</c> is held.
/// </summary>
public class IconsPanel : ComponentBase
{
    /// <summary>
    /// Parent <see cref="Pages.Logic"/> page; provides state and actions.
    /// </summary>
    [Parameter, EditorRequired]
    public Pages.Logic Page { get; set; } = default!;

    /// <summary>
    /// Resolves every visible string and aria label in the panel. Some keys are formatted with
    /// arguments, such as a count or the draft name.
    /// </summary>
    [Inject]
    private IStringLocalizer<LogicStrings> L { get; set; } = default!;

    /// <summary>
    /// Picks the singular resource only for exactly one item, so 1 gives L["Assets_OneIcon"] while
    /// 0 or 5 give L["Assets_Icons_Count", n] with the number passed as a format argument. The
    /// LocalizedString result is implicitly converted to its string value.
    /// </summary>
    private string Count(int count, string one, string many) => count == 1 ? L[one] : L[many, count];

    /// <summary>
    /// Decides whether a card matches Page.SelectedIcon. A missing selection matches nothing.
    /// </summary>
    private bool IsSelected(IconRow row)
    {
        var selected = Page.SelectedIcon;
        if (selected == null) return false;
        // Bundled rows match on their Name using an ordinal, case-sensitive comparison, while user
        // rows match on Id. A bundled row and a user row never match each other, even when their
        // names are equal.
        return row.IsSystem
            ? selected.IsSystem && string.Equals(selected.Name, row.Name, StringComparison.Ordinal)
            : !selected.IsSystem && selected.Id == row.Id;
    }

    /// <summary>
    /// Sequences 0–11 belong to the shell and its two fragments. Everything inside the fragments is
    /// built lazily when the shell renders them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AssetLibraryShell>(0);
        builder.AddComponentParameter(1, "Glyph", NodeGlyphs.Icons);
        builder.AddComponentParameter(2, "Title", L["Assets_Icons"].Value);
        builder.AddComponentParameter(3, "Description", L["Icons_Description"].Value);
        // The shell receives the current mode, the busy flag and the permission reason straight
        // from Page, so it can show read-only or busy states without the panel interpreting them.
        builder.AddComponentParameter(4, "Mode", Page.IconsMode);
        builder.AddComponentParameter(5, "Busy", Page.AssetCommandBusy);
        builder.AddComponentParameter(6, "ReadOnlyReason", Page.LogicConfigurePermissionReason);
        // The pill shows the total from Workspace.IconCount, not the number of rows left after
        // filtering. For example, with 12 icons in the workspace and a search matching 3, it still
        // reads 12.
        builder.AddAttribute(7, "Pills", (RenderFragment)(pills =>
        {
            pills.OpenElement(8, "span");
            pills.AddAttribute(9, "class", "lg-asset-total");
            pills.AddContent(10, Count(Page.Workspace.IconCount, "Assets_OneIcon", "Assets_Icons_Count"));
            pills.CloseElement();
        }));
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(content =>
        {
            // The editor replaces the collection completely. The early return keeps the catalog
            // and inspector from rendering while a draft is open.
            if (Page.IconEditorOpen)
            {
                BuildEditor(content);
                return;
            }
            BuildCollection(content);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Serves both creating and editing, switching on Page.IconCreating. The structure is a heading
    /// row with a Back button, then a grid of fields on the left and a live preview on the right.
    /// </summary>
    private void BuildEditor(RenderTreeBuilder builder)
    {
        builder.OpenElement(12, "section");
        builder.AddAttribute(13, "class", "ui-collection-editor");
        builder.AddAttribute(14, "aria-label", Page.IconCreating ? L["Icons_CreateLabel"].Value : L["Icons_EditLabel"].Value);

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "lg-asset-editor-heading");
        builder.OpenElement(17, "div");
        builder.OpenElement(18, "h3");
        // Edit mode reuses the Colors_EditHeading resource, formatted with the current draft name.
        builder.AddContent(19, Page.IconCreating ? L["Toolbar_NewIcon"].Value : L["Colors_EditHeading", Page.IconDraftName].Value);
        builder.CloseElement();
        builder.AddMarkupContent(20, " ");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "field-description");
        builder.AddContent(23, Page.IconCreating ? L["Icons_CreateHint"].Value : L["Icons_EditHint"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(24, " ");
        builder.OpenComponent<Button>(25);
        builder.AddComponentParameter(26, "Disabled", Page.AssetCommandBusy);
        // Back closes the editor through the page. It is disabled only while a command is busy,
        // not by permission, so a read-only user can still leave.
        builder.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create(this, new Action(Page.CloseIconEditor)));
        builder.AddAttribute(28, "ChildContent", (RenderFragment)(label => label.AddContent(29, L["Asset_Back"].Value)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(30, " ");

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "lg-icon-editor-grid");
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "lg-asset-editor-fields");
        // Creating uses a plain TextField that pushes every keystroke to UpdateIconName. Editing
        // an existing icon instead uses RenameField, which runs the async preview and commit
        // callbacks on the page.
        if (Page.IconCreating)
        {
            builder.OpenElement(35, "label");
            builder.AddAttribute(36, "class", "ui-field-stack");
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "input-label");
            builder.AddContent(39, L["Editor_NameLabel"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(40, " ");
            builder.OpenComponent<TextField>(41);
            builder.AddComponentParameter(42, "Value", Page.IconDraftName);
            builder.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<string>(this, new Action<string>(Page.UpdateIconName)));
            // Inputs lock when the user lacks configure permission or while any asset command is
            // running.
            builder.AddComponentParameter(44, "Disabled", !Page.CanConfigureLogic || Page.AssetCommandBusy);
            builder.AddComponentParameter(45, "AriaInvalid", (bool?)Page.IconNameInvalid);
            // Both the name and SVG fields point aria-describedby at the same id,
            // "lg-icon-draft-error", which belongs to the caution div below. The reference is set
            // only while that field is invalid.
            builder.AddComponentParameter(46, "AriaDescribedBy", Page.IconNameInvalid ? "lg-icon-draft-error" : null);
            // Only one field autofocuses in each mode: the name field when creating, or the SVG
            // field (see its AutoFocus) when editing.
            builder.AddComponentParameter(47, "AutoFocus", true);
            builder.AddComponentParameter(48, "Placeholder", L["Icons_NamePlaceholder"].Value);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<LabelledField>(49);
            builder.AddComponentParameter(50, "Label", L["Editor_NameLabel"].Value);
            builder.AddComponentParameter(51, "Class", "ui-field-stack");
            builder.AddAttribute(52, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<RenameField>(53);
                field.AddComponentParameter(54, "Value", Page.IconDraftName);
                field.AddComponentParameter(55, "Disabled", !Page.CanConfigureLogic || Page.AssetCommandBusy);
                // The preview callback receives the candidate name and a cancellation token and
                // returns a ConfigurationRenamePreview. The commit callback receives the final
                // name.
                field.AddComponentParameter(56, "PreviewAsync", new Func<string, CancellationToken, Task<ConfigurationRenamePreview>>(Page.PreviewIconRenameAsync));
                field.AddComponentParameter(57, "CommitAsync", new Func<string, Task>(Page.CommitIconRenameAsync));
                field.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.OpenElement(58, "label");
        builder.AddAttribute(59, "class", "ui-field-stack");
        builder.OpenElement(60, "span");
        builder.AddAttribute(61, "class", "input-label");
        builder.AddContent(62, L["Icons_SvgLabel"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(63, " ");
        builder.OpenComponent<TextField>(64);
        builder.AddComponentParameter(65, "Value", Page.IconDraftSvg);
        builder.AddComponentParameter(66, "ValueChanged", EventCallback.Factory.Create<string>(this, new Action<string>(Page.UpdateIconSvg)));
        builder.AddComponentParameter(67, "Disabled", !Page.CanConfigureLogic || Page.AssetCommandBusy);
        builder.AddComponentParameter(68, "AriaInvalid", (bool?)Page.IconSvgInvalid);
        builder.AddComponentParameter(69, "AriaDescribedBy", Page.IconSvgInvalid ? "lg-icon-draft-error" : null);
        builder.AddComponentParameter(70, "AutoFocus", !Page.IconCreating);
        builder.AddComponentParameter(71, "Multiline", true);
        builder.AddComponentParameter(72, "Mono", true);
        builder.AddComponentParameter(73, "MinHeightPx", 180);
        builder.AddComponentParameter(74, "Placeholder", "&lt;svg viewBox=&quot;0 0 24 24&quot;&gt;…&lt;/svg&gt;");
        builder.CloseComponent();
        builder.CloseElement();

        // The error block renders only for a non-null message. The alert role makes screen readers
        // announce it as soon as it appears.
        var error = Page.IconDraftError;
        if (error != null)
        {
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "id", "lg-icon-draft-error");
            builder.AddAttribute(77, "class", "ui-note-caution");
            builder.AddAttribute(78, "role", "alert");
            builder.AddContent(79, error);
            builder.CloseElement();
        }

        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "lg-asset-editor-actions");
        if (Page.IconCreating)
        {
            builder.OpenComponent<Button>(82);
            builder.AddComponentParameter(83, "Accent", true);
            // Create stays disabled until the page reports a valid draft, the user may configure,
            // and no command is busy. All three conditions must hold.
            builder.AddComponentParameter(84, "Disabled", !Page.IconDraftValid || !Page.CanConfigureLogic || Page.AssetCommandBusy);
            // CreateIconAsync is wrapped as a Func<Task>, so the EventCallback awaits it and
            // re-renders the component when it completes.
            builder.AddComponentParameter(85, "OnClick", EventCallback.Factory.Create(this, new Func<Task>(Page.CreateIconAsync)));
            builder.AddAttribute(86, "ChildContent", (RenderFragment)(label => label.AddContent(87, L["Icons_Create"].Value)));
            builder.CloseComponent();
            builder.AddMarkupContent(88, " ");
            builder.OpenComponent<Button>(89);
            builder.AddComponentParameter(90, "Disabled", Page.AssetCommandBusy);
            builder.AddComponentParameter(91, "OnClick", EventCallback.Factory.Create(this, new Action(Page.CloseIconEditor)));
            builder.AddAttribute(92, "ChildContent", (RenderFragment)(label => label.AddContent(93, L["Asset_Cancel"].Value)));
            builder.CloseComponent();
        }
        else
        {
            // Edit mode renders no Save button, only a status note. Changes leave through
            // RenameField's commit and UpdateIconSvg instead.
            builder.OpenElement(94, "span");
            builder.AddAttribute(95, "class", "field-description");
            builder.AddAttribute(96, "role", "status");
            builder.AddContent(97, L["Asset_AutosaveNote"].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(98, " ");

        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "lg-icon-editor-preview");
        builder.AddAttribute(101, "aria-label", L["Icons_PreviewLabel"].Value);
        // The preview shows the icon at 112 pixels once Page.IconDraftPreview is non-empty. An
        // empty string shows the pending text instead.
        if (Page.IconDraftPreview.Length > 0)
        {
            builder.OpenComponent<IconValue>(102);
            builder.AddComponentParameter(103, "Value", Page.IconDraftPreview);
            builder.AddComponentParameter(104, "Size", 112);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(105, "span");
            builder.AddAttribute(106, "class", "field-description");
            builder.AddContent(107, L["Icons_PreviewPending"].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        // Closes the outer editor section. The two previous closes end the preview div and the
        // editor grid.
        builder.CloseElement();
    }

    /// <summary>
    /// Reads the selection once and feeds it to CollectionLayout as a flag and as a key. The
    /// catalog and inspector fragments read Page again when they render.
    /// </summary>
    private void BuildCollection(RenderTreeBuilder builder)
    {
        var current = Page.SelectedIcon;
        builder.OpenComponent<CollectionLayout>(108);
        builder.AddComponentParameter(109, "CollectionLabel", L["Assets_Icons"].Value);
        builder.AddComponentParameter(110, "InspectorLabel", L["Icons_DetailsLabel"].Value);
        builder.AddComponentParameter(111, "WidthKey", "logic-icons");
        builder.AddComponentParameter(112, "HasSelection", current is not null);
        // The selection key comes from Pages.Logic.IconItemId, the same id that BuildIconCard uses
        // for each card's element id and render key.
        builder.AddComponentParameter(113, "SelectionKey", current is not null ? Pages.Logic.IconItemId(current) : null);
        builder.AddComponentParameter(114, "NoSelectionText", L["Icons_NoSelection"].Value);
        // Both regions are passed as method-group RenderFragments. The Inspector attribute uses
        // sequence 180 because 116–179 are already taken by the catalog and card builders.
        builder.AddAttribute(115, "Collection", (RenderFragment)BuildCatalog);
        builder.AddAttribute(180, "Inspector", (RenderFragment)BuildInspector);
        builder.CloseComponent();
    }

    private void BuildCatalog(RenderTreeBuilder builder)
    {
        builder.OpenElement(116, "div");
        builder.AddAttribute(117, "class", "ui-asset-filters");
        builder.AddAttribute(118, "role", "search");
        builder.OpenElement(119, "label");
        builder.AddAttribute(120, "class", "ui-asset-filter ui-asset-filter-search");
        builder.OpenElement(121, "span");
        builder.AddContent(122, L["Asset_Search"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(123, " ");
        builder.OpenComponent<TextField>(124);
        builder.AddComponentParameter(125, "Value", Page.IconFilter);
        // The search text is written straight into Page.IconFilter on each change. Filtering
        // itself happens in the page when it produces IconRows.
        builder.AddComponentParameter(126, "ValueChanged", EventCallback.Factory.Create<string>(this, new Action<string>(value => Page.IconFilter = value)));
        builder.AddComponentParameter(127, "Placeholder", L["Icons_SearchPlaceholder"].Value);
        builder.AddComponentParameter(128, "Tooltip", L["Icons_SearchTooltip"].Value);
        builder.AddComponentParameter(129, "AriaLabel", L["Icons_SearchLabel"].Value);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(130, " ");
        builder.OpenComponent<AssetOriginFilter>(131);
        builder.AddComponentParameter(132, "Value", Page.IconOrigin);
        // The origin filter writes straight to Page.IconOrigin.
        builder.AddComponentParameter(133, "ValueChanged", EventCallback.Factory.Create<AssetOrigin>(this, new Action<AssetOrigin>(value => Page.IconOrigin = value)));
        builder.CloseComponent();
        builder.AddMarkupContent(134, " ");
        builder.OpenComponent<AssetPageSizeFilter>(135);
        builder.AddComponentParameter(136, "Value", Page.IconPage.PageSize);
        // The page size is set on the IconPage cursor object itself, and that same cursor is
        // handed to the grid below.
        builder.AddComponentParameter(137, "ValueChanged", EventCallback.Factory.Create<int>(this, new Action<int>(value => Page.IconPage.PageSize = value)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(138, " ");

        // The grid gets the filtered rows, the paging cursor, and nouns for its own count text.
        // Per-row markup comes from BuildIconCard.
        builder.OpenComponent<AssetCardGrid<IconRow>>(139);
        builder.AddComponentParameter(140, "Rows", Page.IconRows);
        builder.AddComponentParameter(141, "Cursor", Page.IconPage);
        builder.AddComponentParameter(142, "Noun", L["Asset_NounIcon"].Value);
        builder.AddComponentParameter(143, "NounPlural", L["Asset_NounIcons"].Value);
        builder.AddComponentParameter(144, "Label", L["Icons_CatalogLabel"].Value);
        builder.AddComponentParameter(145, "GridClass", "lg-icon-grid");
        // Rendered by the grid when no rows match. Its button clears all icon filters through the
        // page in one call.
        builder.AddAttribute(146, "EmptyState", (RenderFragment)(empty =>
        {
            empty.OpenElement(147, "div");
            empty.AddAttribute(148, "class", "ui-empty-state lg-asset-library-empty");
            empty.OpenElement(149, "span");
            empty.AddAttribute(150, "class", "ui-empty-text");
            empty.AddContent(151, L["Icons_NoneMatch"].Value);
            empty.CloseElement();
            empty.AddMarkupContent(152, " ");
            empty.OpenComponent<Button>(153);
            empty.AddComponentParameter(154, "OnClick", EventCallback.Factory.Create(this, new Action(Page.ClearIconFilters)));
            empty.AddAttribute(155, "ChildContent", (RenderFragment)(label => label.AddContent(156, L["Asset_ClearFilters"].Value)));
            empty.CloseComponent();
            empty.CloseElement();
        }));
        builder.AddAttribute(157, "ItemTemplate", (RenderFragment<IconRow>)BuildIconCard);
        builder.CloseComponent();
    }

    /// <summary>
    /// Returns a fresh fragment for each row, so the click and selection logic close over that
    /// row's IconRow.
    /// </summary>
    private RenderFragment BuildIconCard(IconRow icon) => builder =>
    {
        builder.OpenElement(158, "button");
        builder.AddAttribute(159, "id", Pages.Logic.IconItemId(icon));
        builder.AddAttribute(160, "type", "button");
        // An unselected card gets the class "ui-asset-card " with a trailing space, because
        // concatenating null adds nothing.
        builder.AddAttribute(161, "class", "ui-asset-card " + (IsSelected(icon) ? "selected" : null));
        builder.AddAttribute(162, "aria-pressed", IsSelected(icon) ? "true" : "false");
        builder.AddAttribute(163, "title", L["Asset_NameAndAddress", icon.Name, icon.Address].Value);
        // The handler ignores the mouse event arguments and passes the captured row to SelectIcon.
        builder.AddAttribute<MouseEventArgs>(164, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(() => Page.SelectIcon(icon))));
        // Keys each card by its item id so Blazor keeps element identity when filtering, paging or
        // sorting reorders the rows.
        builder.SetKey(Pages.Logic.IconItemId(icon));
        builder.OpenElement(165, "span");
        builder.AddAttribute(166, "class", "ui-asset-card-figure");
        builder.OpenComponent<IconValue>(167);
        builder.AddComponentParameter(168, "Value", icon.Value);
        builder.AddComponentParameter(169, "Size", 32);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(170, " ");
        builder.OpenElement(171, "span");
        builder.AddAttribute(172, "class", "ui-asset-card-name");
        builder.AddContent(173, icon.Name);
        builder.CloseElement();
        builder.AddMarkupContent(174, " ");
        builder.OpenElement(175, "span");
        builder.AddAttribute(176, "class", "ui-asset-card-meta");
        builder.OpenElement(177, "span");
        builder.AddAttribute(178, "class", "ui-asset-card-origin");
        // The card shows a short origin label. The inspector uses longer labels built from
        // different resource keys.
        builder.AddContent(179, icon.IsSystem ? L["Asset_OriginSystem"].Value : L["Asset_OriginMine"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Renders nothing without a selection. The CollectionLayout receives HasSelection and
    /// NoSelectionText to cover that case.
    /// </summary>
    private void BuildInspector(RenderTreeBuilder builder)
    {
        var selected = Page.SelectedIcon;
        if (selected is null) return;

        builder.OpenElement(181, "div");
        builder.AddAttribute(182, "class", "lg-asset-detail");
        builder.OpenElement(183, "div");
        builder.AddAttribute(184, "class", "lg-icon-detail-preview");
        builder.OpenComponent<IconValue>(185);
        // The inspector preview uses the stored icon value at 112 pixels, the same size as the
        // editor preview.
        builder.AddComponentParameter(186, "Value", selected.Value);
        builder.AddComponentParameter(187, "Size", 112);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(188, " ");
        builder.OpenElement(189, "h3");
        builder.AddAttribute(190, "class", "lg-asset-detail-title");
        builder.AddContent(191, selected.Name);
        builder.CloseElement();
        builder.AddMarkupContent(192, " ");

        builder.OpenElement(193, "dl");
        builder.AddAttribute(194, "class", "lg-asset-metadata");
        builder.OpenElement(195, "dt");
        builder.AddContent(196, L["Grid_Address"].Value);
        builder.CloseElement();
        builder.OpenElement(197, "dd");
        builder.AddAttribute(198, "class", "mono");
        builder.AddAttribute(199, "title", selected.Address);
        builder.AddContent(200, selected.Address);
        builder.CloseElement();
        builder.AddMarkupContent(201, " ");
        builder.OpenElement(202, "dt");
        builder.AddContent(203, L["Asset_Origin"].Value);
        builder.CloseElement();
        builder.OpenElement(204, "dd");
        builder.AddContent(205, selected.IsSystem ? L["Icons_OriginSystem"].Value : L["Asset_OriginMineLibrary"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(206, " ");
        builder.OpenElement(207, "dt");
        builder.AddContent(208, L["Colors_FormatLabel"].Value);
        builder.CloseElement();
        builder.OpenElement(209, "dd");
        builder.AddContent(210, selected.IsSystem ? L["Icons_FormatBundled"].Value : L["Icons_FormatSanitized"].Value);
        builder.CloseElement();
        // The tags term and its definition are added only when the icon has at least one tag.
        if (selected.Tags.Count > 0)
        {
            builder.OpenElement(211, "dt");
            builder.AddContent(212, L["Icons_SearchTagsLabel"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(213, " ");
            builder.OpenElement(214, "dd");
            builder.AddAttribute(215, "class", "lg-icon-tags");
            // Each tag reuses sequences 216–218, which is the normal pattern for elements emitted
            // inside a loop.
            foreach (var tag in selected.Tags)
            {
                builder.OpenElement(216, "span");
                builder.AddAttribute(217, "class", "lg-icon-tag");
                builder.AddContent(218, tag);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // Three outcomes: bundled icons always get a read-only note, user icons get Edit and
        // Delete only when the page reports HasLogicConfigure, and otherwise no actions appear at
        // all.
        if (selected.IsSystem)
        {
            builder.OpenElement(219, "div");
            builder.AddAttribute(220, "class", "lg-readonly-note");
            builder.AddContent(221, L["Icons_SystemReadOnly"].Value);
            builder.CloseElement();
        }
        else if (Page.HasLogicConfigure)
        {
            // HasLogicConfigure decides whether the buttons exist at all. CanConfigureLogic and
            // the busy flag only decide whether they are enabled, and the tooltip carries the
            // page's block reason.
            builder.OpenElement(222, "div");
            builder.AddAttribute(223, "class", "lg-asset-detail-actions");
            builder.OpenComponent<Button>(224);
            builder.AddComponentParameter(225, "Disabled", !Page.CanConfigureLogic || Page.AssetCommandBusy);
            builder.AddComponentParameter(226, "Tooltip", Page.AssetCommandBlockReason);
            // Both handlers capture the selected row as it was at render time, not whatever
            // Page.SelectedIcon holds when the click arrives.
            builder.AddComponentParameter(227, "OnClick", EventCallback.Factory.Create(this, new Action(() => Page.EditIcon(selected))));
            builder.AddAttribute(228, "ChildContent", (RenderFragment)(label => label.AddContent(229, L["Asset_Edit"].Value)));
            builder.CloseComponent();
            builder.AddMarkupContent(230, " ");
            builder.OpenComponent<DangerButton>(231);
            builder.AddComponentParameter(232, "Disabled", !Page.CanConfigureLogic || Page.AssetCommandBusy);
            builder.AddComponentParameter(233, "Tooltip", Page.AssetCommandBlockReason);
            // Delete calls DeleteIconAsync directly, with no confirmation step in this component.
            // The async delegate is awaited by the EventCallback before the component re-renders.
            builder.AddComponentParameter(234, "OnClick", EventCallback.Factory.Create(this, new Func<Task>(() => Page.DeleteIconAsync(selected))));
            builder.AddAttribute(235, "ChildContent", (RenderFragment)(label => label.AddContent(236, L["Asset_Delete"].Value)));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
