using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Logic;

/// <summary>
/// One point's value, drawn from its saved <see cref="PointPicture"/> — an icon, an image from
/// the gallery, or a colour swatch; when nothing is drawn, the value's words as text.
///
/// Two places draw it: the point panel's "Value" row, and a grid row's value cell. Exactly the
/// same rendering concern, so it lives once rather than being copied between them.
/// </summary>
public class PictureMark : ComponentBase
{
    /// <summary>The picture to draw.</summary>
    [Parameter, EditorRequired] public PointPicture Picture { get; set; } = null!;

    /// <summary>
    /// Draws at a grid row's size (a 16px icon instead of the point panel's 48px preview), for a
    /// grid row's value cell.
    /// </summary>
    [Parameter] public bool Compact { get; set; }

    /// <summary>
    /// The gallery's own URL for an image source — not the file path itself.
    /// </summary>
    private static string ImageUrl(string path) => "/asset-files/" + Uri.EscapeDataString(Path.GetFileName(path));

    /// <summary>
    /// A null Drawn means there is nothing to draw, so only the words are shown, with the same text
    /// as a tooltip for truncated cells.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var drawn = Picture.Drawn;
        if (drawn == null)
        {
            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "title", Picture.Words);
            builder.AddContent(23, Picture.Words);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(0, "span");
        // The outer span always carries the words as its title, so hovering shows the value
        // whatever form it is drawn in.
        builder.AddAttribute(1, "class", Compact ? "lg-value-cell" : "lg-picture-mark");
        builder.AddAttribute(2, "title", Picture.Words);

        // Any output type other than Icon or Image is drawn as a colour swatch, using Drawn
        // directly as the CSS background value.
        if (Picture.Output == ApplicationDataType.Icon)
        {
            builder.OpenComponent<IconValue>(3);
            builder.AddComponentParameter(4, "Value", drawn);
            builder.AddComponentParameter(5, "Size", Compact ? 16 : 48);
            builder.CloseComponent();
        }
        else if (Picture.Output == ApplicationDataType.Image)
        {
            builder.OpenElement(6, "img");
            builder.AddAttribute(7, "class", "lg-preview-image");
            // Only the file name of the stored path is kept and it is escaped, so a stored folder
            // path maps onto a single gallery URL segment.
            builder.AddAttribute(8, "src", ImageUrl(drawn));
            // Empty alt plus aria-hidden mark the image as decorative; the words are given to
            // screen readers in the span below.
            builder.AddAttribute(9, "alt");
            builder.AddAttribute(10, "aria-hidden", "true");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "lg-color-swatch");
            builder.AddAttribute(13, "style", "background:" + drawn + ";");
            builder.AddAttribute(14, "aria-hidden", "true");
            builder.CloseElement();
        }

        // A colour also shows its words as visible monospace text beside the swatch; icons and
        // images put the words in a screen-reader-only span instead, so every form stays readable.
        if (Picture.Output == ApplicationDataType.Color)
        {
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "mono lg-color-hex");
            builder.AddContent(17, Picture.Words);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "sr-only");
            builder.AddContent(20, Picture.Words);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
