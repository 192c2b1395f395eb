using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>
/// The viewer's view of a frame component: a frame element with its configured title above
/// the body when one is set.
/// </summary>
public class FrameView : ComponentViewBase<FrameComponentViewModel>
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cmp-frame");
        // The frame renders no title element at all when none is set, not an empty one.
        if (Model.HasTitle)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "frame-title");
            builder.AddContent(4, Model.Title);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
