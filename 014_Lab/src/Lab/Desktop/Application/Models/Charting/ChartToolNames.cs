namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// The toolbar-button label keys, one per <see cref="ChartTool"/>. It takes the localizer as a
/// parameter instead of holding one.
/// </summary>
public static class ChartToolNames
{
    /// <summary>The localized button caption for a tool; an unknown tool uses the generic key.</summary>
    public static string For(ChartTool tool, Microsoft.Extensions.Localization.IStringLocalizer text)
    {
        // A null localizer throws before the key lookup, even for an unknown tool.
        ArgumentNullException.ThrowIfNull(text);
        // Every known tool maps to a "ChartTool_" key; a value outside the listed cases, such as a
        // cast integer, falls back to the generic key instead of throwing.
        var key = tool switch
        {
            ChartTool.Detach => "ChartTool_Detach",
            ChartTool.AreaZoom => "ChartTool_AreaZoom",
            ChartTool.ResetZoom => "ChartTool_ResetZoom",
            ChartTool.ManualScale => "ChartTool_ManualScale",
            ChartTool.WindowStatistics => "ChartTool_WindowStatistics",
            ChartTool.ReferenceLines => "ChartTool_ReferenceLines",
            ChartTool.SavePng => "ChartTool_SavePng",
            ChartTool.CopyPng => "ChartTool_CopyPng",
            ChartTool.SeriesVisibility => "ChartTool_SeriesVisibility",
            ChartTool.Tooltip => "ChartTool_Tooltip",
            ChartTool.Fullscreen => "ChartTool_Fullscreen",
            _ => "ChartTool_Unknown"
        };
        // The indexer returns a LocalizedString, which converts implicitly to its value; a missing
        // key yields the key name itself, not null.
        return text[key];
    }
}
