/*
 * Draws one icon glyph, either as inline vector markup when its text starts with '<' after leading
 * whitespace, or as a text character sized by font size. Both forms take the model's colour, or
 * the theme's text colour variable when none is set.
 */
using System.Globalization;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Runtime;

public class IconView : ComponentViewBase<IconComponentViewModel>
{
    /// <summary>
    /// Whether the glyph is a vector image, judged from the text so no asset is opened.
    /// </summary>
    private bool IsSvg =>
        Model.CurrentGlyph.TrimStart().StartsWith("<", StringComparison.Ordinal);

    /// <summary>
    /// The colour the control asked for, else the text colour of the theme in effect.
    /// </summary>
    private string Color =>
        string.IsNullOrWhiteSpace(Model.CurrentColor) ? "var(--color-text)" : Model.CurrentColor;

    /// <summary>
    /// A vector glyph is sized and coloured on the element around it.
    /// </summary>
    private string SvgStyle =>
        $"width:{Model.Size.ToString(CultureInfo.InvariantCulture)}px" +
        $";height:{Model.Size.ToString(CultureInfo.InvariantCulture)}px" +
        $";color:{Color}";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
#pragma warning disable CS8825
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "cmp-icon");
        if (IsSvg)
        {
            __builder.OpenElement(2, "span");
            __builder.AddAttribute(3, "class", "glyph-svg");
            __builder.AddAttribute(4, "style", SvgStyle);
            // Added as markup, so the vector's elements render instead of showing as literal text;
            // its size and colour come from the wrapping span.
            __builder.AddContent(5, (MarkupString)Model.CurrentGlyph);
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(6, "span");
            __builder.AddAttribute(7, "class", "glyph");
            // Size is written with the invariant culture, so a size of 24.5 gives "24.5px" even
            // where the locale uses a decimal comma.
            __builder.AddAttribute(8, "style",
                "font-size:" +
                $"{Model.Size.ToString(CultureInfo.InvariantCulture)}px;color:{Color}");
            __builder.AddContent(9, Model.CurrentGlyph);
            __builder.CloseElement();
        }
        __builder.CloseElement();
#pragma warning restore CS8825
    }
}
