/*
 * Renders the editing panel for one process occurrence node and writes each edit straight back
 * into the shared process model. OnParametersSet copies the occurrence's fields into private
 * backing fields and builds the channel reference hint. BuildRenderTree draws the header,
 * validation note, runtime banners and two cards from those fields. The validation result and
 * diagnostics are re-read on every render. Each change handler first checks the edit permission,
 * then updates its backing field and the occurrence together, and then awaits a save of the whole
 * model through the workspace.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Components.Users;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// The occurrence's construction panel: identity (name, severity, armed mode, delays, enabled, may
/// be edited live), the condition expression (edited explicitly, with its validation error shown),
/// and the runtime evaluation diagnostics reported for it.
/// </summary>
public class OccurrencePanel : ComponentBase
{
    /// <summary>
    /// Workspace is used for two things: it supplies the runtime diagnostics for this occurrence's
    /// id, and it persists the model. Validation goes through its static method instead.
    /// </summary>
    [Inject] private ProcessWorkspaceState Workspace { get; set; } = default!;
    /// <summary>
    /// StationMutations is only passed through to SaveModelAsync on each save; the panel makes no
    /// other call on it.
    /// </summary>
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = default!;
    /// <summary>
    /// Feed is used only to report a rejected blank name.
    /// </summary>
    [Inject] private IActionFeed Feed { get; set; } = default!;
    /// <summary>
    /// Gate is asked for the ProcessManage permission through CanEdit each time a handler runs.
    /// </summary>
    [Inject] private WebCommandGate Gate { get; set; } = default!;
    /// <summary>
    /// LayerText supplies option names and condition error texts; L below supplies this panel's own
    /// labels. Both resource types are named ProcessStrings but live in different namespaces.
    /// </summary>
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.ProcessStrings> LayerText { get; set; } = default!;
    [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.ProcessStrings> L { get; set; } = default!;

    /// <summary>
    /// Node is the source of the occurrence, its model, glyph and name, and the handlers mutate it
    /// in place.
    /// </summary>
    [Parameter, EditorRequired] public ProcessNode Node { get; set; } = default!;

    /// <summary>
    /// Used as the armed-mode combo's DisplaySelector so that each option shows its localized name.
    /// </summary>
    private string ArmedLabel(OccurrenceArmedMode mode) => ProcessOptionNames.For(mode, LayerText);

    private string SeverityLabel(OccurrenceSeverity severity) => ProcessOptionNames.For(severity, LayerText);

    /// <summary>
    /// Read through Node on every access, so a new Node parameter switches every handler to the new
    /// occurrence.
    /// </summary>
    private OccurrenceDefinition Occurrence => Node.Occurrence;

    /// <summary>The explicit validation authority.</summary>
    private OccurrenceConditionError? Validation => ProcessWorkspaceState.ValidateOccurrence(Node.Model, Occurrence);

    /// <summary>
    /// Queried on every render. Each returned diagnostic becomes one Critical banner, and an empty
    /// list shows none.
    /// </summary>
    private IReadOnlyList<OccurrenceEvaluationDiagnostic> RuntimeDiagnostics
        => Workspace.OccurrenceDiagnostics(Occurrence.Id);

    /// <summary>
    /// The backing fields hold what the inputs display. They keep these defaults only until the
    /// first OnParametersSet replaces them from the occurrence.
    /// </summary>
    private string _name = string.Empty;
    private string? _message;
    private string _condition = string.Empty;
    private OccurrenceSeverity _severity = OccurrenceSeverity.Warning;
    private OccurrenceArmedMode _armedMode;
    private int _onDelayMs;
    private int _offDelayMs;
    private bool _enabled = true;
    /// <summary>
    /// Recomputed only in OnParametersSet, not on each render.
    /// </summary>
    private string _identifiersHint = string.Empty;

    /// <summary>
    /// Enum.GetValues returns every declared value as an array, built once per type and used as the
    /// combo items.
    /// </summary>
    private static IReadOnlyList<OccurrenceSeverity> Severities { get; } = Enum.GetValues<OccurrenceSeverity>();
    private static IReadOnlyList<OccurrenceArmedMode> ArmedModes { get; } = Enum.GetValues<OccurrenceArmedMode>();

    /// <summary>
    /// Sequence numbers are fixed constants tied to their position in this method, which the
    /// renderer uses to diff output. The banner loop reuses 15 to 19 for every diagnostic because
    /// they mark the same position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The title comes from _name rather than the stored name, so it shows the trimmed value
        // accepted by OnNameChanged.
        builder.OpenComponent<PanelHeader>(0);
        builder.AddComponentParameter(1, "Glyph", Node.Glyph);
        builder.AddComponentParameter(2, "Title", _name);
        builder.AddComponentParameter(3, "Sub", L["Occurrence_Sub"].Value);
        // The severity pill always renders, and a second pill appears only while _enabled is
        // false.
        builder.AddAttribute(4, "Pills", (RenderFragment)(pills =>
        {
            pills.OpenElement(5, "span");
            // For Information the pill class is empty, which leaves only the base class followed
            // by a space.
            pills.AddAttribute(6, "class", "as-pill " + SeverityPillClass);
            pills.AddContent(7, SeverityLabel(_severity));
            pills.CloseElement();
            if (!_enabled)
            {
                pills.OpenElement(8, "span");
                pills.AddAttribute(9, "class", "as-pill");
                pills.AddContent(10, L["Occurrence_Disabled"].Value);
                pills.CloseElement();
            }
        }));
        builder.CloseComponent();

        // The note is rendered only when validation of the current model and occurrence returns an
        // error.
        if (Validation is { } error)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "ui-note-caution");
            builder.AddAttribute(13, "style", "margin-bottom:var(--space-4)");
            builder.AddContent(14, OccurrenceConditionErrorText.For(error, LayerText));
            builder.CloseElement();
        }

        // Every banner has the same title; only its body differs.
        foreach (var diagnostic in RuntimeDiagnostics)
        {
            builder.OpenComponent<Banner>(15);
            builder.AddComponentParameter(16, "Severity", Banner.BannerSeverity.Critical);
            builder.AddComponentParameter(17, "Title", L["Occurrence_EvaluationUnavailable"].Value);
            builder.AddAttribute(18, "ChildContent", (RenderFragment)(content =>
            {
                // The L indexer with arguments formats the resource text with the unit name and
                // the localized error text.
                content.AddContent(19, L["Occurrence_UnitDiagnostic",
                    diagnostic.UnitName,
                    OccurrenceConditionErrorText.For(diagnostic.Error, LayerText)].Value);
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<Card>(20);
        builder.AddAttribute(21, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenElement(22, "span");
            card.AddAttribute(23, "class", "as-card-title");
            card.AddContent(24, L["Occurrence_IdentityTitle"].Value);
            card.CloseElement();
            // These whitespace markup strings only reproduce the spacing between the rendered
            // elements.
            card.AddMarkupContent(25, "\r\n    ");
            card.OpenElement(26, "div");
            card.AddAttribute(27, "class", "as-wrap-fields");

            // The name field is bound to _name, which OnNameChanged may reset to the stored name
            // when the input is blank.
            card.OpenComponent<LabelledField>(28);
            card.AddComponentParameter(29, "Label", L["Occurrence_NameLabel"].Value);
            card.AddComponentParameter(30, "Class", "ui-field-stack");
            card.AddAttribute(31, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<TextField>(32);
                field.AddComponentParameter(33, "Value", _name);
                field.AddComponentParameter(34, "ValueChanged", EventCallback.Factory.Create<string>(this, OnNameChanged));
                field.AddComponentParameter(35, "CommitOnBlur", true);
                field.AddComponentParameter(36, "Class", "w-200");
                field.CloseComponent();
            }));
            card.CloseComponent();
            card.AddMarkupContent(37, "\r\n        ");

            card.OpenComponent<LabelledField>(38);
            card.AddComponentParameter(39, "Label", L["Occurrence_SeverityLabel"].Value);
            card.AddComponentParameter(40, "Class", "ui-field-stack");
            card.AddAttribute(41, "ChildContent", (RenderFragment)(field =>
            {
                // Items and values are the same enum values through an identity ValueSelector.
                // OptionColorVar colors each option by the tone that Tone assigns to it.
                field.OpenComponent<ComboBox<OccurrenceSeverity, OccurrenceSeverity>>(42);
                field.AddComponentParameter(43, "Items", Severities);
                field.AddComponentParameter(44, "DisplaySelector", new Func<OccurrenceSeverity, string>(SeverityLabel));
                field.AddComponentParameter(45, "ValueSelector", new Func<OccurrenceSeverity, OccurrenceSeverity>(s => s));
                field.AddComponentParameter(46, "Value", _severity);
                field.AddComponentParameter(47, "ValueChanged", EventCallback.Factory.Create<OccurrenceSeverity>(this, OnSeverityChanged));
                field.AddComponentParameter(48, "Class", "w-110 as-list-fits");
                field.AddComponentParameter(49, "OptionColorVar", new Func<OccurrenceSeverity, string>(s => SemanticToneInk.ColorVar(Tone(s))));
                field.CloseComponent();
            }));
            card.CloseComponent();
            card.AddMarkupContent(50, "\r\n        ");

            card.OpenComponent<LabelledField>(51);
            card.AddComponentParameter(52, "Label", L["Occurrence_ArmedLabel"].Value);
            card.AddComponentParameter(53, "Class", "ui-field-stack");
            card.AddAttribute(54, "ChildContent", (RenderFragment)(field =>
            {
                // Like the severity combo, it uses identity values over all armed modes and
                // localized labels from ArmedLabel.
                field.OpenComponent<ComboBox<OccurrenceArmedMode, OccurrenceArmedMode>>(55);
                field.AddComponentParameter(56, "Items", ArmedModes);
                field.AddComponentParameter(57, "DisplaySelector", new Func<OccurrenceArmedMode, string>(ArmedLabel));
                field.AddComponentParameter(58, "ValueSelector", new Func<OccurrenceArmedMode, OccurrenceArmedMode>(m => m));
                field.AddComponentParameter(59, "Value", _armedMode);
                field.AddComponentParameter(60, "ValueChanged", EventCallback.Factory.Create<OccurrenceArmedMode>(this, OnArmedModeChanged));
                field.AddComponentParameter(61, "Class", "w-240");
                field.CloseComponent();
            }));
            card.CloseComponent();
            card.AddMarkupContent(62, "\r\n        ");

            card.OpenComponent<LabelledField>(63);
            card.AddComponentParameter(64, "Label", L["Occurrence_OnDelayLabel"].Value);
            card.AddComponentParameter(65, "Class", "ui-field-stack");
            card.AddAttribute(66, "ChildContent", (RenderFragment)(field =>
            {
                // Min is passed as a double. The delay handlers store whatever int arrives without
                // further checks.
                field.OpenComponent<NumberField<int>>(67);
                field.AddComponentParameter(68, "Value", _onDelayMs);
                field.AddComponentParameter(69, "ValueChanged", EventCallback.Factory.Create<int>(this, OnOnDelayChanged));
                field.AddComponentParameter(70, "Class", "w-100");
                field.AddComponentParameter(71, "Min", 0d);
                field.CloseComponent();
            }));
            card.CloseComponent();
            card.AddMarkupContent(72, "\r\n        ");

            card.OpenComponent<LabelledField>(73);
            card.AddComponentParameter(74, "Label", L["Occurrence_OffDelayLabel"].Value);
            card.AddComponentParameter(75, "Class", "ui-field-stack");
            card.AddAttribute(76, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<NumberField<int>>(77);
                field.AddComponentParameter(78, "Value", _offDelayMs);
                field.AddComponentParameter(79, "ValueChanged", EventCallback.Factory.Create<int>(this, OnOffDelayChanged));
                field.AddComponentParameter(80, "Class", "w-100");
                field.AddComponentParameter(81, "Min", 0d);
                field.CloseComponent();
            }));
            card.CloseComponent();
            card.AddMarkupContent(82, "\r\n        ");

            // The checkbox carries its own label, so it sits in a plain div aligned to the bottom
            // rather than in a LabelledField.
            card.OpenElement(83, "div");
            card.AddAttribute(84, "class", "ui-field-stack as-field-bottom");
            card.OpenComponent<Checkbox>(85);
            card.AddComponentParameter(86, "Value", _enabled);
            card.AddComponentParameter(87, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnEnabledChanged));
            card.AddComponentParameter(88, "Label", L["Occurrence_EnabledLabel"].Value);
            card.CloseComponent();
            card.CloseElement();
            // This second CloseElement closes the as-wrap-fields div opened above, so the message
            // field that follows spans its own row.
            card.CloseElement();
            card.AddMarkupContent(89, "\r\n    ");

            // A null message is shown as an empty string in the field.
            card.OpenComponent<LabelledField>(90);
            card.AddComponentParameter(91, "Label", L["Occurrence_MessageLabel"].Value);
            card.AddAttribute(92, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<TextField>(93);
                field.AddComponentParameter(94, "Value", _message ?? string.Empty);
                field.AddComponentParameter(95, "ValueChanged", EventCallback.Factory.Create<string>(this, OnMessageChanged));
                field.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(96, "\r\n\r\n");

        builder.OpenComponent<Card>(97);
        builder.AddAttribute(98, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenElement(99, "span");
            card.AddAttribute(100, "class", "as-card-title");
            card.AddContent(101, L["Occurrence_ConditionTitle"].Value);
            card.CloseElement();
            card.AddMarkupContent(102, "\r\n    ");
            card.OpenElement(103, "div");
            card.AddAttribute(104, "class", "field-description");
            card.AddContent(105, L["Occurrence_ConditionNote"].Value);
            card.CloseElement();
            card.AddMarkupContent(106, "\r\n    ");
            card.OpenElement(107, "div");
            card.AddAttribute(108, "class", "as-condition-editor");
            // Each change saves immediately, even when the expression is invalid. The validation
            // note then reflects the saved text on the next render, so invalid input is reported
            // but not blocked.
            card.OpenComponent<CodeEditor>(109);
            card.AddComponentParameter(110, "Value", _condition);
            card.AddComponentParameter(111, "ValueChanged", EventCallback.Factory.Create<string>(this, OnConditionChanged));
            card.AddComponentParameter(112, "MinHeightPx", 72);
            card.AddComponentParameter(113, "AriaLabel", L["Occurrence_ConditionTitle"].Value);
            card.CloseComponent();
            card.CloseElement();
            card.AddMarkupContent(114, "\r\n    ");
            card.OpenElement(115, "div");
            card.AddAttribute(116, "class", "field-description as-mt");
            // The label is followed by the monospaced, comma-separated channel references built in
            // OnParametersSet.
            card.AddContent(117, L["Occurrence_AvailableReferences"].Value);
            card.AddContent(118, " ");
            card.OpenElement(119, "span");
            card.AddAttribute(120, "class", "mono");
            card.AddContent(121, _identifiersHint);
            card.CloseElement();
            card.CloseElement();
            card.AddMarkupContent(122, "\r\n    ");
            card.OpenElement(123, "div");
            card.AddAttribute(124, "class", "field-description as-hint-tertiary");
            card.AddContent(125, L["Occurrence_ConditionHint"].Value);
            card.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Every backing field is overwritten from the occurrence here, so any local value that differs
    /// from the model is replaced whenever parameters are set. The hint follows the model's
    /// OrderedChannels order, converting each name with ChannelIdentifiers.Reference and joining
    /// with ", ". A model with no channels gives an empty hint.
    /// </summary>
    protected override void OnParametersSet()
    {
        var occurrence = Occurrence;
        _name = occurrence.Name;
        _message = occurrence.Message;
        _condition = occurrence.Condition;
        _severity = occurrence.Severity;
        _armedMode = occurrence.ArmedMode;
        _onDelayMs = occurrence.OnDelayMs;
        _offDelayMs = occurrence.OffDelayMs;
        _enabled = occurrence.Enabled;
        _identifiersHint = string.Join(", ",
            Node.Model.OrderedChannels.Select(c => ChannelIdentifiers.Reference(c.Name)));
    }

    /// <summary>
    /// The whole model is saved, not only this occurrence, and every handler awaits this after its
    /// mutation.
    /// </summary>
    private Task Save() => Workspace.SaveModelAsync(Node.Model, StationMutations);

    /// <summary>
    /// CanEdit is evaluated on each call. When it is false, handlers return before changing any
    /// backing field or the model, and nothing is saved.
    /// </summary>
    private bool CanEdit => Gate.Can(LocalPermission.ProcessManage);

    /// <summary>
    /// Input is trimmed, so "  Pump  " is stored as "Pump". Blank or whitespace-only input restores
    /// _name from the stored name, reports the required-name message with the true flag, and skips
    /// the save. A valid name is written to both the occurrence and the node so the two stay equal.
    /// </summary>
    private async Task OnNameChanged(string v)
    {
        if (!CanEdit) return;
        var name = v.Trim();
        if (name.Length == 0)
        {
            _name = Occurrence.Name;
            Feed.Report(L["Occurrence_NameRequired"], true);
            return;
        }

        _name = name;
        Occurrence.Name = name;
        Node.Name = name;
        await Save();
    }

    /// <summary>
    /// _message keeps the raw text, but blank or whitespace-only text is stored as null. For
    /// example, "   " is saved as null while the field still shows the spaces until parameters are
    /// set again.
    /// </summary>
    private async Task OnMessageChanged(string v)
    {
        if (!CanEdit) return;
        _message = v;
        Occurrence.Message = string.IsNullOrWhiteSpace(v) ? null : v;
        await Save();
    }

    /// <summary>
    /// The condition text is stored exactly as received, with no trimming, unlike the name.
    /// </summary>
    private async Task OnConditionChanged(string v)
    {
        if (!CanEdit) return;
        _condition = v;
        Occurrence.Condition = v;
        await Save();
    }

    /// <summary>
    /// The new severity also changes the header pill and its class on the next render.
    /// </summary>
    private async Task OnSeverityChanged(OccurrenceSeverity v)
    {
        if (!CanEdit) return;
        _severity = v;
        Occurrence.Severity = v;
        await Save();
    }

    /// <summary>
    /// The armed mode is stored as received and saved with the rest of the model.
    /// </summary>
    private async Task OnArmedModeChanged(OccurrenceArmedMode v)
    {
        if (!CanEdit) return;
        _armedMode = v;
        Occurrence.ArmedMode = v;
        await Save();
    }

    /// <summary>
    /// The on-delay is stored in milliseconds as received; the only lower bound is the Min given to
    /// the field.
    /// </summary>
    private async Task OnOnDelayChanged(int v)
    {
        if (!CanEdit) return;
        _onDelayMs = v;
        Occurrence.OnDelayMs = v;
        await Save();
    }

    /// <summary>
    /// The off-delay follows the same path as the on-delay: stored in milliseconds as received and
    /// then saved.
    /// </summary>
    private async Task OnOffDelayChanged(int v)
    {
        if (!CanEdit) return;
        _offDelayMs = v;
        Occurrence.OffDelayMs = v;
        await Save();
    }

    /// <summary>
    /// Clearing this makes the header show the disabled pill on the next render.
    /// </summary>
    private async Task OnEnabledChanged(bool v)
    {
        if (!CanEdit) return;
        _enabled = v;
        Occurrence.Enabled = v;
        await Save();
    }

    /// <summary>
    /// Warning and Critical map to their tones; any other severity, including values added later,
    /// falls back to Information.
    /// </summary>
    private static SemanticTone Tone(OccurrenceSeverity severity) => severity switch
    {
        OccurrenceSeverity.Warning => SemanticTone.Caution,
        OccurrenceSeverity.Critical => SemanticTone.Critical,
        _ => SemanticTone.Information,
    };

    /// <summary>
    /// Information has no pill class, so the pill keeps only the base style.
    /// </summary>
    private string SeverityPillClass => Tone(_severity) switch
    {
        SemanticTone.Caution => "as-pill-caution",
        SemanticTone.Critical => "as-pill-critical",
        _ => string.Empty,
    };
}
