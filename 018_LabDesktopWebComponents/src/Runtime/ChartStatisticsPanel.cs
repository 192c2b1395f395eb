/*
 * Renders a chart's statistics popover by hand. It starts with a chip whose text comes from
 * Statistics.Edge. Next comes either a "no series" line or one row per series, each with a colour
 * swatch, a label, and the minimum, average and maximum or the reason the series has no reading.
 * Numbers are written with the decimal separator taken from the injected localization service.
 */
using System.Globalization;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>
/// The statistics popover of a chart's toolbar: whether the window reaches the newest sample, then
/// one line per visible series with its minimum, average and maximum over the window, or why it
/// has none.
/// </summary>
public class ChartStatisticsPanel : ComponentBase
{
    [Inject] private IStringLocalizer<DashboardStrings> L { get; set; } = default!;
    [Inject] private ILocalizationService? Localization { get; set; }

    /// <summary>
    /// Defaults to ChartWindowStatistics.Empty, so the panel can render before a parameter is set.
    /// Statistics is null only if a caller passes null.
    /// </summary>
    [Parameter] public ChartWindowStatistics Statistics { get; set; } = ChartWindowStatistics.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The separator is resolved once per render and passed to every Write call below.
        var separator = StationDecimal.Of(Localization);
        // The sequence numbers are fixed per source position, as Blazor's diffing expects. The
        // loop body reuses 8 to 18 on every iteration, and any new element needs its own new
        // literals rather than computed ones.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "menu-pop chart-statistics");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "chip");
        builder.AddContent(4, Statistics.Edge(L));
        builder.CloseElement();
        // With no series, the empty message is shown and the following loop renders nothing.
        if (Statistics.Series.Count == 0)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "menu-empty");
            builder.AddContent(7, L["Toolbar_NoSeries"].Value);
            builder.CloseElement();
        }
        foreach (var series in Statistics.Series)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "chart-statistic");
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "swatch");
            // When the series has no colour, the style value is null and Blazor leaves the
            // attribute out.
            builder.AddAttribute(12, "style", series.ColorHex is { } color ? $"background:{color}" : null);
            builder.CloseElement();
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "label");
            builder.AddContent(15, series.Label);
            builder.CloseElement();
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "bounds");
            // The Window_Bounds text receives three formatted numbers. A series without a reading
            // shows its own explanation, taken from Silence.
            builder.AddContent(18, series.HasReading
                ? L["Window_Bounds", Write(series.Minimum, separator), Write(series.Average, separator), Write(series.Maximum, separator)].Value
                : series.Silence(L));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// NaN and both infinities are shown as an en dash rather than formatted. The pattern 0.###
    /// allows up to three fraction digits with no trailing zeros, so 5 is written without a
    /// fraction.
    /// </summary>
    private static string Write(double value, Lab.Desktop.Domain.Features.Settings.Primitives.DecimalSeparatorStyle separator) =>
        double.IsFinite(value) ? StationDecimal.Write(value, "0.###", separator) : "–";
}
