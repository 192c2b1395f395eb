/*
 * Bundles the chart series, the optional run start and the chart presentation into one value.
 */
using Lab.Desktop.Application.Models.Charting;

namespace Lab.Desktop.Application.Presentation.Process;

public sealed record RunChartProjection(List<DaqChannelSeriesViewModel> Series, DateTimeOffset? RunStart, ChartPresentation Presentation);
