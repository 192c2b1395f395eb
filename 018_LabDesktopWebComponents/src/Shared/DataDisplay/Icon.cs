using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Shared.DataDisplay;

/// <summary>
/// One glyph of the station's icon font, drawn at a pixel size. Without a <see cref="Title"/> it is
/// decoration beside a text that names the same thing; with one it is read out.
/// </summary>
public sealed class Icon : ComponentBase
{
    /// <summary>The glyph: a character of the icon font.</summary>
    [Parameter] public string Glyph { get; set; } = string.Empty;

    /// <summary>The glyph's size in CSS pixels.</summary>
    [Parameter] public int Size { get; set; } = 16;

    /// <summary>A CSS colour; the surrounding text colour when unset.</summary>
    [Parameter] public string? Color { get; set; }

    [Parameter] public string? Class { get; set; }

    [Parameter] public string? Title { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", string.IsNullOrEmpty(Class) ? "ui-glyph" : "ui-glyph " + Class);
        builder.AddAttribute(2, "style", $"font-size:{Size}px;line-height:{Size}px" + (string.IsNullOrEmpty(Color) ? string.Empty : ";color:" + Color));
        if (string.IsNullOrEmpty(Title))
        {
            builder.AddAttribute(3, "aria-hidden", "true");
        }
        else
        {
            builder.AddAttribute(4, "role", "img");
            builder.AddAttribute(5, "title", Title);
            builder.AddAttribute(6, "aria-label", Title);
        }
        builder.AddContent(7, Glyph);
        builder.CloseElement();
    }
}
