using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;

using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

// The staged metadata form: one input per metadata field declared by the STAGED procedure.
// The field kinds are PROCEDURE metadata; a sequential field shows its preview instead of
// an input, every other field a text input.
public class ViewCardStaging : ComponentBase
{
    /// <summary>
    /// The staged procedure whose fields this renders, or null when nothing is staged — the
    /// form then states its empty state instead of rendering no fields.
    /// </summary>
    [Parameter] public Procedure? Staged { get; set; }

    [Parameter] public bool CanStage { get; set; }
    [Parameter] public string? StageBlockReason { get; set; }

    /// <summary>What the staged unit carries today for a field. Empty when the field holds no value.</summary>
    [Parameter] public Func<MetadataField, string>? StagedValue { get; set; }

    /// <summary>Commits one field on the unit.</summary>
    [Parameter] public Action<MetadataField, string>? StagedValueChanged { get; set; }

    /// <summary>What a blank sequential field would generate. Empty when none.</summary>
    [Parameter] public Func<MetadataField, string>? SequentialPreview { get; set; }

    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.ProcessStrings> LayerText { get; set; } = null!;
    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Card>(0);
        builder.AddComponentParameter(1, "Class", "unit-view-card");
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)RenderCard);
        builder.CloseComponent();
    }

    private void RenderCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ViewCardHead>(0);
        builder.AddComponentParameter(1, "Title", ProcessViewCardNames.For(ProcessViewCardKind.Staging, LayerText));
        builder.AddComponentParameter(2, "Sub", StagedLine);
        builder.CloseComponent();

        // The two branches use different regions, 3 and 4, so switching between a staged procedure
        // and none replaces the content rather than diffing the field list against the empty
        // state.
        if (Staged is { } staged)
        {
            builder.OpenRegion(3);
            RenderFields(builder, staged);
            builder.CloseRegion();
        }
        else
        {
            builder.OpenRegion(4);
            RenderEmpty(builder);
            builder.CloseRegion();
        }
    }

    private void RenderFields(RenderTreeBuilder builder, Procedure staged)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "unit-staging");
        foreach (var field in staged.OrderedMetadataFields)
        {
            builder.OpenComponent<LabelledField>(2);
            builder.AddComponentParameter(3, "Label", FieldLabel(field));
            builder.AddComponentParameter(4, "Class", "ui-field-stack");
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(input => RenderFieldInput(input, field)));
            // Keying by field id lets Blazor match each input to its field when the procedure
            // reorders or drops fields, so a typed value does not jump to a neighbouring field.
            builder.SetKey(field.Id);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    private void RenderFieldInput(RenderTreeBuilder builder, MetadataField field)
    {
        // A sequence field is shown read-only as its preview, with no input and no change
        // callback; CanStage and StageBlockReason do not apply to it.
        if (field.Kind == MetadataFieldKind.Sequential)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "unit-staging-preview");
            builder.AddAttribute(2, "title", L["Staging_SequentialTooltip"].Value);
            builder.AddContent(3, Preview(field));
            builder.CloseElement();
            return;
        }

        builder.OpenComponent<TextField>(4);
        // Without a StagedValue delegate every input starts empty.
        builder.AddComponentParameter(5, "Value", Value(field));
        // The closure captures this pass's field, so every text input commits to its own field.
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, value => OnFieldChanged(field, value)));
        builder.AddComponentParameter(7, "Disabled", !CanStage);
        builder.AddComponentParameter(8, "Tooltip", StageBlockReason);
        builder.AddComponentParameter(9, "Class", "w-200");
        builder.CloseComponent();
    }

    private void RenderEmpty(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-empty-state unit-view-empty");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ui-empty-text");
        builder.AddContent(4, L["Staging_Empty"].Value);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// With nothing staged the head gets no sub line at all rather than an empty one.
    /// </summary>
    private string? StagedLine => Staged is null ? null : L["Staging_Line", Staged.Name].Value;

    private string Value(MetadataField field) => StagedValue?.Invoke(field) ?? string.Empty;
    /// <summary>
    /// Without a SequentialPreview delegate the preview is empty, so the span renders with only its
    /// tooltip.
    /// </summary>
    private string Preview(MetadataField field) => SequentialPreview?.Invoke(field) ?? string.Empty;


    /// <summary>
    /// With no StagedValueChanged handler edits are dropped, and the input shows what StagedValue
    /// returns on the next render.
    /// </summary>
    private void OnFieldChanged(MetadataField field, string value) => StagedValueChanged?.Invoke(field, value);

    // The procedure owns which fields count as required — this layer reads the flag and marks
    // what it means; it invents no floor of its own.
    private string FieldLabel(MetadataField field) => field.Required
        ? L["Staging_RequiredField", field.Name].Value
        : field.Name;
}
