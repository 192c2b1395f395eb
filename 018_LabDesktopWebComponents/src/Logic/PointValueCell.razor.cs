using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Logic;

/// <summary>
/// One grid row's value cell — the point's value as its saved picture draws it (the same
/// <see cref="PictureMark"/> the point panel's "Value" row shows, in its compact size), or the
/// value's text when no picture applies.
/// </summary>
public class PointValueCell : ComponentBase
{
    /// <summary>The row whose value to draw.</summary>
    [Parameter, EditorRequired] public PointRow Row { get; set; } = null!;

    /// <summary>
    /// A row with a picture is drawn compactly by PictureMark, which falls back to the words itself
    /// when nothing is drawn.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var picture = Row.Picture;
        if (picture != null)
        {
            builder.OpenComponent<PictureMark>(0);
            builder.AddComponentParameter(1, "Picture", picture);
            builder.AddComponentParameter(2, "Compact", true);
            builder.CloseComponent();
            return;
        }

        // Without a picture, the value text also serves as its own tooltip, for cells too narrow
        // to show it fully.
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "title", Row.ValueDisplay);
        builder.AddContent(5, Row.ValueDisplay);
        builder.CloseElement();
    }
}
