/*
 * Renders an occurrence list as a view card. A Card with the unit-view-card class gets
 * BuildCardContent as its child content. That content places a ViewCardHead titled by the view
 * model's Header above a feed stage containing an OccurrenceListView. The head and the list read
 * the single Vm parameter, so one view model drives both.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Web.Components.Runtime;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>The Occurrences view cell — the occurrence list inside a view card.</summary>
public sealed class ViewCardOccurrences : ComponentBase
{
    /// <summary>View-model-only component: presentation + value, no I/O.</summary>
    [Parameter, EditorRequired] public OccurrenceListComponentViewModel Vm { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Card>(0);
        builder.AddComponentParameter(1, "Class", "unit-view-card");
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)BuildCardContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs as a separate RenderFragment inside the Card, so its frame sequence starts again at 0
    /// without clashing with BuildRenderTree.
    /// </summary>
    private void BuildCardContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ViewCardHead>(0);
        // Vm.Header is read directly here, so Vm has to be set by the parent before this card
        // renders.
        builder.AddComponentParameter(1, nameof(ViewCardHead.Title), Vm.Header);
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\r\n    ");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "unit-view-stage unit-overview-feed");
        builder.OpenComponent<OccurrenceListView>(5);
        builder.AddComponentParameter(6, "Vm", Vm);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
