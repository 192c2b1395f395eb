/*
 * Renders a preview panel for one symbol definition: a header of identity and layout metadata, a
 * live artwork stage, a list of sanitization warnings and one preview control per declared slot.
 * OnParametersSet snapshots the definition's artwork and slots and runs
 * SymbolAssetDefinition.InspectDraft only when the source key, the artwork or the slots differ
 * from the last snapshot; it then synchronizes the private SymbolInspectorSession with the
 * inspected slots. Each control event stores its value in that session and calls RebuildBindings,
 * which projects every valid slot into an AppliedSymbolBinding that SymbolRuntimeSurface draws. A
 * change in the language's number or date formatting alone only rebuilds the bindings. Catalog
 * metadata is used wherever the definition lacks a value or the symbol is not a draft.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Components.Dashboard;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Logic;

/// <summary>
/// Local-only authoring instrument for a symbol definition still in the surface's
/// draft bank. It accepts one preview value per declared slot and projects that
/// complete candidate through the live station's own pure symbol formulas. Nothing
/// here writes back to the definition, to a symbol instance, to persistence, or to runtime.
/// </summary>
public class SymbolInspector : ComponentBase
{
    /// <summary>
    /// Caps how many sanitization warnings are listed; BuildWarnings folds the rest into a single
    /// count line.
    /// </summary>
    private const int MaxVisibleWarnings = 8;
    /// <summary>
    /// Holds the operator's preview values per slot index for the inspected source key, and
    /// supplies the surface revision and the projection of each slot.
    /// </summary>
    private readonly SymbolInspectorSession _session = new();
    /// <summary>
    /// Result of InspectDraft for the current definition; null while there is no definition, and
    /// that drives the empty state in BuildRenderTree.
    /// </summary>
    private SymbolAssetDraftInspection? _inspection;
    /// <summary>
    /// Projected bindings handed to SymbolRuntimeSurface; rebuilt after every inspection, format
    /// change and control event, and empty whenever the artwork cannot render.
    /// </summary>
    private IReadOnlyList<AppliedSymbolBinding> _bindings = [];
    /// <summary>
    /// Snapshot of the last inspected slots, compared field by field in OnParametersSet to decide
    /// whether InspectDraft must run again.
    /// </summary>
    private IReadOnlyList<DefinitionSlotSnapshot> _inspectedSlots = [];
    /// <summary>
    /// Source key, artwork and slots of the last inspection; together with _hadDefinition they are
    /// the change-detection state for OnParametersSet.
    /// </summary>
    private string? _inspectedSourceKey;
    private string _inspectedArtwork = string.Empty;
    /// <summary>
    /// Distinguishes "last pass had a definition" from "last pass had none", so the first
    /// definition after a null one always counts as changed.
    /// </summary>
    private bool _hadDefinition;
    /// <summary>
    /// Last computed formatting probe; a different probe means the language formatting changed and
    /// the bindings must be projected again.
    /// </summary>
    private string _formatProbe = string.Empty;

    /// <summary>
    /// Fixed labels shown for drafts in place of catalog library, category and origin.
    /// </summary>
    private const string OperatorLibrary = "My symbols";
    private const string OperatorOrigin = "Operator-owned";

    [Inject]
    private IStringLocalizer<LogicStrings> L { get; set; } = default!;

    /// <summary>
    /// Provides the number and date formatting used for the probe, for typed decimals and for
    /// projecting bindings.
    /// </summary>
    [Inject]
    private ILocalizationService Localization { get; set; } = default!;

    /// <summary>
    /// When set, this takes precedence over CatalogItem for footprint, fit mode, view box and
    /// terminals; a null value clears the inspection.
    /// </summary>
    [Parameter]
    public SymbolAssetDefinition? Definition { get; set; }

    [Parameter]
    public SymbolCatalogItem? CatalogItem { get; set; }

    /// <summary>
    /// Identifies exactly one editable surface draft. Retaining the browser fragment
    /// for another surface while this ancestor is recreated must never inherit its
    /// operator-entered values.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public string SourceKey { get; set; } = string.Empty;

    /// <summary>
    /// A draft shows DraftName and the operator labels and ignores the catalog text fields.
    /// </summary>
    [Parameter]
    public bool IsDraft { get; set; }

    /// <summary>
    /// Takes priority over IsDraft and IsSystem for the badge and origin text.
    /// </summary>
    [Parameter]
    public bool Unsaved { get; set; }

    /// <summary>
    /// Rendered in the header's action area only when not null.
    /// </summary>
    [Parameter]
    public RenderFragment? Actions { get; set; }

    [Parameter]
    [EditorRequired]
    public string DraftName { get; set; } = string.Empty;

    /// <summary>
    /// A draft always uses DraftName; otherwise the catalog name, or a localized placeholder when
    /// there is no catalog item.
    /// </summary>
    private string DisplayName => IsDraft ? DraftName
        : CatalogItem?.Name ?? L["Inspector_UnnamedSymbol"];

    /// <summary>
    /// Unsaved wins first, then a system catalog item; everything else, including a missing catalog
    /// item, is shown as the operator's own.
    /// </summary>
    private string SourceBadge => Unsaved
        ? L["Inspector_BadgeDraft"]
        : CatalogItem is { IsSystem: true } ? L["Inspector_BadgeSystem"] : L["Inspector_BadgeMine"];

    /// <summary>
    /// "—" appears only for a non-draft without a catalog item.
    /// </summary>
    private string Category => IsDraft ? OperatorLibrary : CatalogItem?.Category ?? "—";

    private string Library => IsDraft ? OperatorLibrary : CatalogItem?.Library ?? OperatorLibrary;

    private string Description => IsDraft ? string.Empty : CatalogItem?.Description ?? string.Empty;

    private string Standard => IsDraft ? string.Empty : CatalogItem?.Standard ?? string.Empty;

    /// <summary>
    /// Resolution order is definition, then catalog item, then the SymbolFitting default; the same
    /// order holds for height and fit mode.
    /// </summary>
    private int SuggestedWidth => Definition?.SuggestedWidth ?? CatalogItem?.SuggestedWidth ?? SymbolFitting.DefaultSuggestedWidth;

    private int SuggestedHeight => Definition?.SuggestedHeight ?? CatalogItem?.SuggestedHeight ?? SymbolFitting.DefaultSuggestedHeight;

    private string FitMode => Definition?.FitMode ?? CatalogItem?.FitMode ?? "contain";

    /// <summary>
    /// A whitespace-only view box on the definition falls back to the catalog item's value, which
    /// may itself be null.
    /// </summary>
    private string? ViewBox => string.IsNullOrWhiteSpace(Definition?.ViewBox)
        ? CatalogItem?.ViewBox
        : Definition.ViewBox;

    /// <summary>
    /// The mode is normalized first, so any value that is not one of the stretch variants is
    /// labelled as contain.
    /// </summary>
    private string FitModeLabel => SymbolSurfaceLayout.NormalizeFitMode(FitMode) switch
    {
        "stretch" => L["Inspector_FitStretch"],
        "stretch-x" => L["Symbols_FitStretchX"],
        "stretch-y" => L["Symbols_FitStretchY"],
        _ => L["Symbols_FitContain"],
    };

    /// <summary>
    /// The unsaved origin label is localized, while a saved draft shows the fixed operator label.
    /// </summary>
    private string Origin => Unsaved
        ? L["Inspector_OriginDraft"].Value
        : IsDraft ? OperatorOrigin : CatalogItem?.Origin ?? "—";

    /// <summary>
    /// A licence is shown only for a saved, non-draft system catalog item; for all others it is
    /// null, and the header then skips the licence span.
    /// </summary>
    private string? License => !IsDraft && CatalogItem is { IsSystem: true }
        ? CatalogItem.License
        : null;

    /// <summary>
    /// Without an inspection the count reads as zero; exactly one slot uses its own singular
    /// string.
    /// </summary>
    private string SlotCountText => _inspection?.Slots.Count is int count
        ? count == 1 ? L["Inspector_OneInput"].Value : L["Inspector_InputsCount", count].Value
        : L["Inspector_InputsCount", 0].Value;

    /// <summary>
    /// Example: 11 warnings with 8 visible gives hidden = 3, which uses the plural string with 3.
    /// </summary>
    private string HiddenRepairsText(int hidden) => hidden == 1
        ? L["Inspector_OneMoreRepair"].Value
        : L["Inspector_MoreRepairs", hidden].Value;

    private string ToggleStateText(bool on) => on ? L["Inspector_On"].Value : L["Inspector_Off"].Value;

    private string ToggleLabel(SymbolSlotDraftInspection slot) => L["Inspector_ToggleTestValueFor", SlotName(slot)].Value;

    /// <summary>
    /// Terminals come from the definition first and then from the catalog item; an empty list means
    /// the symbol has no terminals.
    /// </summary>
    private IReadOnlyList<SymbolTerminalDefinition> Terminals =>
        Definition?.Terminals ?? CatalogItem?.Terminals ?? [];

    private int TerminalCount => Terminals.Count;

    /// <summary>
    /// Zero terminals, and only zero since a count can't be negative, is described as visual-only.
    /// </summary>
    private string TerminalCountText => TerminalCount switch
    {
        1 => L["Inspector_OneTerminal"].Value,
        > 1 => L["Inspector_TerminalsCount", TerminalCount].Value,
        _ => L["Inspector_VisualOnly"].Value,
    };

    /// <summary>
    /// Sequence numbers passed to the builder must stay fixed and unique per call site, because
    /// Blazor diffs the render tree by them; renumbering on edits changes how existing elements are
    /// matched.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "lg-symbol-inspector");
        builder.AddAttribute(2, "aria-label", L["Inspector_Label"].Value);

        // _inspection is null only when Definition is null, because OnParametersSet always
        // inspects a new non-null definition before the first render.
        if (_inspection is null)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "ui-empty-state ui-collection-no-selection");
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "ui-empty-text");
            builder.AddContent(7, L["Inspector_NoSelection"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // The order here is the visual order: header, stage or blocker, warnings, then inputs.
            BuildHeader(builder);
            BuildStage(builder, _inspection);
            BuildWarnings(builder, _inspection);
            BuildInputs(builder, _inspection);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the identity, taxonomy, description, footprint and fit, slot and terminal counts,
    /// provenance and optional actions from the resolved properties above.
    /// </summary>
    private void BuildHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(8, "header");
        builder.AddAttribute(9, "class", "lg-symbol-inspector-head");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "lg-symbol-inspector-identity");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "lg-symbol-detail-title");
        builder.OpenElement(14, "strong");
        builder.AddContent(15, DisplayName);
        builder.CloseElement();
        builder.AddMarkupContent(16, " ");
        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "symbol-source-badge");
        builder.AddContent(19, SourceBadge);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(20, " ");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "lg-symbol-taxonomy");
        builder.OpenElement(23, "span");
        builder.AddAttribute(24, "class", "lg-symbol-library");
        builder.AddContent(25, Library);
        builder.CloseElement();
        builder.AddMarkupContent(26, " ");
        builder.OpenElement(27, "span");
        builder.AddContent(28, Category);
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(Standard))
        {
            builder.OpenElement(29, "span");
            builder.AddContent(30, Standard);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(Description))
        {
            builder.OpenElement(31, "p");
            builder.AddAttribute(32, "class", "lg-symbol-description");
            builder.AddContent(33, Description);
            builder.CloseElement();
        }

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "lg-symbol-authoring-meta");
        builder.AddAttribute(36, "aria-label", L["Inspector_MetaLabel"].Value);
        builder.OpenElement(37, "span");
        builder.AddAttribute(38, "title", L["Inspector_FootprintTitle"].Value);
        builder.OpenElement(39, "strong");
        builder.AddContent(40, L["Inspector_Footprint"].Value);
        builder.CloseElement();
        builder.AddContent(41, " ");
        builder.AddContent(42, SuggestedWidth);
        builder.AddMarkupContent(43, " × ");
        builder.AddContent(44, SuggestedHeight);
        builder.CloseElement();
        builder.AddMarkupContent(45, " ");
        builder.OpenElement(46, "span");
        builder.AddAttribute(47, "title", L["Inspector_FitTitle"].Value);
        builder.OpenElement(48, "strong");
        builder.AddContent(49, L["Inspector_Fit"].Value);
        builder.CloseElement();
        builder.AddContent(50, " ");
        builder.AddContent(51, FitModeLabel);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(52, " ");
        builder.OpenElement(53, "span");
        builder.AddAttribute(54, "class", "lg-secondary");
        builder.AddContent(55, SlotCountText);
        builder.AddMarkupContent(56, " · ");
        builder.AddContent(57, TerminalCountText);
        builder.CloseElement();

        builder.AddMarkupContent(58, " ");
        // Provenance sits in a closed disclosure; the licence span appears only when License is
        // not blank.
        builder.OpenElement(59, "details");
        builder.AddAttribute(60, "class", "lg-symbol-provenance ui-disclosure");
        builder.OpenElement(61, "summary");
        builder.AddContent(62, L["Inspector_Provenance"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(63, " ");
        builder.OpenElement(64, "span");
        builder.AddContent(65, Origin);
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(License))
        {
            builder.OpenElement(66, "span");
            builder.AddContent(67, License);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();

        if (Actions is not null)
        {
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "lg-symbol-detail-actions");
            builder.AddContent(70, Actions);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Shows either a blocker alert or the live artwork with the terminal overlay, depending on
    /// whether the inspection can render.
    /// </summary>
    private void BuildStage(RenderTreeBuilder builder, SymbolAssetDraftInspection inspection)
    {
        // With no renderable artwork, the stage shows the inspection's own error or a localized
        // fallback and returns without creating the runtime surface.
        if (!inspection.CanRender)
        {
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "ui-empty-state lg-symbol-inspector-blocker");
            builder.AddAttribute(73, "role", "alert");
            builder.OpenElement(74, "strong");
            builder.AddContent(75, L["Inspector_PreviewUnavailable"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(76, " ");
            builder.OpenElement(77, "span");
            builder.AddAttribute(78, "class", "ui-empty-text");
            builder.AddContent(79, inspection.ArtworkError ?? L["Inspector_NoSafeArtwork"].Value);
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // The role "img" and its label make the stage announce itself as a single image of the
        // named symbol.
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "lg-symbol-inspector-stage");
        builder.AddAttribute(82, "role", "img");
        builder.AddAttribute(83, "aria-label", L["Inspector_StageLabel", DisplayName].Value);
        builder.OpenComponent<SymbolRuntimeSurface>(84);
        builder.AddComponentParameter(85, "Svg", inspection.Svg);
        // The session's revision is passed along with the bindings each render; the surface is fed
        // from _bindings, which RebuildBindings replaces after each input.
        builder.AddComponentParameter(86, "Revision", _session.SurfaceRevision);
        builder.AddComponentParameter(87, "Bindings", _bindings);
        builder.AddComponentParameter(88, "ViewBox", ViewBox);
        builder.AddComponentParameter(89, "FitMode", FitMode);
        builder.AddComponentParameter(90, "CssClass", "lg-symbol-inspector-artwork");
        builder.CloseComponent();
        builder.AddMarkupContent(91, " ");
        // The overlay gets the same ViewBox and FitMode as the artwork, so its terminal handles
        // are placed in the same coordinate fit as the drawing.
        builder.OpenComponent<SymbolAnchorOverlay>(92);
        builder.AddComponentParameter(93, "Terminals", Terminals);
        builder.AddComponentParameter(94, "ShowHandles", true);
        builder.AddComponentParameter(95, "ViewBox", ViewBox);
        builder.AddComponentParameter(96, "FitMode", FitMode);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders nothing when sanitization produced no warnings.
    /// </summary>
    private void BuildWarnings(RenderTreeBuilder builder, SymbolAssetDraftInspection inspection)
    {
        if (inspection.SanitizationWarnings.Count == 0)
        {
            return;
        }

        builder.OpenElement(97, "details");
        builder.AddAttribute(98, "class", "ui-note-caution lg-symbol-inspector-warning");
        builder.OpenElement(99, "summary");
        builder.AddContent(100, L["Inspector_Sanitized"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(101, " ");
        builder.OpenElement(102, "ul");
        // Example: with 11 warnings, items 1 to 8 are listed here and the next block adds one line
        // for the remaining 3.
        foreach (var warning in inspection.SanitizationWarnings.Take(MaxVisibleWarnings))
        {
            builder.OpenElement(103, "li");
            builder.AddContent(104, warning);
            builder.CloseElement();
        }

        if (inspection.SanitizationWarnings.Count > MaxVisibleWarnings)
        {
            builder.OpenElement(105, "li");
            builder.AddContent(106, HiddenRepairsText(inspection.SanitizationWarnings.Count - MaxVisibleWarnings));
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the inputs heading with a reset button, then either a no-inputs note or one section
    /// per inspected slot.
    /// </summary>
    private void BuildInputs(RenderTreeBuilder builder, SymbolAssetDraftInspection inspection)
    {
        builder.OpenElement(107, "div");
        builder.AddAttribute(108, "class", "lg-symbol-inspector-inputs-head");
        builder.OpenElement(109, "div");
        builder.OpenElement(110, "strong");
        builder.AddContent(111, L["Inspector_Inputs"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(112, " ");
        builder.OpenElement(113, "span");
        builder.AddAttribute(114, "class", "lg-secondary");
        builder.AddContent(115, L["Inspector_TransientHint"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(116, " ");
        // Reset is disabled until the session reports applied values, so a freshly synchronized
        // session can't be reset.
        builder.OpenComponent<Button>(117);
        builder.AddComponentParameter(118, "OnClick", EventCallback.Factory.Create(this, Reset));
        builder.AddComponentParameter(119, "Disabled", !_session.HasAppliedValues);
        builder.AddComponentParameter(120, "ChildContent", (RenderFragment)(content =>
            content.AddContent(121, L["Inspector_ResetInputs"].Value)));
        builder.CloseComponent();
        builder.CloseElement();

        // A definition without slots stops after the heading and shows a static note instead of an
        // empty list.
        if (inspection.Slots.Count == 0)
        {
            builder.OpenElement(122, "div");
            builder.AddAttribute(123, "class", "lg-symbol-inspector-static");
            builder.AddContent(124, L["Inspector_NoInputs"].Value);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(125, "div");
        builder.AddAttribute(126, "class", "lg-symbol-inspector-inputs");
        foreach (var slot in inspection.Slots)
        {
            BuildSlot(builder, inspection, slot);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds one slot section: the name and effect labels, the input range and target, then either
    /// an error or the control chosen from the source's kind.
    /// </summary>
    private void BuildSlot(RenderTreeBuilder builder, SymbolAssetDraftInspection inspection, SymbolSlotDraftInspection slot)
    {
        var source = slot.Source;
        // The inspected binding is preferred for labels, with the declared source as a fallback;
        // both can be null for an empty slot.
        var binding = slot.Binding ?? source;
        // The control kind follows the declared source, not the inspected binding; a missing
        // source always yields Unsupported, which matches no control case below.
        var control = source is null
            ? SymbolInspectorControlKind.Unsupported
            : SymbolInspectorSession.ControlFor(source.Kind);
        // All controls are disabled, though still shown, when the artwork can't render, because no
        // preview could reflect their values.
        var disabled = !inspection.CanRender;

        builder.OpenElement(127, "section");
        builder.AddAttribute(128, "class", "lg-symbol-inspector-input " + (slot.IsValid ? null : "invalid"));
        // Keying by slot index keeps each section, and its inputs' browser state, tied to the same
        // slot when slots are added, removed or reordered.
        builder.SetKey(slot.Index);

        builder.OpenElement(129, "div");
        builder.AddAttribute(130, "class", "lg-symbol-inspector-input-head");
        builder.OpenElement(131, "strong");
        builder.AddContent(132, SlotName(slot));
        builder.CloseElement();
        builder.AddMarkupContent(133, " ");
        builder.OpenElement(134, "span");
        builder.AddContent(135, EffectName(binding));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(136, " ");
        builder.OpenElement(137, "div");
        builder.AddAttribute(138, "class", "field-description");
        builder.AddContent(139, EffectDescription(binding));
        builder.CloseElement();

        builder.AddMarkupContent(140, " ");
        builder.OpenElement(141, "div");
        builder.AddAttribute(142, "class", "lg-symbol-inspector-input-meta");
        builder.OpenElement(143, "span");
        builder.AddContent(144, InputRange(binding, control));
        builder.CloseElement();
        builder.AddMarkupContent(145, " ");
        builder.OpenElement(146, "code");
        builder.AddAttribute(147, "title", L["Inspector_TargetTitle"].Value);
        builder.AddContent(148, Target(binding));
        builder.CloseElement();
        builder.CloseElement();

        // An invalid slot, or one missing its source or binding, shows the slot's error or a
        // generic message instead of any control.
        if (!slot.IsValid || source is null || binding is null)
        {
            builder.OpenElement(149, "div");
            builder.AddAttribute(150, "class", "lg-symbol-inspector-slot-error");
            builder.AddAttribute(151, "role", "status");
            builder.AddContent(152, slot.Error ?? L["Inspector_SlotInvalid"].Value);
            builder.CloseElement();
        }
        else
        {
            // Unsupported has no case, so such a slot shows only its labels and range text.
            switch (control)
            {
                case SymbolInspectorControlKind.Number:
                    builder.OpenElement(153, "div");
                    builder.AddAttribute(154, "class", "lg-symbol-inspector-number");
                    builder.OpenElement(155, "label");
                    builder.OpenElement(156, "span");
                    builder.AddAttribute(157, "class", "field-label");
                    builder.AddContent(158, L["Inspector_TestValue"].Value);
                    builder.CloseElement();
                    builder.AddMarkupContent(159, " ");
                    // No type attribute is set, so the browser treats this as a text box;
                    // inputmode only requests a decimal keypad, and the value is written in the
                    // station's own decimal format.
                    builder.OpenElement(160, "input");
                    builder.AddAttribute(161, "inputmode", "decimal");
                    builder.AddAttribute(162, "class", "ui-input mono");
                    // min and max are emitted only for a continuous range; a null value makes
                    // Blazor omit the attribute.
                    builder.AddAttribute(163, "min", HasContinuousRange(source) ? Invariant(RangeMinimum(source)) : null);
                    builder.AddAttribute(164, "max", HasContinuousRange(source) ? Invariant(RangeMaximum(source)) : null);
                    // The text box shows the session value with the station's decimal format,
                    // while the slider below uses the invariant format that HTML range inputs
                    // require.
                    builder.AddAttribute(165, "value", Typed(_session.NumberValue(slot.Index, source)));
                    builder.AddAttribute(166, "aria-label", L["Inspector_TestValueFor", SlotName(slot)].Value);
                    builder.AddAttribute(167, "disabled", disabled);
                    builder.AddAttribute(168, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetNumber(slot, e)));
                    builder.CloseElement();
                    builder.CloseElement();
                    // The slider appears only for a finite, non-empty range; both it and the text
                    // box write through SetNumber on every keystroke or drag.
                    if (HasContinuousRange(source))
                    {
                        builder.OpenElement(169, "label");
                        builder.AddAttribute(170, "class", "lg-symbol-inspector-slider");
                        builder.OpenElement(171, "span");
                        builder.AddAttribute(172, "class", "sr-only");
                        builder.AddContent(173, L["Inspector_ContinuousTestValueFor", SlotName(slot)].Value);
                        builder.CloseElement();
                        builder.AddMarkupContent(174, " ");
                        builder.OpenElement(175, "input");
                        builder.AddAttribute(176, "type", "range");
                        builder.AddAttribute(177, "min", Invariant(RangeMinimum(source)));
                        builder.AddAttribute(178, "max", Invariant(RangeMaximum(source)));
                        builder.AddAttribute(179, "step", RangeStep(source));
                        // RangeMinimum and RangeMaximum are used because InMin may exceed InMax,
                        // and a range input needs min at or below max.
                        builder.AddAttribute(180, "value", Invariant(_session.NumberValue(slot.Index, source)));
                        builder.AddAttribute(181, "disabled", disabled);
                        builder.AddAttribute(182, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetNumber(slot, e)));
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                    break;

                // The switch label shows the current on or off state, read from the session just
                // like the value.
                case SymbolInspectorControlKind.Toggle:
                    builder.OpenComponent<Switch>(183);
                    builder.AddComponentParameter(184, "Value", _session.ToggleValue(slot.Index, source));
                    builder.AddComponentParameter(185, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => SetToggle(slot, value)));
                    builder.AddComponentParameter(186, "Label", ToggleStateText(_session.ToggleValue(slot.Index, source)));
                    builder.AddComponentParameter(187, "AriaLabel", ToggleLabel(slot));
                    builder.AddComponentParameter(188, "Disabled", disabled);
                    builder.CloseComponent();
                    break;

                case SymbolInspectorControlKind.Text:
                    builder.OpenElement(189, "label");
                    builder.AddAttribute(190, "class", "lg-symbol-inspector-text");
                    builder.OpenElement(191, "span");
                    builder.AddAttribute(192, "class", "field-label");
                    builder.AddContent(193, L["Inspector_TestText"].Value);
                    builder.CloseElement();
                    builder.AddMarkupContent(194, " ");
                    builder.OpenComponent<TextField>(195);
                    builder.AddComponentParameter(196, "Value", _session.TextValue(slot.Index, source));
                    builder.AddComponentParameter(197, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SetText(slot, value)));
                    builder.AddComponentParameter(198, "Placeholder", L["Inspector_PreviewTextPlaceholder"].Value);
                    builder.AddComponentParameter(199, "Disabled", disabled);
                    builder.CloseComponent();
                    builder.CloseElement();
                    break;

                // Picker and text box edit the same session colour; the picker has its own value
                // accessor from the session, and the text box shows the raw paint text.
                case SymbolInspectorControlKind.Color:
                    builder.OpenElement(200, "div");
                    builder.AddAttribute(201, "class", "lg-symbol-inspector-color");
                    builder.OpenElement(202, "label");
                    builder.OpenElement(203, "span");
                    builder.AddAttribute(204, "class", "field-label");
                    builder.AddContent(205, L["Inspector_TestColor"].Value);
                    builder.CloseElement();
                    builder.AddMarkupContent(206, " ");
                    builder.OpenElement(207, "input");
                    builder.AddAttribute(208, "type", "color");
                    // The picker updates on every input, while the free-text box below commits
                    // only on change, so partially typed paint text isn't applied.
                    builder.AddAttribute(209, "value", _session.ColorPickerValue(slot.Index, source));
                    builder.AddAttribute(210, "aria-label", L["Inspector_TestColorFor", SlotName(slot)].Value);
                    builder.AddAttribute(211, "disabled", disabled);
                    builder.AddAttribute(212, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetColor(slot, e)));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(213, " ");
                    builder.OpenElement(214, "label");
                    builder.OpenElement(215, "span");
                    builder.AddAttribute(216, "class", "field-label");
                    builder.AddContent(217, L["Inspector_PaintValue"].Value);
                    builder.CloseElement();
                    builder.AddMarkupContent(218, " ");
                    builder.OpenElement(219, "input");
                    builder.AddAttribute(220, "type", "text");
                    builder.AddAttribute(221, "class", "ui-input mono");
                    builder.AddAttribute(222, "maxlength", "128");
                    builder.AddAttribute(223, "value", _session.ColorValue(slot.Index, source));
                    builder.AddAttribute(224, "aria-label", L["Inspector_PaintTestValueFor", SlotName(slot)].Value);
                    builder.AddAttribute(225, "disabled", disabled);
                    builder.AddAttribute(226, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetColor(slot, e)));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    break;
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Re-inspects only when the source key, artwork or slots changed, and re-projects when either
    /// that or the language formatting changed; otherwise it leaves all state untouched.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Number and date formatting follow the current language, so a language
        // change must re-project the preview even when the definition is unchanged.
        var formatProbe = Localization.FormatNumber(1234.5)
            + Localization.FormatDateTime(FormatProbeInstant);

        if (Definition is null)
        {
            // Nothing to do while the same source stays without a definition
            // under the same formatting.
            if (!_hadDefinition
                && string.Equals(_inspectedSourceKey, SourceKey, StringComparison.Ordinal)
                && string.Equals(_formatProbe, formatProbe, StringComparison.Ordinal))
            {
                return;
            }

            // Clears every inspected field and marks the state as definition-less, so the next
            // non-null definition under any key is treated as changed.
            _hadDefinition = false;
            _inspectedSourceKey = SourceKey;
            _inspectedArtwork = string.Empty;
            _inspectedSlots = [];
            _formatProbe = formatProbe;
            _inspection = null;
            _bindings = [];
            // The session is synchronized to this key with no artwork and no slots.
            _session.Synchronize(SourceKey, string.Empty, Array.Empty<(int Slot, SymbolBinding? Source)>());

            return;
        }

        // A null artwork string is compared as empty, so a change between null and empty does not
        // trigger re-inspection.
        var artwork = Definition.Svg ?? string.Empty;
        // Each slot, even a null one, is snapshotted with its position; a null slot list becomes
        // an empty snapshot list.
        var slots = Definition.Slots?.Select((slot, index) => DefinitionSlotSnapshot.Of(index, slot)).ToList() ?? [];
        // Any of these counts as a change: the first definition after none, a different source
        // key, different artwork text, or slots differing in count, order or any snapshotted
        // field.
        var definitionChanged = !_hadDefinition
            || !string.Equals(_inspectedSourceKey, SourceKey, StringComparison.Ordinal)
            || !string.Equals(_inspectedArtwork, artwork, StringComparison.Ordinal)
            || !_inspectedSlots.SequenceEqual(slots);
        var localizationChanged = !string.Equals(_formatProbe, formatProbe, StringComparison.Ordinal);

        if (!definitionChanged && !localizationChanged)
        {
            return;
        }

        // The probe is stored before the branch, so a format-only change is recorded as well and
        // doesn't repeat on the next parameter set.
        _formatProbe = formatProbe;
        if (definitionChanged)
        {
            _hadDefinition = true;
            _inspectedSourceKey = SourceKey;
            _inspectedArtwork = artwork;
            _inspectedSlots = slots;
            // Only a definition change runs InspectDraft and resynchronizes the session; a
            // format-only change keeps both and just re-projects.
            _inspection = SymbolAssetDefinition.InspectDraft(Definition);
            // The session receives the source key, the inspected artwork and each slot's index
            // paired with its declared source.
            _session.Synchronize(SourceKey, _inspection.Svg, _inspection.Slots.Select(slot => (slot.Index, slot.Source)));
        }

        // Runs for both kinds of change, because projecting uses Localization and so depends on
        // the current formatting.
        RebuildBindings();
    }

    /// <summary>
    /// Replaces _bindings with one projection per valid slot that has a source, using the session's
    /// stored values and the current localization.
    /// </summary>
    private void RebuildBindings()
    {
        // Without a renderable inspection the surface gets no bindings at all.
        if (_inspection is null || !_inspection.CanRender)
        {
            _bindings = [];
            return;
        }

        // Invalid or source-less slots are skipped, so the binding list can be shorter than the
        // slot list.
        var bindings = new List<AppliedSymbolBinding>();
        bindings.AddRange(_inspection.Slots
            .Where(slot => slot.IsValid && slot.Source is not null)
            .Select(slot => _session.Project(slot.Index, slot.Source!, slot.Binding, Localization)));
        _bindings = bindings;
    }

    /// <summary>
    /// Parses the typed or dragged value with the station's decimal rules, clamps it into a
    /// continuous range, stores it and re-projects.
    /// </summary>
    private void SetNumber(SymbolSlotDraftInspection slot, ChangeEventArgs e)
    {
        // The event is ignored when the slot has no source, when the trimmed text doesn't parse,
        // or when the result is NaN or infinite.
        if (slot.Source is not { } source
            || !StationDecimal.TryRead(e.Value?.ToString()?.Trim(), StationDecimal.Of(Localization), out var value)
            || !double.IsFinite(value))
        {
            return;
        }

        // Example: InMin 100, InMax 0 gives the range 0 to 100, so a typed 150 is stored as 100
        // and −5 as 0; without a continuous range the value is stored as typed.
        if (HasContinuousRange(source))
        {
            value = Math.Clamp(value, RangeMinimum(source), RangeMaximum(source));
        }

        _session.SetNumber(slot.Index, source, value);
        RebuildBindings();
    }

    /// <summary>
    /// Ignored for a slot without a source; otherwise stores the switch state and re-projects.
    /// </summary>
    private void SetToggle(SymbolSlotDraftInspection slot, bool value)
    {
        if (slot.Source is not { } source)
        {
            return;
        }

        _session.SetToggle(slot.Index, source, value);
        RebuildBindings();
    }

    /// <summary>
    /// Ignored for a slot without a source; the text is stored as given and projected immediately.
    /// </summary>
    private void SetText(SymbolSlotDraftInspection slot, string value)
    {
        if (slot.Source is not { } source)
        {
            return;
        }

        _session.SetText(slot.Index, source, value);
        RebuildBindings();
    }

    /// <summary>
    /// Shared by the picker and the paint text box; the raw event value, possibly null, goes to the
    /// session.
    /// </summary>
    private void SetColor(SymbolSlotDraftInspection slot, ChangeEventArgs e)
    {
        if (slot.Source is not { } source)
        {
            return;
        }

        _session.SetColor(slot.Index, source, e.Value?.ToString());
        RebuildBindings();
    }

    /// <summary>
    /// Clears the session's values and re-projects, so the preview returns to what the session
    /// yields for each slot without applied values.
    /// </summary>
    private void Reset()
    {
        _session.Reset();
        RebuildBindings();
    }

    /// <summary>
    /// True only for numeric controls with finite, distinct endpoints; example: InMin 5, InMax 5
    /// gives no slider and no min or max attributes.
    /// </summary>
    private static bool HasContinuousRange(SymbolBinding binding) =>
        SymbolInspectorSession.ControlFor(binding.Kind) == SymbolInspectorControlKind.Number
        && double.IsFinite(binding.InMin)
        && double.IsFinite(binding.InMax)
        && binding.InMax != binding.InMin;

    /// <summary>
    /// Ordering the endpoints lets a definition declare a falling range, such as InMin 10 and InMax
    /// 0, and still get a valid HTML range of 0 to 10.
    /// </summary>
    private static double RangeMinimum(SymbolBinding binding) => Math.Min(binding.InMin, binding.InMax);

    private static double RangeMaximum(SymbolBinding binding) => Math.Max(binding.InMin, binding.InMax);

    /// <summary>
    /// Produces a slider step of one hundredth of the range, or "any" when that step is zero or not
    /// finite.
    /// </summary>
    private static string RangeStep(SymbolBinding binding)
    {
        // Dividing each endpoint before subtracting keeps the difference finite even for endpoints
        // near opposite ends of the double range; example: InMin −10, InMax 10 gives |0.1 −
        // (−0.1)| = 0.2.
        var step = Math.Abs(binding.InMax / 100 - binding.InMin / 100);

        return double.IsFinite(step) && step > 0 ? Invariant(step) : "any";
    }

    /// <summary>
    /// HTML numeric attributes need a dot decimal separator, so 0.5 is always written "0.5"
    /// regardless of the operator's language.
    /// </summary>
    private static string Invariant(double value) =>
        value.ToString("G15", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses the same StationDecimal.Of(Localization) settings that SetNumber reads with, so a
    /// displayed value can be parsed back unchanged.
    /// </summary>
    private string Typed(double value) =>
        StationDecimal.Write(value, "G15", StationDecimal.Of(Localization));

    /// <summary>
    /// Used for read-only labels only; these strings are never parsed back.
    /// </summary>
    private string DisplayNumber(double value) => Localization.FormatNumber(value);

    /// <summary>
    /// An unnamed slot is labelled by its one-based position, so slot index 0 reads as input 1.
    /// </summary>
    private string SlotName(SymbolSlotDraftInspection slot) =>
        !string.IsNullOrWhiteSpace(slot.Source?.Name)
            ? slot.Source.Name
            : L["Inspector_InputNumber", slot.Index + 1].Value;

    /// <summary>
    /// A null binding or an unlisted kind falls through to the invalid-effect label.
    /// </summary>
    private string EffectName(SymbolBinding? binding) => binding?.Kind switch
    {
        SymbolBindKind.Rotate => L["Effect_Rotate"],
        SymbolBindKind.Opacity => L["Effect_Opacity"],
        SymbolBindKind.Fill => L["Effect_Fill"],
        SymbolBindKind.Visible => L["Effect_Visible"],
        SymbolBindKind.Text => L["Effect_Text"],
        SymbolBindKind.Translate => L["Effect_Translate"],
        SymbolBindKind.Scale => L["Effect_Scale"],
        SymbolBindKind.Stroke => L["Effect_Stroke"],
        SymbolBindKind.Spin => L["Effect_Spin"],
        SymbolBindKind.SpinEnabled => L["Effect_SpinEnabled"],
        SymbolBindKind.FillColor => L["Effect_FillColor"],
        SymbolBindKind.StrokeColor => L["Effect_StrokeColor"],
        SymbolBindKind.StrokeWidth => L["Effect_StrokeWidth"],
        _ => L["Effect_Invalid"],
    };

    /// <summary>
    /// Numeric effects describe their output endpoints; Fill and Stroke show the off and on colours
    /// in that order.
    /// </summary>
    private string EffectDescription(SymbolBinding? binding) => binding?.Kind switch
    {
        SymbolBindKind.Rotate => L["Effect_RotateDescription", DisplayNumber(binding.OutMin), DisplayNumber(binding.OutMax)],
        SymbolBindKind.Opacity => L["Effect_OpacityDescription", DisplayNumber(binding.OutMin), DisplayNumber(binding.OutMax)],
        SymbolBindKind.Fill => L["Effect_FillDescription", binding.OffColor, binding.OnColor],
        SymbolBindKind.Visible => L["Effect_VisibleDescription"],
        SymbolBindKind.Text => L["Effect_TextDescription"],
        SymbolBindKind.Translate => L["Effect_TranslateDescription", OutputPair(binding, false, 0), OutputPair(binding, true, 0)],
        SymbolBindKind.Scale => L["Effect_ScaleDescription", OutputPair(binding, false, binding.OutMin), OutputPair(binding, true, binding.OutMax)],
        SymbolBindKind.Stroke => L["Effect_StrokeDescription", binding.OffColor, binding.OnColor],
        SymbolBindKind.Spin => L["Effect_SpinDescription", DisplayNumber(binding.OutMin), DisplayNumber(binding.OutMax)],
        SymbolBindKind.SpinEnabled => L["Effect_SpinEnabledDescription"],
        SymbolBindKind.FillColor => L["Effect_FillColorDescription"],
        SymbolBindKind.StrokeColor => L["Effect_StrokeColorDescription"],
        SymbolBindKind.StrokeWidth => L["Effect_StrokeWidthDescription"],
        _ => L["Effect_InvalidDescription"],
    };

    /// <summary>
    /// Projects a persisted two-axis transform output without inventing state for an
    /// incomplete draft or for runtime behaviors that use a normally omitted axis.
    /// </summary>
    private string OutputPair(SymbolBinding? binding, bool maximum, double fallback)
    {
        // The caller must pass a non-null binding; EffectDescription only reaches here for
        // Translate and Scale, where binding has a kind.
        var first = maximum ? binding!.OutMax : binding!.OutMin;
        var second = maximum ? binding.OutMaxSecondary : binding.OutMinSecondary;

        // Example: Scale with OutMin 2 and no OutMinSecondary prints (2, 2), a uniform scale,
        // while Translate with no secondary prints (x, 0).
        return $"({DisplayNumber(first)}, {DisplayNumber(second ?? fallback)})";
    }

    /// <summary>
    /// The guarded arms run in order, so Spin and StrokeWidth get their own wording before the
    /// generic numeric range; a numeric control without a binding reads as invalid.
    /// </summary>
    private string InputRange(SymbolBinding? binding, SymbolInspectorControlKind control) => control switch
    {
        SymbolInspectorControlKind.Number when binding?.Kind == SymbolBindKind.Spin =>
            L["Range_SpinInput", DisplayNumber(binding.InMin), DisplayNumber(binding.InMax)],
        SymbolInspectorControlKind.Number when binding?.Kind == SymbolBindKind.StrokeWidth =>
            L["Range_StrokeWidthInput", DisplayNumber(binding.InMin), DisplayNumber(binding.InMax)],
        SymbolInspectorControlKind.Number when binding is not null =>
            L["Range_NumberInput", DisplayNumber(binding.InMin), DisplayNumber(binding.InMax)],
        SymbolInspectorControlKind.Toggle => L["Range_ToggleInput"],
        SymbolInspectorControlKind.Text => L["Range_TextInput"],
        SymbolInspectorControlKind.Color => L["Range_ColorInput"],
        _ => L["Range_InvalidInput"],
    };

    /// <summary>
    /// An empty or missing element id is shown as "#—" rather than a bare "#".
    /// </summary>
    private static string Target(SymbolBinding? binding) =>
        string.IsNullOrWhiteSpace(binding?.ElementId) ? "#—" : "#" + binding.ElementId;

    /// <summary>
    /// Value snapshot of one declared slot, compared to detect definition changes.
    /// </summary>
    private sealed record DefinitionSlotSnapshot(
        int Index,
        string Name,
        string ElementId,
        string Address,
        SymbolBindKind? Kind,
        double InMin,
        double InMax,
        double OutMin,
        double OutMax,
        double? OutMinSecondary,
        double? OutMaxSecondary,
        string OnColor,
        string OffColor)
    {
        /// <summary>
        /// Null strings are stored as empty so null and empty compare equal, and a null slot
        /// becomes a placeholder with no kind; only fields copied here take part in change
        /// detection.
        /// </summary>
        public static DefinitionSlotSnapshot Of(int index, SymbolBinding? source) => source is null
            ? new(index, string.Empty, string.Empty, string.Empty, null, 0, 0, 0, 0, null, null, string.Empty, string.Empty)
            : new(
                index,
                source.Name ?? string.Empty,
                source.ElementId ?? string.Empty,
                source.Address ?? string.Empty,
                source.Kind,
                source.InMin,
                source.InMax,
                source.OutMin,
                source.OutMax,
                source.OutMinSecondary,
                source.OutMaxSecondary,
                source.OnColor ?? string.Empty,
                source.OffColor ?? string.Empty);
    }

    /// <summary>
    /// A fixed instant makes the probe text differ between passes only when the date and number
    /// formatting itself differs.
    /// </summary>
    private static readonly DateTimeOffset FormatProbeInstant =
        new(2026, 1, 2, 13, 4, 5, TimeSpan.Zero);
}
