/*
 * Shows a template image through the asset-files route, or a localized placeholder when the model
 * has no image path. Only the file name of the path is kept and escaped, so "photos/a b.png" is
 * requested as "/asset-files/a%20b.png".
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Runtime;

public class ImageView : ComponentViewBase<ImageComponentViewModel>
{
    [Inject] private IStringLocalizer<DashboardStrings> L { get; set; } = null!;

    /// <summary>
    /// Where the browser reaches the image, or null when there is none.
    /// </summary>
    private string? Url => Model.CurrentImagePath is { Length: > 0 } path
        ? $"/asset-files/{Uri.EscapeDataString(Path.GetFileName(path))}"
        : null;

    /// <summary>
    /// Any unrecognised or missing stretch value, Uniform included, falls back to the uniform
    /// class.
    /// </summary>
    private string StretchClass => Model.Stretch switch
    {
        "Fill" => "fill",
        "UniformToFill" => "uniformfill",
        "None" => "none",
        _ => "uniform"
    };

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
#pragma warning disable CS8825
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "cmp-image");
        if (Url is not null)
        {
            __builder.OpenElement(2, "img");
            __builder.AddAttribute(3, "class", StretchClass);
            __builder.AddAttribute(4, "src", Url);
            __builder.AddAttribute(5, "alt");
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "cmp-empty");
            // Shown in place of the image when the path is null or empty.
            __builder.AddContent(8, L["Image_None"]);
            __builder.CloseElement();
        }
        __builder.CloseElement();
#pragma warning restore CS8825
    }
}
