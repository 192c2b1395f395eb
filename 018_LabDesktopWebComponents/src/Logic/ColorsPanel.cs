/*
 * Renders the colour asset library of the logic page as a Blazor component built directly with
 * RenderTreeBuilder rather than markup. Every value shown comes from the Page parameter: flags,
 * draft values, rows and selection are read from it, and every button, input and filter is wired
 * back to Page methods or properties, so the component holds no state of its own. The shell always
 * shows a localized count pill. Its body switches on Page.ColorEditorOpen between the create/edit
 * form and the browsable library. The library pairs a paged, filterable card grid with an
 * inspector for the selected colour, and both identify rows through Pages.Logic.ColorItemId.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Web.Components.Pages;

namespace Lab.Desktop.Web.Components.Logic;

public class ColorsPanel : ComponentBase
{
    /// <summary>
    /// Added as raw markup between sibling elements so that they are separated by the same
    /// line-break whitespace that hand-written markup would have between tags.
    /// </summary>
    private const string Gap = "\n";

    /// <summary>
    /// The page-level logic object that owns every value shown here; EditorRequired makes callers
    /// supply it, and the null! initializer only silences the nullability warning until Blazor
    /// assigns the parameter.
    /// </summary>
    [Parameter, EditorRequired] public Pages.Logic Page { get; set; } = null!;

    /// <summary>
    /// Indexer results are LocalizedString values, which is why they are cast to string wherever a
    /// component parameter or content call expects plain text.
    /// </summary>
    [Inject] private IStringLocalizer<LogicStrings> L { get; set; } = null!;

    /// <summary>
    /// Only a count of exactly one uses the singular key, and that key gets no arguments; any other
    /// count uses the plural key with the count as its format argument. For example 1 yields
    /// L["Assets_OneColor"], while 0 or 5 yield L["Assets_Colors_Count"] formatted with 0 or 5.
    /// </summary>
    private string Count(int count, string one, string many) => count == 1 ? L[one] : L[many, count];

    /// <summary>
    /// A row matches only when it and the selection are both system colours or both user colours.
    /// System colours are compared by name with case-sensitive ordinal comparison, and user colours
    /// by Id. For example a selected system colour "Red" does not match a system row "red", and a
    /// user row never matches a selected system colour even with an equal name. With no selection
    /// the result is false.
    /// </summary>
    private bool IsSelected(ColorRow row) => Page.SelectedColor is { } selected && selected.IsSystem == row.IsSystem &&
                                             (row.IsSystem ? string.Equals(selected.Name, row.Name, StringComparison.Ordinal) : selected.Id == row.Id);

    /// <summary>
    /// Wraps a plain string as child content; LocalizedString arguments convert implicitly to
    /// string when passed here.
    /// </summary>
    private static RenderFragment Text(string value) => builder => builder.AddContent(0, value);

    /// <summary>
    /// Sequence numbers are literal constants grouped into separate ranges per builder method (0–11
    /// here, 100s for the editor, 300s, 400s and 500s for the library parts) so the render-tree
    /// diff can match frames between renders. Keep them constant and unique when adding frames
    /// instead of computing them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AssetLibraryShell>(0);
        builder.AddComponentParameter(1, "Glyph", NodeGlyphs.Colors);
        builder.AddComponentParameter(2, "Title", (string)L["Assets_Colors"]);
        builder.AddComponentParameter(3, "Description", (string)L["Colors_Description"]);
        builder.AddComponentParameter(4, "Mode", Page.ColorsMode);
        builder.AddComponentParameter(5, "Busy", Page.AssetCommandBusy);
        builder.AddComponentParameter(6, "ReadOnlyReason", Page.LogicConfigurePermissionReason);
        // The fragment runs inside the shell's own render, so the count is read from
        // Page.Workspace each time the shell renders the pills.
        builder.AddAttribute(7, "Pills", (RenderFragment)(pills =>
        {
            pills.OpenElement(8, "span");
            pills.AddAttribute(9, "class", "lg-asset-total");
            pills.AddContent(10, Count(Page.Workspace.ColorCount, "Assets_OneColor", "Assets_Colors_Count"));
            pills.CloseElement();
        }));
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(content =>
        {
            // Only one of the two views is built: while the editor is open it replaces the library
            // completely, so the grid and inspector are not rendered during editing.
            if (Page.ColorEditorOpen)
            {
                BuildEditor(content);
            }
            else
            {
                BuildLibrary(content);
            }
        }));
        builder.CloseComponent();
    }

    private void BuildEditor(RenderTreeBuilder builder)
    {
        // Fields and commit actions are locked both for users without configure permission and
        // while an asset command is running. The Back button below checks only the busy flag, so a
        // user without permission can still leave the editor.
        var locked = !Page.CanConfigureLogic || Page.AssetCommandBusy;

        builder.OpenElement(100, "section");
        builder.AddAttribute(101, "class", "ui-collection-editor");
        // One editor serves both creating and editing; Page.ColorCreating selects the labels, the
        // name control and the action row throughout this method.
        builder.AddAttribute(102, "aria-label", (string)(Page.ColorCreating ? L["Colors_CreateLabel"] : L["Colors_EditLabel"]));

        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "lg-asset-editor-heading");
        builder.OpenElement(105, "div");
        builder.OpenElement(106, "h3");
        // When editing, the heading receives Page.ColorDraftName as the format argument of its
        // localized string.
        builder.AddContent(107, (string)(Page.ColorCreating ? L["Toolbar_NewColor"] : L["Colors_EditHeading", Page.ColorDraftName]));
        builder.CloseElement();
        builder.AddMarkupContent(108, Gap);
        builder.OpenElement(109, "div");
        builder.AddAttribute(110, "class", "field-description");
        builder.AddContent(111, (string)(Page.ColorCreating ? L["Colors_CreateHint"] : L["Colors_EditHint"]));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(112, Gap);
        builder.OpenComponent<Button>(113);
        builder.AddComponentParameter(114, "Disabled", Page.AssetCommandBusy);
        builder.AddComponentParameter(115, "OnClick", EventCallback.Factory.Create(this, new Action(Page.CloseColorEditor)));
        builder.AddAttribute(116, "ChildContent", Text(L["Asset_Back"]));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(117, Gap);

        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "lg-color-editor-grid");
        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "lg-asset-editor-fields");

        // A new colour gets a plain text field that reports each change to UpdateColorName and
        // takes focus. An existing colour is renamed through RenameField, which receives preview
        // and commit delegates instead of a per-change setter.
        if (Page.ColorCreating)
        {
            builder.OpenElement(122, "label");
            builder.AddAttribute(123, "class", "ui-field-stack");
            builder.OpenElement(124, "span");
            builder.AddAttribute(125, "class", "input-label");
            builder.AddContent(126, (string)L["Editor_NameLabel"]);
            builder.CloseElement();
            builder.AddMarkupContent(127, Gap);
            builder.OpenComponent<TextField>(128);
            builder.AddComponentParameter(129, "Value", Page.ColorDraftName);
            builder.AddComponentParameter(130, "ValueChanged", EventCallback.Factory.Create<string>(this, new Action<string>(Page.UpdateColorName)));
            builder.AddComponentParameter(131, "Disabled", locked);
            // The cast hands the nullable parameter a definite true or false. The described-by id
            // is set only while the name is invalid and points at the error block rendered further
            // down.
            builder.AddComponentParameter(132, "AriaInvalid", (bool?)Page.ColorNameInvalid);
            builder.AddComponentParameter(133, "AriaDescribedBy", Page.ColorNameInvalid ? "lg-color-draft-error" : null);
            builder.AddComponentParameter(134, "AutoFocus", true);
            builder.AddComponentParameter(135, "Placeholder", (string)L["Colors_NamePlaceholder"]);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<LabelledField>(136);
            builder.AddComponentParameter(137, "Label", (string)L["Editor_NameLabel"]);
            builder.AddComponentParameter(138, "Class", "ui-field-stack");
            builder.AddAttribute(139, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<RenameField>(140);
                field.AddComponentParameter(141, "Value", Page.ColorDraftName);
                field.AddComponentParameter(142, "Disabled", locked);
                // RenameField drives the rename itself: it calls PreviewColorRenameAsync with a
                // cancellation token and CommitColorRenameAsync with the final name, so the page
                // methods decide what is previewed and when the name is applied.
                field.AddComponentParameter(143, "PreviewAsync", new Func<string, CancellationToken, Task<ConfigurationRenamePreview>>(Page.PreviewColorRenameAsync));
                field.AddComponentParameter(144, "CommitAsync", new Func<string, Task>(Page.CommitColorRenameAsync));
                field.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.OpenElement(145, "div");
        builder.AddAttribute(146, "class", "lg-color-value-fields");
        builder.OpenElement(147, "label");
        builder.AddAttribute(148, "class", "ui-field-stack");
        builder.OpenElement(149, "span");
        builder.AddAttribute(150, "class", "input-label");
        builder.AddContent(151, (string)L["Colors_PickerLabel"]);
        builder.CloseElement();
        builder.AddMarkupContent(152, Gap);
        builder.OpenElement(153, "input");
        builder.AddAttribute(154, "type", "color");
        builder.AddAttribute(155, "class", "lg-color-picker");
        // The native colour input shows ColorDraftValue and reports every drag step through
        // oninput to UpdateColorPicker.
        builder.AddAttribute(156, "value", Page.ColorDraftValue);
        builder.AddAttribute(157, "disabled", locked);
        builder.AddAttribute(158, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, new Action<ChangeEventArgs>(Page.UpdateColorPicker)));
        // Keying the input on the hex text makes Blazor discard and recreate the element whenever
        // that text changes. The browser picker therefore starts from the new value instead of
        // keeping its own live state, and each hex edit rebuilds the picker element.
        builder.SetKey(Page.ColorDraftText);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(159, Gap);
        builder.OpenElement(160, "label");
        builder.AddAttribute(161, "class", "ui-field-stack");
        builder.OpenElement(162, "span");
        builder.AddAttribute(163, "class", "input-label");
        builder.AddContent(164, (string)L["Colors_HexLabel"]);
        builder.CloseElement();
        builder.AddMarkupContent(165, Gap);
        builder.OpenComponent<TextField>(166);
        builder.AddComponentParameter(167, "Value", Page.ColorDraftText);
        builder.AddComponentParameter(168, "ValueChanged", EventCallback.Factory.Create<string>(this, new Action<string>(Page.UpdateColorText)));
        builder.AddComponentParameter(169, "Disabled", locked);
        builder.AddComponentParameter(170, "AriaInvalid", (bool?)Page.ColorValueInvalid);
        builder.AddComponentParameter(171, "AriaDescribedBy", Page.ColorValueInvalid ? "lg-color-draft-error" : null);
        // Focus goes to the hex field only when editing, because during creation the name field
        // above already has AutoFocus.
        builder.AddComponentParameter(172, "AutoFocus", !Page.ColorCreating);
        builder.AddComponentParameter(173, "Mono", true);
        builder.AddComponentParameter(174, "Placeholder", "#0369A1");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // The block renders only while the page reports an error. Its id is the target of the
        // AriaDescribedBy values above, and role=alert has screen readers announce it when it
        // appears.
        if (Page.ColorDraftError is { } draftError)
        {
            builder.OpenElement(175, "div");
            builder.AddAttribute(176, "id", "lg-color-draft-error");
            builder.AddAttribute(177, "class", "ui-note-caution");
            builder.AddAttribute(178, "role", "alert");
            builder.AddContent(179, draftError);
            builder.CloseElement();
        }

        builder.OpenElement(180, "div");
        builder.AddAttribute(181, "class", "lg-asset-editor-actions");
        // Creation needs an explicit Create action, which stays disabled until ColorDraftValid is
        // true and the editor is unlocked. Editing has no commit button and shows the autosave
        // note instead.
        if (Page.ColorCreating)
        {
            builder.OpenComponent<Button>(182);
            builder.AddComponentParameter(183, "Accent", true);
            builder.AddComponentParameter(184, "Disabled", !Page.ColorDraftValid || locked);
            builder.AddComponentParameter(185, "OnClick", EventCallback.Factory.Create(this, new Func<Task>(Page.CreateColorAsync)));
            builder.AddAttribute(186, "ChildContent", Text(L["Colors_Create"]));
            builder.CloseComponent();
            builder.AddMarkupContent(187, Gap);
            builder.OpenComponent<Button>(188);
            // Cancel, like Back, is blocked only while a command is busy, not by missing
            // permission.
            builder.AddComponentParameter(189, "Disabled", Page.AssetCommandBusy);
            builder.AddComponentParameter(190, "OnClick", EventCallback.Factory.Create(this, new Action(Page.CloseColorEditor)));
            builder.AddAttribute(191, "ChildContent", Text(L["Asset_Cancel"]));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(192, "span");
            builder.AddAttribute(193, "class", "field-description");
            builder.AddAttribute(194, "role", "status");
            builder.AddContent(195, (string)L["Asset_AutosaveNote"]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(196, Gap);

        builder.OpenElement(197, "div");
        builder.AddAttribute(198, "class", "lg-color-editor-preview");
        builder.AddAttribute(199, "aria-label", (string)L["Colors_PreviewLabel"]);
        builder.OpenElement(200, "span");
        builder.AddAttribute(201, "class", "lg-color-preview-large");
        // The large swatch and the text below both show ColorDraftValue, the same value bound to
        // the picker, so all three stay in step after each render.
        builder.AddAttribute(202, "style", "background:" + Page.ColorDraftValue);
        builder.CloseElement();
        builder.AddMarkupContent(203, Gap);
        builder.OpenElement(204, "strong");
        builder.AddAttribute(205, "class", "mono");
        builder.AddContent(206, Page.ColorDraftValue);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildLibrary(RenderTreeBuilder builder)
    {
        // The layout hosts the grid and the inspector side by side. SelectionKey is built with the
        // same ColorItemId that each card uses as its id and key, and it is null when nothing is
        // selected.
        builder.OpenComponent<CollectionLayout>(300);
        builder.AddComponentParameter(301, "CollectionLabel", (string)L["Assets_Colors"]);
        builder.AddComponentParameter(302, "InspectorLabel", (string)L["Colors_DetailsLabel"]);
        builder.AddComponentParameter(303, "WidthKey", "logic-colors");
        builder.AddComponentParameter(304, "HasSelection", Page.SelectedColor is not null);
        builder.AddComponentParameter(305, "SelectionKey", Page.SelectedColor is null ? null : Pages.Logic.ColorItemId(Page.SelectedColor));
        builder.AddComponentParameter(306, "NoSelectionText", (string)L["Colors_NoSelection"]);
        // Method groups are converted to RenderFragment, so the layout invokes BuildCollection and
        // BuildInspector during its own render.
        builder.AddAttribute(307, "Collection", (RenderFragment)BuildCollection);
        builder.AddAttribute(308, "Inspector", (RenderFragment)BuildInspector);
        builder.CloseComponent();
    }

    private void BuildCollection(RenderTreeBuilder builder)
    {
        builder.OpenElement(400, "div");
        builder.AddAttribute(401, "class", "ui-asset-filters");
        builder.OpenComponent<AssetOriginFilter>(402);
        builder.AddComponentParameter(403, "Value", Page.ColorOrigin);
        // The filters write straight to Page properties. This component neither filters nor pages
        // rows itself; it re-reads ColorRows and ColorPage on the next render.
        builder.AddComponentParameter(404, "ValueChanged", EventCallback.Factory.Create<AssetOrigin>(this, new Action<AssetOrigin>(value => Page.ColorOrigin = value)));
        builder.CloseComponent();
        builder.AddMarkupContent(405, Gap);
        builder.OpenComponent<AssetPageSizeFilter>(406);
        builder.AddComponentParameter(407, "Value", Page.ColorPage.PageSize);
        builder.AddComponentParameter(408, "ValueChanged", EventCallback.Factory.Create<int>(this, new Action<int>(value => Page.ColorPage.PageSize = value)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(409, Gap);

        builder.OpenComponent<AssetCardGrid<ColorRow>>(410);
        builder.AddComponentParameter(411, "Rows", Page.ColorRows);
        builder.AddComponentParameter(412, "Cursor", Page.ColorPage);
        builder.AddComponentParameter(413, "Noun", (string)L["Asset_NounColor"]);
        builder.AddComponentParameter(414, "NounPlural", (string)L["Asset_NounColors"]);
        builder.AddComponentParameter(415, "Label", (string)L["Colors_PaletteLabel"]);
        builder.AddComponentParameter(416, "GridClass", "lg-color-grid");
        builder.AddAttribute(417, "EmptyState", (RenderFragment)(empty =>
        {
            empty.OpenElement(418, "div");
            empty.AddAttribute(419, "class", "ui-empty-state lg-asset-library-empty");
            empty.OpenElement(420, "span");
            empty.AddAttribute(421, "class", "ui-empty-text");
            empty.AddContent(422, (string)L["Colors_NoneMatch"]);
            empty.CloseElement();
            empty.AddMarkupContent(423, Gap);
            empty.OpenComponent<Button>(424);
            // Clearing resets only the origin filter to All; the page size stays as chosen.
            empty.AddComponentParameter(425, "OnClick", EventCallback.Factory.Create(this, new Action(() => Page.ColorOrigin = AssetOrigin.All)));
            empty.AddAttribute(426, "ChildContent", Text(L["Asset_ClearFilter"]));
            empty.CloseComponent();
            empty.CloseElement();
        }));
        builder.AddAttribute(427, "ItemTemplate", (RenderFragment<ColorRow>)(color => card =>
        {
            // The item id serves as DOM id, diff key and the layout's SelectionKey, so all three
            // agree for the selected row.
            var itemId = Pages.Logic.ColorItemId(color);
            var isSelected = IsSelected(color);

            card.OpenElement(428, "button");
            card.AddAttribute(429, "id", itemId);
            card.AddAttribute(430, "type", "button");
            // When unselected the class ends with a trailing space, because concatenating null
            // adds nothing. aria-pressed uses explicit strings so the attribute is always present.
            card.AddAttribute(431, "class", "ui-asset-card " + (isSelected ? "selected" : null));
            card.AddAttribute(432, "aria-pressed", isSelected ? "true" : "false");
            card.AddAttribute(433, "title", (string)L["Asset_NameAndAddress", color.Name, color.Address]);
            // The closure captures this card's row, so a click selects the row the card was built
            // for.
            card.AddAttribute(434, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(() => Page.SelectColor(color))));
            // Keying by item id keeps each card's element tied to its row when filtering or paging
            // changes the set of rows in the grid.
            card.SetKey(itemId);
            card.OpenElement(435, "span");
            card.AddAttribute(436, "class", "ui-asset-card-figure lg-color-card-swatch");
            // Each swatch paints its row's Hex as an inline background, and the same Hex is
            // repeated as text below.
            card.AddAttribute(437, "style", "background:" + color.Hex);
            card.CloseElement();
            card.AddMarkupContent(438, Gap);
            card.OpenElement(439, "span");
            card.AddAttribute(440, "class", "ui-asset-card-name");
            card.AddContent(441, color.Name);
            card.CloseElement();
            card.AddMarkupContent(442, Gap);
            card.OpenElement(443, "span");
            card.AddAttribute(444, "class", "ui-asset-card-meta");
            card.OpenElement(445, "span");
            card.AddAttribute(446, "class", "mono ui-asset-card-value");
            card.AddContent(447, color.Hex);
            card.CloseElement();
            card.AddMarkupContent(448, Gap);
            card.OpenElement(449, "span");
            card.AddAttribute(450, "class", "ui-asset-card-origin");
            // The card uses the short origin keys, while the inspector below uses separate
            // library-specific wording for the same flag.
            card.AddContent(451, (string)(color.IsSystem ? L["Asset_OriginSystem"] : L["Asset_OriginMine"]));
            card.CloseElement();
            card.CloseElement();
            card.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void BuildInspector(RenderTreeBuilder builder)
    {
        // With no selection nothing at all is emitted; in that case the layout has HasSelection
        // false and NoSelectionText to fall back on.
        if (Page.SelectedColor is not { } selected)
        {
            return;
        }

        // Same lock rule as the editor: missing permission or a running command disables the
        // actions.
        var locked = !Page.CanConfigureLogic || Page.AssetCommandBusy;

        builder.OpenElement(500, "div");
        builder.AddAttribute(501, "class", "lg-asset-detail");
        builder.OpenElement(502, "div");
        builder.AddAttribute(503, "class", "lg-color-detail-preview");
        builder.OpenElement(504, "span");
        builder.AddAttribute(505, "class", "lg-color-preview-large");
        builder.AddAttribute(506, "style", "background:" + selected.Hex);
        builder.CloseElement();
        builder.AddMarkupContent(507, Gap);
        builder.OpenElement(508, "strong");
        builder.AddAttribute(509, "class", "mono");
        builder.AddContent(510, selected.Hex);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(511, Gap);
        builder.OpenElement(512, "h3");
        builder.AddAttribute(513, "class", "lg-asset-detail-title");
        builder.AddContent(514, selected.Name);
        builder.CloseElement();
        builder.AddMarkupContent(515, Gap);

        builder.OpenElement(516, "dl");
        builder.AddAttribute(517, "class", "lg-asset-metadata");
        builder.OpenElement(518, "dt");
        builder.AddContent(519, (string)L["Grid_Address"]);
        builder.CloseElement();
        builder.OpenElement(520, "dd");
        builder.AddAttribute(521, "class", "mono");
        builder.AddAttribute(522, "title", selected.Address);
        builder.AddContent(523, selected.Address);
        builder.CloseElement();
        builder.AddMarkupContent(524, Gap);
        builder.OpenElement(525, "dt");
        builder.AddContent(526, (string)L["Asset_Origin"]);
        builder.CloseElement();
        builder.OpenElement(527, "dd");
        builder.AddContent(528, (string)(selected.IsSystem ? L["Colors_OriginSystem"] : L["Asset_OriginMineLibrary"]));
        builder.CloseElement();
        builder.AddMarkupContent(529, Gap);
        builder.OpenElement(530, "dt");
        builder.AddContent(531, (string)L["Colors_FormatLabel"]);
        builder.CloseElement();
        // The format row is fixed markup and does not depend on the selected colour.
        builder.AddMarkupContent(532, "<dd>#RRGGBB</dd>");
        builder.CloseElement();

        // System colours are read-only and get only a note. User colours get Edit and Delete only
        // when Page.HasLogicConfigure is true; otherwise no action area is rendered.
        // HasLogicConfigure decides whether the buttons exist, while the locked flag decides
        // whether they are enabled, with AssetCommandBlockReason shown as their tooltip.
        if (selected.IsSystem)
        {
            builder.OpenElement(533, "div");
            builder.AddAttribute(534, "class", "lg-readonly-note");
            builder.AddContent(535, (string)L["Colors_SystemReadOnly"]);
            builder.CloseElement();
        }
        else if (Page.HasLogicConfigure)
        {
            builder.OpenElement(536, "div");
            builder.AddAttribute(537, "class", "lg-asset-detail-actions");
            builder.OpenComponent<Button>(538);
            builder.AddComponentParameter(539, "Disabled", locked);
            builder.AddComponentParameter(540, "Tooltip", Page.AssetCommandBlockReason);
            builder.AddComponentParameter(541, "OnClick", EventCallback.Factory.Create(this, new Action(() => Page.EditColor(selected))));
            builder.AddAttribute(542, "ChildContent", Text(L["Asset_Edit"]));
            builder.CloseComponent();
            builder.AddMarkupContent(543, Gap);
            builder.OpenComponent<DangerButton>(544);
            builder.AddComponentParameter(545, "Disabled", locked);
            builder.AddComponentParameter(546, "Tooltip", Page.AssetCommandBlockReason);
            // Both handlers capture the selected row from this render, so Edit and Delete act on
            // the colour that was shown when the buttons were built.
            builder.AddComponentParameter(547, "OnClick", EventCallback.Factory.Create(this, new Func<Task>(() => Page.DeleteColorAsync(selected))));
            builder.AddAttribute(548, "ChildContent", Text(L["Asset_Delete"]));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
