/*
 * Orders DAQ history groups by their Order value to form chart bands, and maps each channel to the
 * index of its band. It then builds a chart presentation in which the first band sets the primary
 * axis and each later band adds a lower plot.
 */
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Domain.Features.Process.History;

namespace Lab.Desktop.Application.Presentation.Process;

public static class RunChartBands
{
    public static IReadOnlyList<DaqGroupSnapshot> Of(DaqHistory history)
    {
        ArgumentNullException.ThrowIfNull(history);
        return [.. history.Groups.OrderBy(band => band.Order)];
    }

    public static int PlotOf(DaqChannelSnapshot channel, IReadOnlyList<DaqGroupSnapshot> bands)
    {
        ArgumentNullException.ThrowIfNull(channel);
        ArgumentNullException.ThrowIfNull(bands);

        // A channel with no chart group matches a band with an empty name. If no band name matches
        // by ordinal, case-sensitive comparison, the channel falls onto plot 0.
        var group = channel.ChartGroup ?? string.Empty;
        for (var index = 0; index < bands.Count; index++)
        {
            if (string.Equals(bands[index].Name, group, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return 0;
    }

    public static ChartPresentation Chart(DaqHistory history)
    {
        var bands = Of(history);

        // With no groups, a default presentation is returned, so bands[0] is never read on an
        // empty list.
        if (bands.Count == 0)
        {
            return new ChartPresentation();
        }

        return new ChartPresentation
        {
            PrimaryYAxis = Axis(bands[0]),
            LowerPlots = [.. bands.Skip(1).Select(band => new ChartPlotPresentation { YAxis = Axis(band) })],
        };
    }

    /// <summary>
    /// An unnamed band carries no axis label of its own; the axis takes the band's engineering unit.
    /// </summary>
    private static ChartAxisPresentation Axis(DaqGroupSnapshot band)
        => new()
        {
            Label = string.IsNullOrEmpty(band.Name) ? null : band.Name,
            EngineeringUnit = band.EngineeringUnit,
        };
}
