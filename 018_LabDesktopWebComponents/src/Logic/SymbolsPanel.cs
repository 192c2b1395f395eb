/*
 * Renders the symbol library as one Blazor component: an asset shell whose body is a collection
 * layout with three fragments, a gallery of catalog items, an editor form for the draft symbol,
 * and an inspector with actions for the current selection. The panel keeps no state of its own
 * apart from the injected localizer. Each render reads everything from the Page parameter, and
 * each edit is pushed back to Page through a property setter or a Page method. Every callback is
 * created with this panel as its receiver, so the panel re-renders after the handler runs. Invalid
 * draft fields point their aria-describedby at the single error element that appears below the
 * slot list.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Web.Resources;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Logic;
/// <summary>
/// Symbol library View: a Gallery of every Symbol, an editor for a Symbol's
/// artwork, naming, layout and bindable Slots, and — in the Inspector —
/// the definition of the selected Symbol with its actions.
/// </summary>
public class SymbolsPanel : ComponentBase
{
    /// <summary>
    /// Supplies every user-visible string except the bind-kind labels. The default! initializer
    /// only silences nullable warnings; the value is injected before the first render, and every
    /// fragment below indexes it.
    /// </summary>
    [Inject]
    private IStringLocalizer<LogicStrings> L { get; set; } = default!;
    /// <summary>
    /// Page is read on every render and is the only source of panel state. It must be supplied,
    /// because each fragment dereferences it without a null check; if it is missing, rendering
    /// fails with a NullReferenceException.
    /// </summary>
    [Parameter, EditorRequired]
    public Pages.Logic Page { get; set; } = default!;

    /// <summary>
    /// The integer passed with each frame is its sequence number, which the renderer's diff uses to
    /// match frames between renders. Numbers must stay unique and keep their order inside this
    /// method, so any new frame needs its own fresh number rather than reusing one.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The shell wraps the whole panel. Glyph, title and description are fixed for symbols,
        // while the remaining parameters track the current Page state on each render.
        __builder.OpenComponent<AssetLibraryShell>(0);
        __builder.AddComponentParameter(1, "Glyph", Lab.Desktop.Application.Shell.NodeGlyphs.Symbols);
        __builder.AddComponentParameter(2, "Title", L["Assets_Symbols"].Value);
        __builder.AddComponentParameter(3, "Description", L["Symbols_Description"].Value);
        // Mode, busy flag and read-only reason are forwarded unchanged; how the shell uses them is
        // decided by the shell, not by this panel.
        __builder.AddComponentParameter(4, "Mode", Page.SymbolsMode);
        __builder.AddComponentParameter(5, "Busy", Page.AssetCommandBusy);
        __builder.AddComponentParameter(6, "ReadOnlyReason", Page.LogicConfigurePermissionReason);
        // The Pills fragment holds only the total-count badge, worded by Count so that a single
        // symbol gets its own phrasing.
        __builder.AddAttribute(7, "Pills", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
        {
            __builder2.OpenElement(8, "span");
            __builder2.AddAttribute(9, "class", "lg-asset-total");
            // Example: SymbolCount 1 uses the "Assets_OneSymbol" text with no argument, while 0 or
            // 7 use "Assets_Symbols_Count" with the number formatted in.
            __builder2.AddContent(10, Count(Page.Workspace.SymbolCount, "Assets_OneSymbol", "Assets_Symbols_Count"));
            __builder2.CloseElement();
        }
        ));
        // ChildContent nests the collection layout inside the shell, and the three named fragments
        // below fill that layout's regions.
        __builder.AddAttribute(11, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
        {
            // WidthKey is the fixed token "logic-symbols"; changing it gives this panel a
            // different key in whatever the layout does with it.
            __builder2.OpenComponent<Lab.Desktop.Web.Components.Shared.Surfaces.CollectionLayout>(12);
            __builder2.AddComponentParameter(13, "CollectionLabel", L["Assets_Symbols"].Value);
            __builder2.AddComponentParameter(14, "InspectorLabel", L["Symbols_DetailsLabel"].Value);
            __builder2.AddComponentParameter(15, "WidthKey", "logic-symbols");
            // The editor region's label follows SymbolCreating, the same flag that switches the
            // heading, the hint and the action buttons further down.
            __builder2.AddComponentParameter(16, "EditorLabel", Page.SymbolCreating ? L["Symbols_CreateLabel"].Value : L["Symbols_EditLabel"].Value);
            __builder2.AddComponentParameter(17, "EditorOpen", Page.SymbolEditorOpen);
            // HasSelection comes from whether the inspector has a definition, not from the
            // gallery's selected reference, so an inspector definition without a gallery selection
            // still counts as a selection.
            __builder2.AddComponentParameter(18, "HasSelection", Page.SymbolInspectorDefinition is not null);
            // SelectionKey is the same source key passed to SymbolInspector, which keeps the
            // layout and the inspector keyed to the same item.
            __builder2.AddComponentParameter(19, "SelectionKey", Page.SymbolInspectorSourceKey);
            __builder2.AddComponentParameter(20, "NoSelectionText", L["Symbols_NoSelection"].Value);
            // The Collection fragment is the gallery. Selection and page size are two-way bound
            // through Page, so the gallery never owns either value.
            __builder2.AddAttribute(21, "Collection", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
            {
                __builder3.OpenComponent<Lab.Desktop.Web.Components.Dashboard.SymbolGallery>(22);
                __builder3.AddComponentParameter(23, "Items", Page.Workspace.SymbolItems);
                __builder3.AddComponentParameter(24, "SelectedReference", Page.SelectedSymbolReference);
                // Choosing an item in the gallery calls Page.SelectSymbol with the item's
                // reference string. Any change to the inspector after that comes from Page, not
                // from this panel.
                __builder3.AddComponentParameter(25, "SelectedReferenceChanged", EventCallback.Factory.Create<string>(this, Page.SelectSymbol));
                // Item ids come from the static Pages.Logic.SymbolItemId applied to each item's
                // Reference, so the gallery's ids and Page's ids are derived the same way.
                __builder3.AddComponentParameter(26, "ItemIdSelector", (Func<Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols.SymbolCatalogItem, string>)(item => Pages.Logic.SymbolItemId(item.Reference)));
                __builder3.AddComponentParameter(27, "PageSize", Page.SymbolPageSize);
                // The new page size is written straight into Page.SymbolPageSize. The next render
                // passes it back in, which closes the two-way binding.
                __builder3.AddComponentParameter(28, "PageSizeChanged", EventCallback.Factory.Create<int>(this, value => Page.SymbolPageSize = value));
                // KeepSelectedInView is forced on and Compact forced off for this panel, whatever
                // the gallery's own defaults are.
                __builder3.AddComponentParameter(29, "KeepSelectedInView", true);
                __builder3.AddComponentParameter(30, "Compact", false);
                __builder3.CloseComponent();
            }
            ));
            // The Editor fragment is a single form for both creating and editing. SymbolCreating
            // decides the heading, the hints and whether explicit Create/Cancel buttons or a
            // status note close the form.
            __builder2.AddAttribute(31, "Editor", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
            {
                __builder3.OpenElement(32, "div");
                __builder3.AddAttribute(33, "class", "lg-asset-editor-heading");
                __builder3.OpenElement(34, "div");
                __builder3.OpenElement(35, "h3");
                // When creating, the heading is a fixed "new symbol" text. When editing, it
                // formats the current draft name into a localized heading, so the heading changes
                // live as the name field is typed into.
                __builder3.AddContent(36, Page.SymbolCreating ? L["Toolbar_NewSymbol"].Value : L["Colors_EditHeading", Page.NewSymbolName]);
                __builder3.CloseElement();
                // Whitespace markup keeps the spacing between inline elements that the page markup
                // had. Removing it can change how the heading row lays out.
                __builder3.AddMarkupContent(37, "\r\n                        ");
                __builder3.OpenElement(38, "div");
                __builder3.AddAttribute(39, "class", "field-description");
                __builder3.AddContent(40, Page.SymbolCreating ? L["Symbols_CreateHint"].Value : L["Symbols_EditHint"].Value);
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(41, "\r\n                    ");
                // The Back button is disabled only while a command is running, not by permission,
                // so a read-only user can still leave the editor.
                __builder3.OpenComponent<Button>(42);
                __builder3.AddComponentParameter(43, "Disabled", Page.AssetCommandBusy);
                // Back and, in create mode, Cancel both call Page.CloseSymbolEditor. Whether draft
                // changes are kept or discarded is up to that method.
                __builder3.AddComponentParameter(44, "OnClick", EventCallback.Factory.Create(this, Page.CloseSymbolEditor));
                __builder3.AddAttribute(45, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    __builder4.AddContent(46, L["Asset_Back"].Value);
                }
                ));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(47, "\r\n\r\n                ");
                __builder3.OpenElement(48, "label");
                __builder3.AddAttribute(49, "class", "ui-field-stack");
                __builder3.OpenElement(50, "span");
                __builder3.AddAttribute(51, "class", "input-label");
                __builder3.AddContent(52, L["Editor_NameLabel"].Value);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(53, "\r\n                    ");
                // The name field writes every change straight into Page.NewSymbolName. The heading
                // above and the inspector's draft name read Page, so they show the new value on
                // the next render.
                __builder3.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.TextField>(54);
                __builder3.AddComponentParameter(55, "Value", Page.NewSymbolName);
                __builder3.AddComponentParameter(56, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Page.NewSymbolName = value));
                __builder3.AddComponentParameter(57, "AutoFocus", true);
                // The same disable rule is used for every draft input below: edits are blocked
                // either when logic configuration is not permitted or while an asset command is in
                // progress.
                __builder3.AddComponentParameter(58, "Disabled", !Page.CanConfigureLogic || Page.AssetCommandBusy);
                // When the name is invalid, the field is marked invalid and described by the
                // "lg-symbol-draft-error" element, which is rendered only while
                // Page.SymbolDraftError has text.
                __builder3.AddComponentParameter(59, "AriaInvalid", Page.SymbolNameInvalid);
                __builder3.AddComponentParameter(60, "AriaDescribedBy", Page.SymbolNameInvalid ? "lg-symbol-draft-error" : null);
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(61, "\r\n\r\n                ");
                __builder3.OpenElement(62, "label");
                __builder3.AddAttribute(63, "class", "ui-field-stack");
                __builder3.OpenElement(64, "span");
                __builder3.AddAttribute(65, "class", "input-label");
                __builder3.AddContent(66, L["Icons_SvgLabel"].Value);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(67, "\r\n                    ");
                // The artwork field holds the raw markup text in Page.NewSymbolSvg. Its monospace,
                // multiline, 160 px minimum-height editor only affects display; the text is stored
                // exactly as typed.
                __builder3.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.TextField>(68);
                __builder3.AddComponentParameter(69, "Value", Page.NewSymbolSvg);
                __builder3.AddComponentParameter(70, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Page.NewSymbolSvg = value));
                __builder3.AddComponentParameter(71, "Multiline", true);
                __builder3.AddComponentParameter(72, "Mono", true);
                __builder3.AddComponentParameter(73, "MinHeightPx", 160);
                __builder3.AddComponentParameter(74, "Disabled", !Page.CanConfigureLogic || Page.AssetCommandBusy);
                __builder3.AddComponentParameter(75, "AriaInvalid", Page.SymbolArtworkInvalid);
                __builder3.AddComponentParameter(76, "AriaDescribedBy", Page.SymbolArtworkInvalid ? "lg-symbol-draft-error" : null);
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(77, "\r\n                ");
                // This section groups the layout settings and the terminal summary under one
                // accessible label, separate from the slot list that follows it.
                __builder3.OpenElement(78, "section");
                __builder3.AddAttribute(79, "class", "lg-symbol-presentation");
                __builder3.AddAttribute(80, "aria-label", L["Symbols_PresentationLabel"].Value);
                __builder3.OpenElement(81, "div");
                __builder3.AddAttribute(82, "class", "lg-symbol-slots-heading");
                __builder3.OpenElement(83, "div");
                __builder3.OpenElement(84, "span");
                __builder3.AddAttribute(85, "class", "input-label");
                __builder3.AddContent(86, L["Symbols_LayoutLabel"].Value);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(87, "\r\n                            ");
                __builder3.OpenElement(88, "div");
                __builder3.AddAttribute(89, "class", "field-description");
                __builder3.AddContent(90, L["Symbols_LayoutHint"].Value);
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(91, "\r\n                    ");
                __builder3.OpenElement(92, "div");
                __builder3.AddAttribute(93, "class", "lg-symbol-layout-grid");
                __builder3.OpenElement(94, "label");
                __builder3.AddAttribute(95, "class", "ui-field-stack");
                __builder3.OpenElement(96, "span");
                __builder3.AddAttribute(97, "class", "input-label");
                __builder3.AddContent(98, L["Symbols_FitLabel"].Value);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(99, "\r\n                            ");
                // The fit picker offers only the four tokens in SymbolFitModes. Each is shown
                // through SymbolFitModeLabel, and the raw token is stored in Page.SymbolFitMode.
                __builder3.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.ComboBox<string, string>>(100);
                __builder3.AddComponentParameter(101, "Items", SymbolFitModes);
                __builder3.AddComponentParameter(102, "DisplaySelector", (Func<string, string>)SymbolFitModeLabel);
                // The identity value selector makes the stored value the token itself, for example
                // "stretch-x", rather than its localized label.
                __builder3.AddComponentParameter(103, "ValueSelector", (Func<string, string>)(mode => mode));
                __builder3.AddComponentParameter(104, "Value", Page.SymbolFitMode);
                __builder3.AddComponentParameter(105, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Page.SymbolFitMode = value));
                __builder3.AddComponentParameter(106, "AriaLabel", L["Symbols_FitAriaLabel"].Value);
                __builder3.AddComponentParameter(107, "Disabled", !Page.CanConfigureLogic || Page.AssetCommandBusy);
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(108, "\r\n                        ");
                __builder3.OpenElement(109, "label");
                __builder3.AddAttribute(110, "class", "ui-field-stack");
                __builder3.OpenElement(111, "span");
                __builder3.AddAttribute(112, "class", "input-label");
                __builder3.AddContent(113, L["Symbols_InitialWidth"].Value);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(114, "\r\n                            ");
                // Initial width is a plain number input whose min 1, max 24 and step 1 are only
                // browser hints. The panel passes text through and does no range check itself.
                __builder3.OpenElement(115, "input");
                __builder3.AddAttribute(116, "type", "number");
                __builder3.AddAttribute(117, "class", "ui-input");
                __builder3.AddAttribute(118, "min", "1");
                __builder3.AddAttribute(119, "max", "24");
                __builder3.AddAttribute(120, "step", "1");
                // The value is Page.SymbolSuggestedWidth as it stands, so anything the setter
                // corrects shows up after the next render.
                __builder3.AddAttribute(121, "value", Page.SymbolSuggestedWidth);
                __builder3.AddAttribute(122, "disabled", !Page.CanConfigureLogic || Page.AssetCommandBusy);
                // onchange fires when the user commits a value, not on every keystroke. The raw
                // text, or null when the event carries no value, goes to
                // Page.SetSymbolSuggestedWidth, which decides how to read it.
                __builder3.AddAttribute(123, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<ChangeEventArgs>(this, e => Page.SetSymbolSuggestedWidth(e.Value?.ToString())));
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(124, "\r\n                        ");
                __builder3.OpenElement(125, "label");
                __builder3.AddAttribute(126, "class", "ui-field-stack");
                __builder3.OpenElement(127, "span");
                __builder3.AddAttribute(128, "class", "input-label");
                __builder3.AddContent(129, L["Symbols_InitialHeight"].Value);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(130, "\r\n                            ");
                // Initial height works the same way as width but with a hint range of 1 to 12, and
                // it goes through Page.SetSymbolSuggestedHeight.
                __builder3.OpenElement(131, "input");
                __builder3.AddAttribute(132, "type", "number");
                __builder3.AddAttribute(133, "class", "ui-input");
                __builder3.AddAttribute(134, "min", "1");
                __builder3.AddAttribute(135, "max", "12");
                __builder3.AddAttribute(136, "step", "1");
                __builder3.AddAttribute(137, "value", Page.SymbolSuggestedHeight);
                __builder3.AddAttribute(138, "disabled", !Page.CanConfigureLogic || Page.AssetCommandBusy);
                __builder3.AddAttribute(139, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<ChangeEventArgs>(this, e => Page.SetSymbolSuggestedHeight(e.Value?.ToString())));
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(140, "\r\n\r\n                    ");
                __builder3.OpenElement(141, "div");
                __builder3.AddAttribute(142, "class", "lg-symbol-slots-heading lg-symbol-anchors-heading");
                __builder3.OpenElement(143, "div");
                __builder3.OpenElement(144, "span");
                __builder3.AddAttribute(145, "class", "input-label");
                __builder3.AddContent(146, L["Symbols_TerminalsLabel"].Value);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(147, "\r\n                            ");
                __builder3.OpenElement(148, "div");
                __builder3.AddAttribute(149, "class", "field-description");
                // Terminals are only summarized here, not edited. A count of zero shows a fixed
                // "no terminals" line instead of a counted message.
                if (Page.SymbolTerminalCount == 0)
                {
                    __builder3.OpenElement(150, "span");
                    __builder3.AddContent(151, L["Symbols_NoTerminals"].Value);
                    __builder3.CloseElement();
                }
                else
                {
                    __builder3.OpenElement(152, "span");
                    // Example: a count of 1 picks the singular "preserved" text and 4 picks the
                    // plural one. The count is passed as a format argument in both cases, even
                    // though the singular text may not show it.
                    __builder3.AddContent(153, L[Page.SymbolTerminalCount == 1 ? "Symbols_TerminalsPreservedOne" : "Symbols_TerminalsPreservedMany", Page.SymbolTerminalCount].Value);
                    __builder3.CloseElement();
                }
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(154, "\r\n\r\n                ");
                // The slot heading row holds the label, the hint and the add button. Slot rows are
                // rendered after it as siblings, not inside it.
                __builder3.OpenElement(155, "div");
                __builder3.AddAttribute(156, "class", "lg-symbol-slots-heading");
                __builder3.OpenElement(157, "div");
                __builder3.OpenElement(158, "span");
                __builder3.AddAttribute(159, "class", "input-label");
                __builder3.AddContent(160, L["Symbols_SlotsLabel"].Value);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(161, "\r\n                        ");
                __builder3.OpenElement(162, "div");
                __builder3.AddAttribute(163, "class", "field-description");
                __builder3.AddContent(164, L["Symbols_SlotsHint"].Value);
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(165, "\r\n                    ");
                __builder3.OpenComponent<Button>(166);
                __builder3.AddComponentParameter(167, "Disabled", !Page.CanConfigureLogic || Page.AssetCommandBusy);
                // Adding a slot goes through Page.AddSymbolSlot, and the new row appears because
                // the loop below re-reads Page.SymbolSlots on the next render.
                __builder3.AddComponentParameter(168, "OnClick", EventCallback.Factory.Create(this, Page.AddSymbolSlot));
                __builder3.AddAttribute(169, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    __builder4.AddContent(170, L["Symbols_AddSlot"].Value);
                }
                ));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                // One row is rendered for each slot object in Page.SymbolSlots. Each iteration
                // gets its own slot variable, so every lambda in the row reads and writes only
                // that row's slot.
                foreach (var slot in Page.SymbolSlots)
                {
                    __builder3.OpenElement(171, "div");
                    __builder3.AddAttribute(172, "class", "lg-slot");
                    __builder3.AddAttribute(173, "role", "group");
                    __builder3.AddAttribute(174, "aria-label", L["Symbols_SlotAriaLabel", slot.Name].Value);
                    // Validity is asked of Page for each row. An invalid row is marked invalid and
                    // points at the shared draft error element, like the name and artwork fields
                    // do.
                    __builder3.AddAttribute(175, "aria-invalid", Page.IsSymbolSlotInvalid(slot) ? "true" : "false");
                    __builder3.AddAttribute(176, "aria-describedby", Page.IsSymbolSlotInvalid(slot) ? "lg-symbol-draft-error" : null);
                    // Keying the row by the slot object lets the diff match rows by identity. When
                    // a middle slot is removed, the following rows keep their own input components
                    // and typed text instead of shifting onto their neighbours.
                    __builder3.SetKey(slot);
                    __builder3.OpenElement(177, "div");
                    __builder3.AddAttribute(178, "class", "lg-slot-head");
                    __builder3.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.TextField>(179);
                    __builder3.AddComponentParameter(180, "Value", slot.Name);
                    // Slot fields are written directly onto the slot object held in
                    // Page.SymbolSlots, so there is no separate copy of the slot to save or merge.
                    __builder3.AddComponentParameter(181, "ValueChanged", EventCallback.Factory.Create<string>(this, value => slot.Name = value));
                    __builder3.AddComponentParameter(182, "Placeholder", L["Symbols_SlotNamePlaceholder"].Value);
                    __builder3.AddComponentParameter(183, "Tooltip", L["Symbols_SlotNameTooltip"].Value);
                    __builder3.AddComponentParameter(184, "AriaLabel", L["Symbols_SlotNamePlaceholder"].Value);
                    __builder3.AddComponentParameter(185, "Disabled", !Page.CanConfigureLogic || Page.AssetCommandBusy);
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(186, "\r\n                            ");
                    // The element id picker is editable: it suggests Page.SymbolElementIds but
                    // also accepts typed text, and stores the id string as given.
                    __builder3.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.ComboBox<string, string>>(187);
                    __builder3.AddComponentParameter(188, "Editable", true);
                    __builder3.AddComponentParameter(189, "Items", Page.SymbolElementIds);
                    __builder3.AddComponentParameter(190, "DisplaySelector", (Func<string, string>)(id => id));
                    __builder3.AddComponentParameter(191, "ValueSelector", (Func<string, string>)(id => id));
                    __builder3.AddComponentParameter(192, "Value", slot.ElementId);
                    __builder3.AddComponentParameter(193, "ValueChanged", EventCallback.Factory.Create<string>(this, value => slot.ElementId = value));
                    __builder3.AddComponentParameter(194, "Placeholder", L["Symbols_ElementIdPlaceholder"].Value);
                    __builder3.AddComponentParameter(195, "Title", L["Symbols_ElementIdTooltip"].Value);
                    __builder3.AddComponentParameter(196, "AriaLabel", L["Symbols_ElementIdTooltip"].Value);
                    __builder3.AddComponentParameter(197, "Disabled", !Page.CanConfigureLogic || Page.AssetCommandBusy);
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(198, "\r\n                            ");
                    __builder3.OpenElement(199, "button");
                    __builder3.AddAttribute(200, "type", "button");
                    __builder3.AddAttribute(201, "class", "ui-btn ui-btn-default lg-slot-remove");
                    __builder3.AddAttribute(202, "title", L["Symbols_RemoveSlot"].Value);
                    __builder3.AddAttribute(203, "aria-label", L["Symbols_RemoveSlotAria", slot.Name].Value);
                    __builder3.AddAttribute(204, "disabled", !Page.CanConfigureLogic || Page.AssetCommandBusy);
                    // Removal passes this row's own slot object to Page.RemoveSymbolSlot, so the
                    // object reference, not a position in the list, identifies which slot goes.
                    __builder3.AddAttribute(205, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Page.RemoveSymbolSlot(slot)));
                    // Every remove button shares the single RemoveGlyph string as its visible
                    // content, while its accessible name comes from the localized aria-label that
                    // includes the slot name.
                    __builder3.AddContent(206, RemoveGlyph);
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(207, "\r\n                        ");
                    __builder3.OpenElement(208, "div");
                    __builder3.AddAttribute(209, "class", "lg-slot-grid5");
                    // The bind-kind picker lists slot.Kinds, which belongs to the slot and can
                    // therefore differ from row to row. Kinds are shown through DisplayBindKind
                    // and stored as the enum value itself.
                    __builder3.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.ComboBox<Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.SymbolBindKind, Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.SymbolBindKind>>(210);
                    __builder3.AddComponentParameter(211, "Items", slot.Kinds);
                    __builder3.AddComponentParameter(212, "DisplaySelector", (Func<SymbolBindKind, string>)DisplayBindKind);
                    __builder3.AddComponentParameter(213, "ValueSelector", (Func<SymbolBindKind, SymbolBindKind>)(kind => kind));
                    __builder3.AddComponentParameter(214, "Value", slot.Kind);
                    // Changing the kind re-renders the row, and the extra fields at the end of the
                    // row switch to match the new kind.
                    __builder3.AddComponentParameter(215, "ValueChanged", EventCallback.Factory.Create<SymbolBindKind>(this, value => slot.Kind = value));
                    __builder3.AddComponentParameter(216, "AriaLabel", L["Symbols_BindingKindLabel"].Value);
                    __builder3.AddComponentParameter(217, "Disabled", !Page.CanConfigureLogic || Page.AssetCommandBusy);
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(218, "\r\n                            ");
                    // The input and output range bounds are kept as text on the slot (InMinText,
                    // InMaxText, OutMinText, OutMaxText). Nothing here parses them, so
                    // interpreting the text is left to the slot or Page.
                    __builder3.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.TextField>(219);
                    __builder3.AddComponentParameter(220, "Value", slot.InMinText);
                    __builder3.AddComponentParameter(221, "ValueChanged", EventCallback.Factory.Create<string>(this, value => slot.InMinText = value));
                    __builder3.AddComponentParameter(222, "Placeholder", L["Symbols_InputMinPlaceholder"].Value);
                    __builder3.AddComponentParameter(223, "Tooltip", L["Symbols_InputMin"].Value);
                    __builder3.AddComponentParameter(224, "AriaLabel", L["Symbols_InputMin"].Value);
                    __builder3.AddComponentParameter(225, "Disabled", !Page.CanConfigureLogic || Page.AssetCommandBusy);
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(226, "\r\n                            ");
                    __builder3.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.TextField>(227);
                    __builder3.AddComponentParameter(228, "Value", slot.InMaxText);
                    __builder3.AddComponentParameter(229, "ValueChanged", EventCallback.Factory.Create<string>(this, value => slot.InMaxText = value));
                    __builder3.AddComponentParameter(230, "Placeholder", L["Symbols_InputMaxPlaceholder"].Value);
                    __builder3.AddComponentParameter(231, "Tooltip", L["Symbols_InputMax"].Value);
                    __builder3.AddComponentParameter(232, "AriaLabel", L["Symbols_InputMax"].Value);
                    __builder3.AddComponentParameter(233, "Disabled", !Page.CanConfigureLogic || Page.AssetCommandBusy);
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(234, "\r\n                            ");
                    __builder3.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.TextField>(235);
                    __builder3.AddComponentParameter(236, "Value", slot.OutMinText);
                    __builder3.AddComponentParameter(237, "ValueChanged", EventCallback.Factory.Create<string>(this, value => slot.OutMinText = value));
                    __builder3.AddComponentParameter(238, "Placeholder", L["Symbols_OutputMinPlaceholder"].Value);
                    __builder3.AddComponentParameter(239, "Tooltip", L["Symbols_OutputMin"].Value);
                    __builder3.AddComponentParameter(240, "AriaLabel", L["Symbols_OutputMin"].Value);
                    __builder3.AddComponentParameter(241, "Disabled", !Page.CanConfigureLogic || Page.AssetCommandBusy);
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(242, "\r\n                            ");
                    __builder3.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.TextField>(243);
                    __builder3.AddComponentParameter(244, "Value", slot.OutMaxText);
                    __builder3.AddComponentParameter(245, "ValueChanged", EventCallback.Factory.Create<string>(this, value => slot.OutMaxText = value));
                    __builder3.AddComponentParameter(246, "Placeholder", L["Symbols_OutputMaxPlaceholder"].Value);
                    __builder3.AddComponentParameter(247, "Tooltip", L["Symbols_OutputMax"].Value);
                    __builder3.AddComponentParameter(248, "AriaLabel", L["Symbols_OutputMax"].Value);
                    __builder3.AddComponentParameter(249, "Disabled", !Page.CanConfigureLogic || Page.AssetCommandBusy);
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(250, "\r\n                        ");
                    __builder3.OpenElement(251, "div");
                    __builder3.AddAttribute(252, "class", "lg-slot-grid2");
                    __builder3.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.TextField>(253);
                    // A second pair of optional output bounds, the secondary min and max, follows
                    // in a two-column grid and is also kept as raw text.
                    __builder3.AddComponentParameter(254, "Value", slot.OutMinSecondaryText);
                    __builder3.AddComponentParameter(255, "ValueChanged", EventCallback.Factory.Create<string>(this, value => slot.OutMinSecondaryText = value));
                    __builder3.AddComponentParameter(256, "Placeholder", L["Symbols_OptionalYMinPlaceholder"].Value);
                    __builder3.AddComponentParameter(257, "Tooltip", L["Symbols_OptionalYMin"].Value);
                    __builder3.AddComponentParameter(258, "AriaLabel", L["Symbols_OptionalYMin"].Value);
                    __builder3.AddComponentParameter(259, "Disabled", !Page.CanConfigureLogic || Page.AssetCommandBusy);
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(260, "\r\n                            ");
                    __builder3.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.TextField>(261);
                    __builder3.AddComponentParameter(262, "Value", slot.OutMaxSecondaryText);
                    __builder3.AddComponentParameter(263, "ValueChanged", EventCallback.Factory.Create<string>(this, value => slot.OutMaxSecondaryText = value));
                    __builder3.AddComponentParameter(264, "Placeholder", L["Symbols_OptionalYMaxPlaceholder"].Value);
                    __builder3.AddComponentParameter(265, "Tooltip", L["Symbols_OptionalYMax"].Value);
                    __builder3.AddComponentParameter(266, "AriaLabel", L["Symbols_OptionalYMax"].Value);
                    __builder3.AddComponentParameter(267, "Disabled", !Page.CanConfigureLogic || Page.AssetCommandBusy);
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    // The last part of each row depends on the kind: stroke width shows only a
                    // range hint, the two colour kinds show one preview colour field, and every
                    // other kind shows an on/off colour pair.
                    if (slot.Kind == SymbolBindKind.StrokeWidth)
                    {
                        __builder3.OpenElement(268, "div");
                        __builder3.AddAttribute(269, "class", "field-description");
                        // The hint text is formatted with the fixed bounds 0.5 and 32, so changing
                        // those numbers here changes only what the hint says.
                        __builder3.AddContent(270, L["Symbols_StrokeWidthHint", 0.5d, 32d].Value);
                        __builder3.CloseElement();
                    }
                    else if (slot.Kind is SymbolBindKind.FillColor or SymbolBindKind.StrokeColor)
                    {
                        // For fill colour and stroke colour, a single field is edited. It is
                        // stored in slot.OnColor, the same property the on-colour field of other
                        // kinds uses, so its value stays when the kind switches between these
                        // groups.
                        __builder3.OpenElement(271, "div");
                        __builder3.AddAttribute(272, "class", "lg-slot-grid2");
                        __builder3.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.TextField>(273);
                        __builder3.AddComponentParameter(274, "Value", slot.OnColor);
                        __builder3.AddComponentParameter(275, "ValueChanged", EventCallback.Factory.Create<string>(this, value => slot.OnColor = value));
                        __builder3.AddComponentParameter(276, "Placeholder", L["Symbols_PreviewColor"].Value);
                        __builder3.AddComponentParameter(277, "Tooltip", L["Symbols_PreviewColorTooltip"].Value);
                        __builder3.AddComponentParameter(278, "AriaLabel", L["Symbols_PreviewColor"].Value);
                        __builder3.AddComponentParameter(279, "Disabled", !Page.CanConfigureLogic || Page.AssetCommandBusy);
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(280, "\r\n                                ");
                        __builder3.OpenElement(281, "span");
                        __builder3.AddAttribute(282, "class", "field-description");
                        __builder3.AddContent(283, L["Symbols_ColorSlotHint"].Value);
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                    }
                    else
                    {
                        // Every other kind, including Rotate, Opacity and Visible, gets both
                        // OnColor and OffColor fields; nothing here narrows this to particular
                        // kinds.
                        __builder3.OpenElement(284, "div");
                        __builder3.AddAttribute(285, "class", "lg-slot-grid2");
                        __builder3.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.TextField>(286);
                        __builder3.AddComponentParameter(287, "Value", slot.OnColor);
                        __builder3.AddComponentParameter(288, "ValueChanged", EventCallback.Factory.Create<string>(this, value => slot.OnColor = value));
                        __builder3.AddComponentParameter(289, "Placeholder", L["Symbols_OnColor"].Value);
                        __builder3.AddComponentParameter(290, "Tooltip", L["Symbols_OnColorTooltip"].Value);
                        __builder3.AddComponentParameter(291, "AriaLabel", L["Symbols_OnColor"].Value);
                        __builder3.AddComponentParameter(292, "Disabled", !Page.CanConfigureLogic || Page.AssetCommandBusy);
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(293, "\r\n                                ");
                        __builder3.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.TextField>(294);
                        __builder3.AddComponentParameter(295, "Value", slot.OffColor);
                        __builder3.AddComponentParameter(296, "ValueChanged", EventCallback.Factory.Create<string>(this, value => slot.OffColor = value));
                        __builder3.AddComponentParameter(297, "Placeholder", L["Symbols_OffColor"].Value);
                        __builder3.AddComponentParameter(298, "Tooltip", L["Symbols_OffColorTooltip"].Value);
                        __builder3.AddComponentParameter(299, "AriaLabel", L["Symbols_OffColor"].Value);
                        __builder3.AddComponentParameter(300, "Disabled", !Page.CanConfigureLogic || Page.AssetCommandBusy);
                        __builder3.CloseComponent();
                        __builder3.CloseElement();
                    }
                    __builder3.CloseElement();
                }
                // The error block is rendered only while Page.SymbolDraftError has text. The
                // pattern match captures that text once, so the block shows the same string it
                // tested.
                if (Page.SymbolDraftError is { } draftError)
                {
                    __builder3.OpenElement(301, "div");
                    // This id is the target of every aria-describedby above, so renaming it means
                    // changing all of those references as well.
                    __builder3.AddAttribute(302, "id", "lg-symbol-draft-error");
                    __builder3.AddAttribute(303, "class", "ui-note-caution");
                    __builder3.AddAttribute(304, "role", "alert");
                    __builder3.AddContent(305, draftError);
                    __builder3.CloseElement();
                }
                // The action row always renders; its content depends on whether a new symbol is
                // being created.
                __builder3.OpenElement(306, "div");
                __builder3.AddAttribute(307, "class", "lg-asset-editor-actions");
                // Only creation has an explicit commit. In edit mode, a status note takes the
                // place of the Create and Cancel buttons.
                if (Page.SymbolCreating)
                {
                    __builder3.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.Button>(308);
                    __builder3.AddComponentParameter(309, "Accent", true);
                    // Create stays disabled while any draft error is shown, as well as under the
                    // usual permission and busy checks, so an invalid draft cannot be submitted
                    // from this button.
                    __builder3.AddComponentParameter(310, "Disabled", Page.SymbolDraftError is not null || !Page.CanConfigureLogic || Page.AssetCommandBusy);
                    // Page.SaveSymbolAsync is passed as the async handler, so the callback waits
                    // for the save to finish before the panel re-renders.
                    __builder3.AddComponentParameter(311, "OnClick", EventCallback.Factory.Create(this, Page.SaveSymbolAsync));
                    __builder3.AddAttribute(312, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                    {
                        __builder4.AddContent(313, L["Symbols_Create"].Value);
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(314, "\r\n                        ");
                    // Cancel follows the Back button's rule: it is disabled only while busy and
                    // closes the editor through the same Page method.
                    __builder3.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.Button>(315);
                    __builder3.AddComponentParameter(316, "Disabled", Page.AssetCommandBusy);
                    __builder3.AddComponentParameter(317, "OnClick", EventCallback.Factory.Create(this, Page.CloseSymbolEditor));
                    __builder3.AddAttribute(318, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                    {
                        __builder4.AddContent(319, L["Asset_Cancel"].Value);
                    }
                    ));
                    __builder3.CloseComponent();
                }
                else
                {
                    // The note has role "status", so assistive technology can announce it without
                    // taking focus.
                    __builder3.OpenElement(320, "span");
                    __builder3.AddAttribute(321, "class", "field-description");
                    __builder3.AddAttribute(322, "role", "status");
                    __builder3.AddContent(323, L["Asset_AutosaveNote"].Value);
                    __builder3.CloseElement();
                }
                __builder3.CloseElement();
            }
            ));
            // The Inspector fragment shows either the draft being edited or the selected catalog
            // symbol, according to SymbolInspectorIsDraft.
            __builder2.AddAttribute(324, "Inspector", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
            {
                __builder3.OpenComponent<SymbolInspector>(325);
                __builder3.AddComponentParameter(326, "SourceKey", Page.SymbolInspectorSourceKey);
                __builder3.AddComponentParameter(327, "Definition", Page.SymbolInspectorDefinition);
                // While a draft is shown, CatalogItem is forced to null so the inspector does not
                // mix the draft definition with the selected catalog entry.
                __builder3.AddComponentParameter(328, "CatalogItem", Page.SymbolInspectorIsDraft ? null : Page.SelectedSymbol);
                __builder3.AddComponentParameter(329, "IsDraft", Page.SymbolInspectorIsDraft);
                __builder3.AddComponentParameter(330, "Unsaved", Page.SymbolInspectorUnsaved);
                __builder3.AddComponentParameter(331, "DraftName", Page.SymbolInspectorDraftName);
                // Actions render only for a saved selection. A draft, or no selection at all,
                // gives an empty actions fragment.
                __builder3.AddAttribute(332, "Actions", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    // The selected symbol is captured into a local at render time, so each
                    // button's lambda acts on the symbol that was shown even if
                    // Page.SelectedSymbol has changed by the time it is clicked.
                    if (!Page.SymbolInspectorIsDraft && Page.SelectedSymbol is { } selected)
                    {
                        __builder4.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.Button>(333);
                        __builder4.AddComponentParameter(334, "Disabled", Page.AssetCommandBusy);
                        // Export is shown for any saved selection, system or not, and is disabled
                        // only while busy, not by permission.
                        __builder4.AddComponentParameter(335, "OnClick", EventCallback.Factory.Create(this, () => Page.ExportSymbolAsync(selected)));
                        __builder4.AddAttribute(336, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) =>
                        {
                            __builder5.AddContent(337, L["Symbols_ExportPackage"].Value);
                        }
                        ));
                        __builder4.CloseComponent();
                        // HasLogicConfigure decides whether the configure buttons are rendered at
                        // all; CanConfigureLogic, checked on each button, decides whether a
                        // rendered button is enabled.
                        if (Page.HasLogicConfigure)
                        {
                            // System symbols offer only duplication. Edit and Delete are offered
                            // only for symbols that are not system symbols.
                            if (selected.IsSystem)
                            {
                                __builder4.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.Button>(338);
                                __builder4.AddComponentParameter(339, "Accent", true);
                                __builder4.AddComponentParameter(340, "Disabled", !Page.CanConfigureLogic || Page.AssetCommandBusy);
                                // The accent button copies the system symbol through
                                // Page.DuplicateSystemSymbolAsync, passing the captured selection.
                                __builder4.AddComponentParameter(341, "OnClick", EventCallback.Factory.Create(this, () => Page.DuplicateSystemSymbolAsync(selected)));
                                __builder4.AddAttribute(342, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) =>
                                {
                                    __builder5.AddContent(343, L["Symbols_DuplicateToMine"].Value);
                                }
                                ));
                                __builder4.CloseComponent();
                            }
                            else
                            {
                                __builder4.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.Button>(344);
                                __builder4.AddComponentParameter(345, "Disabled", !Page.CanConfigureLogic || Page.AssetCommandBusy);
                                // Edit and Delete show Page.AssetCommandBlockReason as their
                                // tooltip, so a disabled button can explain itself.
                                __builder4.AddComponentParameter(346, "Tooltip", Page.AssetCommandBlockReason);
                                __builder4.AddComponentParameter(347, "OnClick", EventCallback.Factory.Create(this, () => Page.EditSymbol(selected)));
                                __builder4.AddAttribute(348, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) =>
                                {
                                    __builder5.AddContent(349, L["Asset_Edit"].Value);
                                }
                                ));
                                __builder4.CloseComponent();
                                __builder4.AddMarkupContent(350, "\r\n                                    ");
                                // Delete uses the danger button style and calls
                                // Page.DeleteSymbolAsync with the captured selection; any
                                // confirmation step belongs to that method or the button
                                // component, not to this panel.
                                __builder4.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.DangerButton>(351);
                                __builder4.AddComponentParameter(352, "Disabled", !Page.CanConfigureLogic || Page.AssetCommandBusy);
                                __builder4.AddComponentParameter(353, "Tooltip", Page.AssetCommandBlockReason);
                                __builder4.AddComponentParameter(354, "OnClick", EventCallback.Factory.Create(this, () => Page.DeleteSymbolAsync(selected)));
                                __builder4.AddAttribute(355, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) =>
                                {
                                    __builder5.AddContent(356, L["Asset_Delete"].Value);
                                }
                                ));
                                __builder4.CloseComponent();
                            }
                        }
                    }
                }
                ));
                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }
    /// <summary>
    /// A count of exactly 1 uses the singular key with no argument; any other count, including 0
    /// and negative values, uses the plural key formatted with the number.
    /// </summary>
    private string Count(int count, string one, string many) => count == 1 ? L[one].Value : L[many, count].Value;
    /// <summary>Display label for one BindKind in the slot's kind picker.</summary>
    private static string DisplayBindKind(SymbolBindKind kind) => kind switch
    {
        SymbolBindKind.Rotate => "Rotate",
        SymbolBindKind.Opacity => "Opacity",
        SymbolBindKind.Fill => "Fill",
        SymbolBindKind.Visible => "Visible",
        SymbolBindKind.Text => "Text",
        SymbolBindKind.Translate => "Translate",
        SymbolBindKind.Scale => "Scale",
        SymbolBindKind.Stroke => "Stroke",
        SymbolBindKind.Spin => "Spin (°/s)",
        SymbolBindKind.SpinEnabled => "Spin enabled",
        SymbolBindKind.FillColor => "Fill color",
        SymbolBindKind.StrokeColor => "Stroke color",
        _ => "Stroke width",
    };
    /// <summary>Glyph shown on every slot's remove button.</summary>
    private static readonly string RemoveGlyph = char.ConvertFromUtf32(0xE667);
    /// <summary>
    /// Maps each of the four fit tokens to its localized label. Any other string, for example a
    /// mode Page holds that is not in SymbolFitModes, is shown as its raw token instead of failing.
    /// </summary>
    private string SymbolFitModeLabel(string mode) => mode switch
    {
        "contain" => L["Symbols_FitContain"].Value,
        "stretch" => L["Symbols_FitStretchBoth"].Value,
        "stretch-x" => L["Symbols_FitStretchX"].Value,
        "stretch-y" => L["Symbols_FitStretchY"].Value,
        _ => mode,
    };
    /// <summary>User-visible artwork presentation modes in the symbol editor.</summary>
    private static readonly IReadOnlyList<string> SymbolFitModes = new[]
    {
        "contain", "stretch", "stretch-x", "stretch-y",
    };
}
