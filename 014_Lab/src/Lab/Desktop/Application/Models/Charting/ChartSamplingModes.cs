using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// Reads a chart's held samplings as text and in order - the ordered list a
/// chips-over-buttons picker is built from, and the texts it shows. The modes
/// themselves stay one integer apiece.
/// </summary>
public static class ChartSamplingModes
{
    /// <summary>
    /// Picker order; a mode missing here never shows as a chip but still gets texts from KeyOf.
    /// </summary>
    private static readonly IReadOnlyList<ChartSamplingMode> InOrder =
    [
        ChartSamplingMode.PreservePeaks,
        ChartSamplingMode.PreserveShape,
        ChartSamplingMode.Average,
    ];

    public static IReadOnlyList<ChartSamplingMode> Ordered => InOrder;

    public static string Name(ChartSamplingMode mode, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // E.g. Average gives "Sampling_Average"; Detail adds "Detail" to the same key.
        var key = $"Sampling_{KeyOf(mode)}";
        return text[key];
    }

    public static string Detail(ChartSamplingMode mode, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var key = $"Sampling_{KeyOf(mode)}Detail";
        return text[key];
    }

    /// <summary>
    /// Any value outside the three named modes falls back to the PreservePeaks texts, so an unknown
    /// integer never yields a missing key.
    /// </summary>
    private static string KeyOf(ChartSamplingMode mode) => mode switch
    {
        ChartSamplingMode.PreserveShape => "PreserveShape",
        ChartSamplingMode.Average => "Average",
        _ => "PreservePeaks",
    };
}
