/*
 * Draws a chart tool's icon as a single stroked SVG path. PathOf maps each ChartTool value to path
 * data laid out in a 16 by 16 box. The render step wraps that path in an svg whose viewBox matches
 * the box, so one path unit is one CSS pixel.
 */
using Lab.Desktop.Application.Models.Charting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>The small line drawing a chart tool's button (and its choice mark) shows.</summary>
public class ChartToolGlyph : ComponentBase
{
    /// <summary>
    /// An unset Tool is the enum's default value and is drawn by whichever arm of PathOf matches
    /// it.
    /// </summary>
    [Parameter] public ChartTool Tool { get; set; }

    /// <summary>The stroke path drawn for a tool; an unknown tool draws an empty frame.</summary>
    internal static string PathOf(ChartTool tool) => tool switch
    {
        ChartTool.Detach => "M9 2h5v5M14 2 7 9M12 9v5H2V4h5",
        ChartTool.AreaZoom => "M7 2.5a4.5 4.5 0 1 0 0 9a4.5 4.5 0 1 0 0-9M10.5 10.5 14 14M5 7h4M7 5v4",
        ChartTool.ResetZoom => "M3 8a5 5 0 1 0 1.5-3.5M3 2v3h3",
        ChartTool.ManualScale => "M4 2v12M4 4h3M4 7h2M4 10h3M4 13h2M10 5l2-2 2 2M12 3v10M10 11l2 2 2-2",
        ChartTool.WindowStatistics => "M3 13V8M7 13V4M11 13V6M2 14h12",
        ChartTool.ReferenceLines => "M2 5h2M6 5h2M10 5h2M2 11h2M6 11h2M10 11h2M14 5h0M14 11h0",
        ChartTool.SavePng => "M8 2v8M5 7l3 3 3-3M3 13h10",
        ChartTool.CopyPng => "M5 5h8v9H5zM3 11V2h7",
        ChartTool.SeriesVisibility => "M1 8s2.5-5 7-5 7 5 7 5-2.5 5-7 5-7-5-7-5zM8 6a2 2 0 1 0 0 4a2 2 0 1 0 0-4",
        ChartTool.Tooltip => "M2 3h12v8H8l-3 3v-3H2z",
        ChartTool.Fullscreen => "M2 6V2h4M10 2h4v4M14 10v4h-4M6 14H2v-4",
        _ => "M2 2h12v12H2z",
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", "chart-tool-glyph");
        builder.AddAttribute(2, "viewBox", "0 0 16 16");
        builder.AddAttribute(3, "width", "16");
        builder.AddAttribute(4, "height", "16");
        // Hidden from assistive technology, so the button holding the glyph must carry its own
        // accessible name.
        builder.AddAttribute(5, "aria-hidden", "true");
        builder.OpenElement(6, "path");
        builder.AddAttribute(7, "d", PathOf(Tool));
        builder.AddAttribute(8, "fill", "none");
        // currentColor makes the stroke follow the text colour of the enclosing element, so CSS on
        // the button recolours the icon.
        builder.AddAttribute(9, "stroke", "currentColor");
        builder.AddAttribute(10, "stroke-width", "1.3");
        builder.AddAttribute(11, "stroke-linecap", "round");
        builder.AddAttribute(12, "stroke-linejoin", "round");
        builder.CloseElement();
        builder.CloseElement();
    }
}
