/*
 * Draws a tile's thumbnail as one of five fixed SVG drawings, picked by the view model's component
 * kind and wrapped in a "dnav-figure" div. Nothing about the component but its kind reaches the
 * drawing, and any kind other than the four named ones gets the trend drawing.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Web.Components.Runtime;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Dashboard;

/// <summary>
/// The tile's figure: a small static drawing of the component's kind. It declares no class stylesheet: the
/// tile draws it through one Stylesheet it owns, and no type carries its own.
/// </summary>
public class DashboardThumbnailFigure : ComponentViewBase<ComponentViewModel>
{
    /// <summary>
    /// Every bar's bottom sits on the viewBox floor, since y plus height is 60 in each case, for
    /// example 26 + 34.
    /// </summary>
    private const string BarChartFigure =
        "<svg class=\"dnav-figure-svg\" viewBox=\"0 0 100 60\" preserveAspectRatio=\"none\" focusable=\"false\">" +
        "<rect class=\"dnav-figure-bar\" x=\"6\" y=\"26\" width=\"12\" height=\"34\"></rect>" +
        "<rect class=\"dnav-figure-bar\" x=\"25\" y=\"14\" width=\"12\" height=\"46\"></rect>" +
        "<rect class=\"dnav-figure-bar\" x=\"44\" y=\"34\" width=\"12\" height=\"26\"></rect>" +
        "<rect class=\"dnav-figure-bar\" x=\"63\" y=\"8\" width=\"12\" height=\"52\"></rect>" +
        "<rect class=\"dnav-figure-bar\" x=\"82\" y=\"22\" width=\"12\" height=\"38\"></rect></svg>";

    /// <summary>
    /// The slices are dashed strokes on one circle of radius 25, whose circumference is about
    /// 157.1. Each slice starts where the last one ended: 70 starts at 0, 45 at -70, and 42 at -(70
    /// + 45) = -115. Together they cover 157, which is the whole ring.
    /// </summary>
    private const string PieChartFigure =
        "<svg class=\"dnav-figure-svg\" viewBox=\"0 0 100 100\" preserveAspectRatio=\"xMidYMid meet\" focusable=\"false\">" +
        "<circle class=\"dnav-figure-slice lead\" cx=\"50\" cy=\"50\" r=\"25\" stroke-dasharray=\"70 157.1\" stroke-dashoffset=\"0\"></circle>" +
        "<circle class=\"dnav-figure-slice mid\" cx=\"50\" cy=\"50\" r=\"25\" stroke-dasharray=\"45 157.1\" stroke-dashoffset=\"-70\"></circle>" +
        "<circle class=\"dnav-figure-slice rest\" cx=\"50\" cy=\"50\" r=\"25\" stroke-dasharray=\"42 157.1\" stroke-dashoffset=\"-115\"></circle></svg>";

    /// <summary>
    /// The track is the half-circle of radius 38 around (50,52). The sweep follows it to
    /// (72.3,21.3), a point about 38 from that centre, and the needle runs from the centre toward
    /// that point.
    /// </summary>
    private const string GaugeFigure =
        "<svg class=\"dnav-figure-svg\" viewBox=\"0 0 100 62\" preserveAspectRatio=\"xMidYMid meet\" focusable=\"false\">" +
        "<path class=\"dnav-figure-track\" d=\"M12 52 A38 38 0 0 1 88 52\"></path>" +
        "<path class=\"dnav-figure-sweep\" d=\"M12 52 A38 38 0 0 1 72.3 21.3\"></path>" +
        "<path class=\"dnav-figure-needle\" d=\"M50 52 L69.4 25.3\"></path></svg>";

    private const string KpiFigure =
        "<svg class=\"dnav-figure-svg\" viewBox=\"0 0 100 50\" preserveAspectRatio=\"none\" focusable=\"false\">" +
        "<rect class=\"dnav-figure-reading\" x=\"4\" y=\"5\" width=\"44\" height=\"15\" rx=\"3\"></rect>" +
        "<polyline class=\"dnav-figure-line\" points=\"4,44 20,36 36,40 52,28 68,33 84,21 96,26\"></polyline></svg>";

    /// <summary>
    /// The area repeats the line's points, then closes down to the floor at y 60 so it can be
    /// filled under the line.
    /// </summary>
    private const string TrendFigure =
        "<svg class=\"dnav-figure-svg\" viewBox=\"0 0 100 60\" preserveAspectRatio=\"none\" focusable=\"false\">" +
        "<path class=\"dnav-figure-area\" d=\"M0 46 L14 32 L28 38 L42 20 L56 28 L70 12 L84 22 L100 10 L100 60 L0 60 Z\"></path>" +
        "<polyline class=\"dnav-figure-line\" points=\"0,46 14,32 28,38 42,20 56,28 70,12 84,22 100,10\"></polyline></svg>";

    private string Kind => Vm.Component.Kind;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dnav-figure");

        // The string match is exact and case-sensitive, so "barchart" falls through to the
        // default.
        switch (Kind)
        {
            case "BarChart":
                builder.AddMarkupContent(2, BarChartFigure);
                break;
            case "PieChart":
                builder.AddMarkupContent(3, PieChartFigure);
                break;
            case "Gauge":
                builder.AddMarkupContent(4, GaugeFigure);
                break;
            case "Kpi":
                builder.AddMarkupContent(5, KpiFigure);
                break;
            default:
                builder.AddMarkupContent(6, TrendFigure);
                break;
        }

        builder.CloseElement();
    }
}
