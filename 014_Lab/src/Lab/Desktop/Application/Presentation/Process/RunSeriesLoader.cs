using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Application.Models.Charting;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>
/// The run-analysis chart's projection from durable rows only: the persisted
/// channel snapshots of the history become one point-series per visible
/// channel and the durable acquisition rows are the one timeline every channel
/// shares. A value that does not convert to a number is plotted as NaN, never
/// as a fabricated sample.
/// </summary>
public static class RunSeriesLoader
{
	/// <summary>Reads the run's durable telemetry and projects it for the chart.</summary>
	public static async Task<RunChartProjection> LoadAsync(
		IProcessService procedures,
		DaqSession session,
		CancellationToken cancellationToken = default)
	{
		var history = await procedures.GetHistoryAsync(session, cancellationToken);
		// A missing history yields an empty chart without reading acquisitions.
		if (history is null) return new RunChartProjection([], null, new ChartPresentation());
		var acquisitions = await procedures.GetAcquisitionsAsync(session, cancellationToken);
		return Project(history, acquisitions);
	}

	/// <summary>
	/// Pure projection of one run's durable history and acquisitions into chart
	/// series, the first acquisition's timestamp and the chart presentation.
	/// </summary>
	internal static RunChartProjection Project(
		DaqHistory history,
		IReadOnlyList<DaqAcquisition> acquisitions)
	{
		var bands = RunChartBands.Of(history);
		// Series are ordered by channel index so colors and legend stay in a fixed order.
		var series = history.Channels.Where(c => c.VisibleOnChart)
			.OrderBy(c => c.ChannelIndex)
			.Select(c => new DaqChannelSeriesViewModel(
				c.ChannelIndex,
				ProcessChannel.DisplayLabelFor(
					c.ChannelNumber,
					string.IsNullOrWhiteSpace(c.Alias) ? c.Name : c.Alias),
				c.Color,
				RunChartBands.PlotOf(c, bands)))
			.ToList();
		DateTimeOffset? started = null;
		foreach (var acquisition in acquisitions)
		{
			// Only the first acquisition sets the start; it is null when there are none.
			started ??= acquisition.Timestamp;
			foreach (var channel in series)
			{
				var value = ValueConversion.ToReal(acquisition.ValueAt(channel.ChannelIndex))
					?? double.NaN;
				channel.Add(acquisition.Timestamp, value);
			}
		}
		return new RunChartProjection(series, started, RunChartBands.Chart(history));
	}
}
