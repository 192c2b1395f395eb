/*
 * Renders a comment timeline as a view card. BuildRenderTree opens a Card with the unit-view-card
 * class and passes BuildCardContent as its child content. That content draws a ViewCardHead titled
 * from the view model's Header, then a feed stage that holds a CommentTimelineView receiving the
 * same view model. The component keeps no state and does no I/O of its own.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Web.Components.Runtime;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>The Comments view cell — the comment timeline inside a view card.</summary>
public sealed class ViewCardComments : ComponentBase
{
    /// <summary>View-model-only component: presentation + value, no I/O.</summary>
    [Parameter, EditorRequired] public CommentTimelineComponentViewModel Vm { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Card>(0);
        builder.AddComponentParameter(1, "Class", "unit-view-card");
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)BuildCardContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Sequence numbers restart at 0 because this method runs as its own RenderFragment with its
    /// own frame sequence, separate from BuildRenderTree.
    /// </summary>
    private void BuildCardContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ViewCardHead>(0);
        // The title is read straight from Vm.Header, so Vm must be bound before the first render.
        builder.AddComponentParameter(1, nameof(ViewCardHead.Title), Vm.Header);
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\r\n    ");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "unit-view-stage unit-overview-feed");
        builder.OpenComponent<CommentTimelineView>(5);
        builder.AddComponentParameter(6, "Vm", Vm);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
