/*
 * Renders a card whose head is titled through ProcessViewCardNames, then a row of label-and-value
 * readouts for State, Cycle and Verdict, each value shown as passed in. BuildRenderTree hands
 * RenderCard to Card as its child content, and RenderCard calls RenderReadout once per readout.
 * The Cycle readout appears only when Cycle is non-null, and the Verdict label switches on
 * VerdictOfLastRun.
 */
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;

using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

// The run state view card: the readouts — State, Cycle when carried, and Verdict beside them.
// The card label comes from ProcessViewCardNames via ViewCardHead.
public class ViewCardRunState : ComponentBase
{
    [Parameter, EditorRequired] public string State { get; set; } = string.Empty;
    /// <summary>Null when no cycle readout is carried — omitted, never a dash.</summary>
    [Parameter] public string? Cycle { get; set; }
    [Parameter, EditorRequired] public string Verdict { get; set; } = string.Empty;
    /// <summary>
    /// When true, the verdict label comes from "RunState_LastVerdict" instead of
    /// "RunState_Verdict"; the verdict value itself is unchanged.
    /// </summary>
    [Parameter] public bool VerdictOfLastRun { get; set; }

    /// <summary>
    /// LayerText supplies only the card title; L supplies the readout labels.
    /// </summary>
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
        builder.AddComponentParameter(1, "Title", ProcessViewCardNames.For(ProcessViewCardKind.RunState, LayerText));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "unit-view-readouts");

        RenderReadout(builder, 4, L["RunState_State"].Value, State);

        // When Cycle is null, sequence 5 is simply not emitted, so State and Verdict keep their
        // own sequences and the diff stays stable.
        if (Cycle is not null)
        {
            RenderReadout(builder, 5, L["RunState_Cycle"].Value, Cycle);
        }

        RenderReadout(builder, 6, L[VerdictOfLastRun ? "RunState_LastVerdict" : "RunState_Verdict"].Value, Verdict);

        builder.CloseElement();
    }

    private static void RenderReadout(RenderTreeBuilder builder, int sequence, string label, string value)
    {
        // The region gives each readout its own sequence space, so the inner numbers 0–8 can
        // repeat across the three calls without clashing.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "unit-view-readout");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "input-label");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.AddMarkupContent(5, " ");
        builder.OpenElement(6, "strong");
        builder.AddAttribute(7, "class", "unit-view-readout-value");
        builder.AddContent(8, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
