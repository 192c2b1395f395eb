using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Logic;

/// <summary>
/// An icon value — the icon's SVG markup, already sanitized by the asset store — drawn in a square
/// of <see cref="Size"/> CSS pixels. Decoration only: the caller puts the words beside it.
/// </summary>
public sealed class IconValue : ComponentBase
{
    /// <summary>The icon's sanitized SVG markup.</summary>
    [Parameter] public string Value { get; set; } = string.Empty;

    /// <summary>The side of the square the icon is drawn in, in CSS pixels.</summary>
    [Parameter] public int Size { get; set; } = 16;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "lg-icon-value");
        builder.AddAttribute(2, "style", $"display:inline-flex;width:{Size}px;height:{Size}px");
        builder.AddAttribute(3, "aria-hidden", "true");
        builder.AddMarkupContent(4, Value);
        builder.CloseElement();
    }
}
