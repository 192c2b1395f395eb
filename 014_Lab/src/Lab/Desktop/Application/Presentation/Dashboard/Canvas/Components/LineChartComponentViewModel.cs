using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Services.Dashboard;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// A line chart observing numbers over time.
/// </summary>
/// <remarks>
/// <para>
/// Every series that names an address declares a buffer at the <see cref="ILiveSeriesSource"/>,
/// sized from the chart's window, cadence and retention; the source grants what the station's
/// budget allows.
/// </para>
/// <para>
/// Rendering tracks change rather than time: the chart redraws at most once per sample interval,
/// and only when the summed <see cref="LiveSeries.Revision"/> of its series or its evaluation
/// bands moved.
/// </para>
/// </remarks>
public sealed class LineChartComponentViewModel : ComponentViewModel, IChartSource
{
	private readonly ILiveSeriesSource? _liveSeries;
	private readonly IProcessService? _procedures;
	private LineChartProperties _properties;
	private ILogicAddressSpace? _addressSpace;

	/// <summary>What <see cref="RetentionNotice"/> said of this giving, while it is showing.</summary>
	private string? _retentionNotice;

	/// <summary>The notice when the last write had to be pulled back, while it shows.</summary>
	private string? _clampedNotice;

	/// <summary>The limits the entry fields hold a figure inside, in seconds.</summary>
	internal const int MinWindowSeconds = 5, MaxWindowSeconds = 86400;

	/// <summary>The most subplots the model draws.</summary>
	internal const int MaxPlots = 4;

	/// <summary>The limits a plot's height share is held inside.</summary>
	private const double MinPlotHeight = 0.25, MaxPlotHeight = 4d;

	/// <summary>The limits an axis's tick count is held inside.</summary>
	private const int MinTicks = 2, MaxTicks = 20;

	/// <summary>When the chart last redrew, so it redraws at most once per sample interval.</summary>
	private DateTimeOffset _lastRedrawAt = DateTimeOffset.MinValue;

	/// <summary>The summed revision of the collected series as of the last redraw.</summary>
	private long _drawnRevision = -1;

	/// <summary>The largest grant the last declaration got, so the summary is only re-raised when it changes.</summary>
	private int _grantedSamples = -1;

	/// <summary>
	/// The evaluation bands the chart is drawn from, as of the last redraw.
	/// </summary>
	private IReadOnlyList<ChartBandSpec> _bands = [];

	private readonly List<DrawnSeries> _drawn = [];

	public ObservableCollection<ChartSeriesRowViewModel> Series { get; } = new();

	internal LineChartComponentViewModel(DashboardComponent component, ComponentDescriptor descriptor,
		LineChartProperties properties, ILiveSeriesSource? liveSeries = null, IProcessService? procedures = null)
		: base(component, descriptor)
	{
		_liveSeries = liveSeries;
		_procedures = procedures;
		_properties = properties;
		foreach (var series in properties.Series)
		{
			Series.Add(CreateSeries(series.Address, series.Presentation));
		}

		// Declaring in the constructor gives series buffers before the first live tick; with no
		// address space yet every address is taken.
		AttachSeries();
	}

	protected override void WordsArrived()
	{
		base.WordsArrived();
		// Clearing the held notice before declaring again forces a notice in the new wording to be
		// raised even when its state did not change.
		_retentionNotice = null;
		AttachSeries();
	}

	/// <summary>
	/// Raised when the chart has to be drawn afresh: its presentation or its data changed.
	/// </summary>
	public event EventHandler? ChartChanged;

	/// <summary>How many seconds the chart's window spans.</summary>
	public int WindowSeconds => _properties.WindowSeconds;

	public string WindowSecondsText
	{
		get => _properties.WindowSeconds.ToString(CultureInfo.InvariantCulture);
		set
		{
			// A refused entry re-raises the text so the field shows the stored figure again
			// instead of what was typed.
			if (!NumericField.TryTake(value, MinWindowSeconds, MaxWindowSeconds, out var figure, out var clamped))
			{
				OnPropertyChanged(nameof(WindowSecondsText));
				return;
			}

			// The notice is set or cleared before the equality check, so entering an out-of-range
			// figure that clamps to the current one still says it was pulled back.
			Clamped(clamped ? Say("Chart_WindowTaken", NumericField.Write(MinWindowSeconds), NumericField.Write(MaxWindowSeconds), NumericField.Write(figure)) : null);
			if (figure == _properties.WindowSeconds)
			{
				OnPropertyChanged(nameof(WindowSecondsText));
				return;
			}

			Write(_properties with { WindowSeconds = figure }, nameof(WindowSecondsText));
			OnPropertyChanged(nameof(LoadEstimate));
			// The declared buffer follows the window: a narrower window needs fewer samples and a
			// wider one asks for more, so every series is declared again.
			AttachSeries();
			ChartChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// Whether the chart's window rolls with the clock or draws what is retained.
	/// </summary>
	/// <remarks>
	/// Rolling keeps the edge a fixed width behind <i>now</i> on every redraw.
	/// </remarks>
	public ChartWindowMode WindowMode
	{
		get => _properties.WindowMode;
		set
		{
			if (_properties.WindowMode == value)
			{
				return;
			}

			Write(_properties with { WindowMode = value }, nameof(WindowMode));
			OnPropertyChanged(nameof(RollsTheWindow));
			OnPropertyChanged(nameof(LoadEstimate));
			ChartChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// Whether the chart's span rolls with the clock.
	/// </summary>
	public bool RollsTheWindow => _properties.WindowMode == ChartWindowMode.Rolling;

	public string SampleIntervalText
	{
		get => _properties.SampleIntervalMs.ToString(CultureInfo.InvariantCulture);
		set
		{
			// The cadence is held between 100 ms and one hour.
			if (!NumericField.TryTake(value, 100, 3600000, out var figure, out var clamped))
			{
				OnPropertyChanged(nameof(SampleIntervalText));
				return;
			}

			Clamped(clamped ? Say("Chart_CadenceTaken", NumericField.Write(100), NumericField.Write(3600000), NumericField.Write(figure)) : null);
			if (figure == _properties.SampleIntervalMs)
			{
				OnPropertyChanged(nameof(SampleIntervalText));
				return;
			}

			Write(_properties with { SampleIntervalMs = figure }, nameof(SampleIntervalText));
			// The number of samples each series needs depends on the cadence, so every series
			// is declared again.
			OnPropertyChanged(nameof(LoadEstimate));
			AttachSeries();
			ChartChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// What the buffer is declared as - a fixed number of points or a length of time.
	/// </summary>
	public SampleRetentionMode RetentionMode
	{
		get => _properties.Retention.Mode;
		set
		{
			if (_properties.Retention.Mode == value)
			{
				return;
			}

			WriteRetention(_properties.Retention with { Mode = value });
			OnPropertyChanged(nameof(RetainsDuration));
			OnPropertyChanged(nameof(RetainsSamples));
		}
	}

	/// <summary><see langword="true"/> while the declaration reads <see cref="RetentionSecondsText"/>.</summary>
	public bool RetainsDuration => _properties.Retention.Mode == SampleRetentionMode.Duration;

	/// <summary><see langword="true"/> while the declaration reads <see cref="RetentionSamplesText"/> - the buffer's capacity itself.</summary>
	public bool RetainsSamples => _properties.Retention.Mode == SampleRetentionMode.Samples;

	public string RetentionSecondsText
	{
		get => _properties.Retention.Seconds.ToString(CultureInfo.InvariantCulture);
		set
		{
			// Retention by time is held between 5 seconds and one week.
			if (!NumericField.TryTake(value, 5, 604800, out var figure, out var clamped))
			{
				OnPropertyChanged(nameof(RetentionSecondsText));
				return;
			}

			var notice = clamped ? Say("Chart_RetentionSecondsTaken", NumericField.Write(5), NumericField.Write(604800), NumericField.Write(figure)) : null;
			if (figure == _properties.Retention.Seconds)
			{
				// Pulled back to where it already was.
				Clamped(notice);
				OnPropertyChanged(nameof(RetentionSecondsText));
				return;
			}

			WriteRetention(_properties.Retention with { Seconds = figure }, notice);
		}
	}

	public string RetentionSamplesText
	{
		get => _properties.Retention.Samples.ToString(CultureInfo.InvariantCulture);
		set
		{
			// Two points is the least a chart can join.
			if (!NumericField.TryTake(value, 2, 20000, out var figure, out var clamped))
			{
				OnPropertyChanged(nameof(RetentionSamplesText));
				return;
			}

			// The upper limit is described as the time 20000 samples cover at the current cadence
			// rather than as a bare count.
			var notice = clamped ? Say("Chart_RetentionSamplesTaken", 2, LiveSeriesBudget.Describe(20000, _properties.SampleIntervalMs, Words), NumericField.Write(figure)) : null;
			if (figure == _properties.Retention.Samples)
			{
				Clamped(notice);
				OnPropertyChanged(nameof(RetentionSamplesText));
				return;
			}

			WriteRetention(_properties.Retention with { Samples = figure }, notice);
		}
	}

	/// <summary>What the largest granted buffer covers at the cadence now in force.</summary>
	public string RetentionSummary
	{
		get
		{
			if (_liveSeries is null || Series.Count is 0)
			{
				return Say("Chart_KeepingNothing");
			}

			var granted = Series.Max(s => s.Collected?.GrantedSamples ?? 0);
			return granted <= 0
				? Say("Chart_KeepingNothing")
				: Say("Chart_Keeping", LiveSeriesBudget.Describe(granted, _properties.SampleIntervalMs, Words));
		}
	}

	public string? RetentionNotice => _clampedNotice ?? _retentionNotice;

	public bool HasRetentionNotice => RetentionNotice is not null;

	public string Title
	{
		get => _properties.Chart.Title ?? string.Empty;
		set => WriteChart(_properties.Chart with { Title = Trimmed(value) });
	}

	public ChartSeriesType SeriesType
	{
		get => _properties.Chart.SeriesType;
		set => WriteChart(_properties.Chart with { SeriesType = value });
	}

	public ChartXAxisMode XAxisMode
	{
		get => _properties.Chart.XAxisMode;
		set => WriteChart(_properties.Chart with { XAxisMode = value });
	}

	public string XAxisLabel
	{
		get => _properties.Chart.XAxis.Label ?? string.Empty;
		set => WriteChart(_properties.Chart with { XAxis = _properties.Chart.XAxis with { Label = Trimmed(value) } });
	}

	public string XAxisUnit
	{
		get => _properties.Chart.XAxis.EngineeringUnit ?? string.Empty;
		set => WriteChart(_properties.Chart with { XAxis = _properties.Chart.XAxis with { EngineeringUnit = Trimmed(value) } });
	}

	public string XAxisTicksText
	{
		get => TicksText(_properties.Chart.XAxis.Ticks);
		set => WriteChart(_properties.Chart with { XAxis = _properties.Chart.XAxis with { Ticks = Ticks(value, _properties.Chart.XAxis.Ticks) } });
	}

	public string YAxisLabel
	{
		get => _properties.Chart.PrimaryYAxis.Label ?? string.Empty;
		set => WriteChart(_properties.Chart with { PrimaryYAxis = _properties.Chart.PrimaryYAxis with { Label = Trimmed(value) } });
	}

	public string YAxisUnit
	{
		get => _properties.Chart.PrimaryYAxis.EngineeringUnit ?? string.Empty;
		set => WriteChart(_properties.Chart with { PrimaryYAxis = _properties.Chart.PrimaryYAxis with { EngineeringUnit = Trimmed(value) } });
	}

	public string YAxisTicksText
	{
		get => TicksText(_properties.Chart.PrimaryYAxis.Ticks);
		set => WriteChart(_properties.Chart with { PrimaryYAxis = _properties.Chart.PrimaryYAxis with { Ticks = Ticks(value, _properties.Chart.PrimaryYAxis.Ticks) } });
	}

	public string YAxisMinText
	{
		get => NumericField.Bound(_properties.Chart.PrimaryYAxis.Min);
		set => WriteChart(_properties.Chart with { PrimaryYAxis = _properties.Chart.PrimaryYAxis with { Min = Bound(value, _properties.Chart.PrimaryYAxis.Min) } });
	}

	public string YAxisMaxText
	{
		get => NumericField.Bound(_properties.Chart.PrimaryYAxis.Max);
		set => WriteChart(_properties.Chart with { PrimaryYAxis = _properties.Chart.PrimaryYAxis with { Max = Bound(value, _properties.Chart.PrimaryYAxis.Max) } });
	}

	public ChartAxisSide YAxisSide
	{
		get => _properties.Chart.PrimaryYAxis.Side ?? default;
		set => WriteChart(_properties.Chart with { PrimaryYAxis = _properties.Chart.PrimaryYAxis with { Side = value } });
	}

	/// <summary>
	/// Whether the chart carries a right-hand axis at all.
	/// </summary>
	/// <remarks>
	/// Switching it off does not leave series pointing at an axis that is no longer drawn:
	/// each is moved back onto <see cref="ChartYAxisSide.Primary"/>.
	/// </remarks>
	public bool HasSecondaryAxis
	{
		get => _properties.Chart.SecondaryYAxis is not null;
		set
		{
			if (value == HasSecondaryAxis)
			{
				return;
			}

			// Turning the axis on always starts it from a default presentation; earlier settings
			// are not kept once it was switched off.
			WriteChart(_properties.Chart with { SecondaryYAxis = value ? new ChartAxisPresentation() : null });
			if (!value)
			{
				// The secondary axis is written first, then series on it are moved; each move goes
				// through the row's edit callback.
				foreach (var series in Series.Where(row => row.Axis is ChartYAxisSide.Secondary))
				{
					series.Axis = ChartYAxisSide.Primary;
				}
			}
			OnPropertyChanged(nameof(SecondaryYAxisLabel));
			OnPropertyChanged(nameof(SecondaryYAxisUnit));
			OnPropertyChanged(nameof(SecondaryYAxisSide));
		}
	}

	public string SecondaryYAxisLabel
	{
		get => _properties.Chart.SecondaryYAxis?.Label ?? string.Empty;
		set => WriteSecondary(axis => axis with { Label = Trimmed(value) });
	}

	public string SecondaryYAxisUnit
	{
		get => _properties.Chart.SecondaryYAxis?.EngineeringUnit ?? string.Empty;
		set => WriteSecondary(axis => axis with { EngineeringUnit = Trimmed(value) });
	}

	public string SecondaryYAxisMinText
	{
		get => NumericField.Bound(_properties.Chart.SecondaryYAxis?.Min);
		set => WriteSecondary(axis => axis with { Min = Bound(value, axis.Min) });
	}

	public string SecondaryYAxisMaxText
	{
		get => NumericField.Bound(_properties.Chart.SecondaryYAxis?.Max);
		set => WriteSecondary(axis => axis with { Max = Bound(value, axis.Max) });
	}

	public ChartAxisSide SecondaryYAxisSide
	{
		get => _properties.Chart.SecondaryYAxis?.Side ?? ChartAxisSide.Right;
		set => WriteSecondary(axis => axis with { Side = value });
	}

	/// <summary>
	/// The subplots below the primary plot, in order.
	/// </summary>
	public IReadOnlyList<ChartPlotPresentation> LowerPlots => _properties.Chart.LowerPlots;

	/// <summary>How many plots the chart draws, the primary one included.</summary>
	public int PlotCount => _properties.Chart.LowerPlots.Count + 1;

	/// <summary>Whether there is anywhere for a series to stand but the primary plot.</summary>
	public bool IsStacked => _properties.Chart.LowerPlots.Count > 0;

	/// <summary>Whether another plot fits.</summary>
	public bool CanAddPlot => PlotCount < MaxPlots;

	/// <summary>One entry per plot, the primary one included, for a listing to bind against.</summary>
	public IReadOnlyList<int> Plots => Enumerable.Range(0, PlotCount).ToList();

	/// <summary>A plot's name as the editor lists it, counted from one.</summary>
	public string PlotName(int plot) => Say("Chart_PlotName", plot + 1);

	/// <summary>
	/// Adds an empty plot below the ones there are.
	/// </summary>
	public void AddPlot()
	{
		if (!CanAddPlot)
		{
			return;
		}

		var plots = _properties.Chart.LowerPlots;
		var grown = new ChartPlotPresentation[plots.Count + 1];
		var at = 0;
		foreach (var existing in plots)
		{
			grown[at++] = existing;
		}

		grown[at] = new ChartPlotPresentation();
		WritePlots([..grown]);
	}

	/// <summary>
	/// Takes a plot away, sending the series that stood on it to the primary plot and
	/// closing the gap so no series is left pointing past the end of the plots there are.
	/// </summary>
	public void RemovePlot(int index)
	{
		if (PlotAt(index) is null)
		{
			return;
		}

		SyncPlotKeys();
		// Keys are synced before removal so the key list lines up with the plots; removing the
		// same index from both keeps every other plot's key with its plot.
		_plotKeys.RemoveAt(index);
		var plots = _properties.Chart.LowerPlots.ToList();
		plots.RemoveAt(index);
		WritePlots(plots);
		// Series plot numbers count the primary plot as 0, so lower plot index i is plot i + 1.
		var removed = index + 1;
		foreach (var series in Series)
		{
			if (series.Plot == removed)
			{
				series.Plot = 0;
			}
			else if (series.Plot > removed)
			{
				// Series on plots below the removed one move up by one, so no series points past
				// the last plot.
				series.Plot--;
			}
		}
	}

	public string PlotLabel(int index) => PlotAt(index)?.YAxis.Label ?? string.Empty;

	public void SetPlotLabel(int index, string value) =>
		EditPlot(index, plot => plot with { YAxis = plot.YAxis with { Label = Trimmed(value) } });

	public string PlotUnit(int index) => PlotAt(index)?.YAxis.EngineeringUnit ?? string.Empty;

	public void SetPlotUnit(int index, string value) =>
		EditPlot(index, plot => plot with { YAxis = plot.YAxis with { EngineeringUnit = Trimmed(value) } });

	public string PlotTicksText(int index) => TicksText(PlotAt(index)?.YAxis.Ticks ?? 0);

	public void SetPlotTicksText(int index, string value) =>
		EditPlot(index, plot => plot with { YAxis = plot.YAxis with { Ticks = Ticks(value, plot.YAxis.Ticks) } });

	public string PlotMinText(int index) => NumericField.Bound(PlotAt(index)?.YAxis.Min);

	public void SetPlotMinText(int index, string value) =>
		EditPlot(index, plot => plot with { YAxis = plot.YAxis with { Min = Bound(value, plot.YAxis.Min) } });

	public string PlotMaxText(int index) => NumericField.Bound(PlotAt(index)?.YAxis.Max);

	public void SetPlotMaxText(int index, string value) =>
		EditPlot(index, plot => plot with { YAxis = plot.YAxis with { Max = Bound(value, plot.YAxis.Max) } });

	public ChartAxisSide PlotSide(int index) => PlotAt(index)?.YAxis.Side ?? default;

	public void SetPlotSide(int index, ChartAxisSide value) =>
		EditPlot(index, plot => plot with { YAxis = plot.YAxis with { Side = value } });

	public string PlotHeightText(int index) => (PlotAt(index)?.Height ?? 1).ToString("0.###", CultureInfo.InvariantCulture);

	public void SetPlotHeightText(int index, string value)
	{
		// A plot far below a quarter of the primary plot is a ribbon nothing can be read on;
		// the editor holds the share inside its limits.
		if (!NumericField.TryTake(value, MinPlotHeight, MaxPlotHeight, out var height))
		{
			// A refused entry raises the plot list again so the field falls back to the stored
			// height.
			OnPropertyChanged(nameof(LowerPlots));
			return;
		}

		// Text that parses to a different figure than the one taken was pulled inside the limits,
		// and the notice is shown; text taken as given clears it.
		var written = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var figure) && figure != height;
		Clamped(written ? Say("Chart_PlotHeightTaken", Share(MinPlotHeight), Share(MaxPlotHeight), Share(height)) : null);
		EditPlot(index, plot => plot with { Height = height });
	}

	// A plot's height is a share of the primary one and renders with the station's decimal separator.
	private string Share(double height) => StationDecimal.Write(height, "0.###", StationDecimal.Of(Localization));
	// Every editor below checks the index first: one that is negative or past the end changes nothing.

	private void EditPlot(int index, Func<ChartPlotPresentation, ChartPlotPresentation> edit)
	{
		if (PlotAt(index) is not { } plot)
		{
			return;
		}

		var plots = _properties.Chart.LowerPlots.ToList();
		plots[index] = edit(plot);
		WritePlots(plots);
	}

	private void WritePlots(IReadOnlyList<ChartPlotPresentation> plots)
	{
		WriteChart(_properties.Chart with { LowerPlots = plots }, nameof(LowerPlots));
		OnPropertyChanged(nameof(PlotCount));
		OnPropertyChanged(nameof(IsStacked));
		OnPropertyChanged(nameof(CanAddPlot));
		OnPropertyChanged(nameof(Plots));
	}

	/// <summary>
	/// A negative index or one past the last lower plot gives null, which every plot accessor and
	/// editor treats as "no plot".
	/// </summary>
	private ChartPlotPresentation? PlotAt(int index) => index >= 0 && index < _properties.Chart.LowerPlots.Count ? _properties.Chart.LowerPlots[index] : null;
	private readonly List<object> _plotKeys = []; // One key per lower plot, in plot order; a key stays with its plot while plots are removed around it.

	/// <summary>The key the listing marks a plot with - the same one for as long as that plot stays.</summary>
	public object? PlotKey(int index)
	{
		SyncPlotKeys();
		return index >= 0 && index < _plotKeys.Count ? _plotKeys[index] : null;
	}

	private void SyncPlotKeys()
	{
		var count = _properties.Chart.LowerPlots.Count;
		while (_plotKeys.Count < count)
		{
			// Each key is a new plain object, so keys are told apart by reference only.
			_plotKeys.Add(new());
		}

		if (_plotKeys.Count > count)
		{
			_plotKeys.RemoveRange(count, _plotKeys.Count - count);
		}
	}

	public ChartLegendPlacement Legend
	{
		get => _properties.Chart.Legend;
		set => WriteChart(_properties.Chart with { Legend = value });
	}

	public ChartZoomMode Zoom
	{
		get => _properties.Chart.Zoom;
		set => WriteChart(_properties.Chart with { Zoom = value });
	}

	/// <summary>
	/// Whether the chart draws the condition a bound evaluation procedure reaches for.
	/// </summary>
	/// <remarks>
	/// Setting this clears the cached bands; the next live tick reads them afresh.
	/// </remarks>
	public bool ShowEvaluationBands
	{
		get => _properties.ShowEvaluationBands;
		set
		{
			if (_properties.ShowEvaluationBands == value)
			{
				return;
			}

			Write(_properties with { ShowEvaluationBands = value }, nameof(ShowEvaluationBands));
			// The cached bands are dropped at once so a chart that stops showing them does not
			// draw the last ones until the next tick.
			_bands = [];
			ChartChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// Why the evaluation bands cannot be drawn for the series shown, or <see langword="null"/> when they can.
	/// </summary>
	public string? EvaluationBandsNotice =>
		LiveEvaluationBands.Unavailable(_procedures, SeriesAddresses(), Words);

	public bool HasEvaluationBandsNotice => EvaluationBandsNotice is not null;

	/// <summary>
	/// The addresses of the series that are shown on the chart.
	/// </summary>
	private IEnumerable<LogicAddress> SeriesAddresses() =>
		Series.Where(row => row.Visible).Select(row => row.ParsedAddress);

	/// <summary>
	/// How the series' points are drawn.
	/// </summary>
	public ChartDrawing Drawing
	{
		get => _properties.Drawing;
		set
		{
			if (_properties.Drawing == value)
			{
				return;
			}

			Write(_properties with { Drawing = value }, nameof(Drawing));
			OnPropertyChanged(nameof(LoadEstimate));
			ChartChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>What this configuration costs the station - the series it draws, how many points each keeps and draws, and how they are drawn.</summary>
	public ChartLoadEstimate LoadEstimate
	{
		get
		{
			var cadence = LiveSeriesBudget.Cadence(_properties.SampleIntervalMs);
			// The most the declaration asks of a series.
			var keeps = Math.Min(LiveSeriesBudget.Demand(_properties.Retention, _properties.WindowSeconds, cadence), 20000);
			// A rolling chart draws only what its window spans; a retaining chart draws everything it keeps.
			var drawn = _properties.WindowMode == ChartWindowMode.Retained ? keeps : LiveSeriesBudget.Demand(null, _properties.WindowSeconds, cadence);

			// Only series naming an address count; the 60000 passed alongside is forwarded
			// unchanged to the estimate.
			return ChartLoadEstimate.For(_properties.Drawing, Series.Count(row => !string.IsNullOrWhiteSpace(row.Address)), keeps, drawn, 60000, Words);
		}
	}

	/// <summary>Every tool this chart can carry.</summary>
	public static ChartTool OfferedTools => ChartTool.AreaZoom | ChartTool.ResetZoom | ChartTool.ManualScale | ChartTool.SavePng
		| ChartTool.CopyPng | ChartTool.SeriesVisibility | ChartTool.Tooltip | ChartTool.Fullscreen | ChartTool.WindowStatistics
		| ChartTool.ReferenceLines;

	/// <summary>The tools the operator put on this chart.</summary>
	/// <remarks>Clamped to <see cref="OfferedTools"/> so the model never carries a tool it cannot draw.</remarks>
	public ChartTool Toolbox
	{
		get => _properties.Toolbox & OfferedTools;
		set
		{
			var carried = value & OfferedTools;
			// Only the carried tools are compared and stored, so a value holding tools outside the
			// offered set writes nothing new when the rest match.
			if (_properties.Toolbox == carried)
			{
				return;
			}

			Write(_properties with { Toolbox = carried }, nameof(Toolbox));
		}
	}

	/// <summary>The tools the chart honours: the zoom tools drop out while the chart does not zoom.</summary>
	public ChartTool HonouredTools => Zoom is not ChartZoomMode.None
		? OfferedTools
		: OfferedTools & ~(ChartTool.AreaZoom | ChartTool.ResetZoom);

	/// <summary>The tools the chart carries on a surface honouring <see cref="HonouredTools"/>.</summary>
	/// <remarks>The chart's own record of them is <see cref="Toolbox"/> and still holds every tool - flipping <see cref="Zoom"/> back restores what was set.</remarks>
	public ChartTool ToolboxOnScreen => Toolbox & HonouredTools;

	public void AddSeries()
	{
		Series.Add(CreateSeries(string.Empty));
		PersistSeries();
	}

	public void RemoveSeries(ChartSeriesRowViewModel? series)
	{
		if (series is null || !Series.Remove(series))
		{
			return;
		}

		PersistSeries();
	}

	private ChartSeriesRowViewModel CreateSeries(string address, ChartSeriesPresentation? presentation = null) =>
		new(address, presentation) { Edited = PersistSeries };

	/// <summary>
	/// Declares a buffer for every series that names an address, and raises the retention
	/// notice and summary when what was granted changed.
	/// </summary>
	private void AttachSeries()
	{
		if (_liveSeries is null)
		{
			return;
		}

		string? notice = null;
		var granted = 0;
		foreach (var series in Series)
		{
			// A series that names no address collects nothing.
			if (!IsBound(series.Address))
			{
				series.Collected = null;
				continue;
			}

			// An address the address space does not resolve is not declared, unless it already holds a grant.
			if (series.Collected is null && !ResolvesLocally(series))
			{
				continue;
			}

			var grant = _liveSeries.Declare(LiveSeriesDeclarations.From(Component.Id, series.Address, _properties));
			series.Collected = grant;
			// Grants from several series are folded to the largest, which is what the summary
			// reports.
			granted = Math.Max(granted, grant.GrantedSamples);
			// Only the first series' notice is kept; later ones are ignored.
			notice ??= grant.Notice(Words);
		}

		// The notice and summary are raised only when they changed, because this runs on every
		// live tick.
		if (notice != _retentionNotice)
		{
			_retentionNotice = notice;
			OnPropertyChanged(nameof(RetentionNotice));
			OnPropertyChanged(nameof(HasRetentionNotice));
		}

		if (granted != _grantedSamples)
		{
			_grantedSamples = granted;
			OnPropertyChanged(nameof(RetentionSummary));
		}
	}

	/// <summary>
	/// Whether the address space resolves the series' address; with no address space yet every
	/// address is taken.
	/// </summary>
	private bool ResolvesLocally(ChartSeriesRowViewModel series) =>
		_addressSpace is not { } space
		|| series.ParsedAddress is { } address && space.Resolve(address) is not null;

	/// <summary>
	/// Holds <paramref name="notice"/> as the clamping notice, raising the change only when it differs.
	/// <see langword="null"/> clears it.
	/// </summary>
	private void Clamped(string? notice)
	{
		if (_clampedNotice == notice)
		{
			return;
		}

		_clampedNotice = notice;
		OnPropertyChanged(nameof(RetentionNotice));
		OnPropertyChanged(nameof(HasRetentionNotice));
	}

	/// <summary>
	/// Writes the retention, holding <paramref name="clamped"/> as the clamping notice, and declares
	/// every series again.
	/// </summary>
	private void WriteRetention(SampleRetention retention, string? clamped = null)
	{
		Clamped(clamped);
		_properties = _properties with { Retention = retention };
		OnPropertyChanged(nameof(RetentionMode));
		OnPropertyChanged(nameof(RetentionSecondsText));
		OnPropertyChanged(nameof(RetentionSamplesText));
		OnPropertyChanged(nameof(LoadEstimate));
		// The retention is persisted before declaring again, so the stored properties already hold
		// what the series are declared with.
		PersistProperties(ComponentCatalog.Serialize(_properties));
		AttachSeries();
	}

	private void PersistSeries()
	{
		// The stored series are rebuilt from the rows in their current order, so row order is the
		// saved order.
		_properties = _properties with
		{
			Series = [.. Series.Select(row => new LineChartSeries { Address = row.Address, Presentation = row.Presentation })],
		};
		PersistProperties(ComponentCatalog.Serialize(_properties));
		OnPropertyChanged(nameof(LoadEstimate));
		AttachSeries();
		ChartChanged?.Invoke(this, EventArgs.Empty);
	}

	private void WriteChart(ChartPresentation chart, [CallerMemberName] string? name = null)
	{
		// An unchanged presentation writes, raises and persists nothing, so the setters above can
		// call this on every keystroke.
		if (_properties.Chart == chart)
		{
			return;
		}

		_properties = _properties with { Chart = chart };
		OnPropertyChanged(name);
		PersistProperties(ComponentCatalog.Serialize(_properties));
		ChartChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Writes <paramref name="edit"/> over the right-hand axis - and over nothing where that axis is not drawn at all.</summary>
	private void WriteSecondary(Func<ChartAxisPresentation, ChartAxisPresentation> edit, [CallerMemberName] string? name = null)
	{
		if (_properties.Chart.SecondaryYAxis is not { } axis)
		{
			return;
		}

		WriteChart(_properties.Chart with { SecondaryYAxis = edit(axis) }, name);
	}

	private void Write(LineChartProperties properties, [CallerMemberName] string? name = null)
	{
		_properties = properties;
		OnPropertyChanged(name);
		PersistProperties(ComponentCatalog.Serialize(_properties));
	}

	private static string? Trimmed(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

	private static string TicksText(int ticks) => ticks > 0 ? ticks.ToString(CultureInfo.InvariantCulture) : string.Empty;

	/// <summary>
	/// An empty field stores 0, which TicksText shows as empty; text that is not a tick count
	/// within 2 to 20 leaves the current count.
	/// </summary>
	private static int Ticks(string text, int current) => NumericField.TryTakeOptional(text, MinTicks, MaxTicks, out var ticks, out _) ? ticks ?? default : current;

	/// <summary>
	/// Text that cannot be taken as a bound leaves the current bound.
	/// </summary>
	private static double? Bound(string? text, double? current) => NumericField.TryTakeOptional(text, out var bound) ? bound : current;

	/// <summary>
	/// Projects the chart's presentation onto live sample data - one chart for the component,
	/// rebuilt on every redraw.
	/// </summary>
	public ChartSpec BuildChartSpec()
	{
		// Without a live source the wall clock stands in for now.
		var now = _liveSeries?.Now ?? DateTimeOffset.Now;
		// Milliseconds divided by 1000d keep the fraction, so now is in seconds with millisecond
		// precision.
		var nowSeconds = now.ToUnixTimeMilliseconds() / 1000d;
		var mode = _properties.Chart.XAxisMode;
		var rolling = _properties.WindowMode == ChartWindowMode.Rolling;
		// Both of these ask only about the rolling mode's fixed-width slide - the retained
		// mode draws what it keeps, whatever that spans, so there is nothing to slide.
		var followsNow = mode is ChartXAxisMode.AbsoluteTime or ChartXAxisMode.SampleCount
			&& rolling;

		// Absolute time and sample count roll by reading only what came since the left edge;
		// relative time rolls through its axis limits instead.
		double? since = followsNow ? nowSeconds - _properties.WindowSeconds : null;

		var series = new List<ChartSeriesSpec>(Series.Count);
		for (var index = 0; index < Series.Count; index++)
		{
			var row = Series[index];
			var drawn = Read(index, row, since);
			series.Add(row.Presentation.ApplyTo(new ChartSeriesSpec
			{
				// The index, the address and the cadence, so a change to any of them reads as a new series.
				Id = $"{index}:{row.Address}@{_properties.SampleIntervalMs}",
				Label = string.IsNullOrWhiteSpace(row.Address) ? UnsetNames.Unset(Vocabulary) : row.Address,
				Xs = ProjectX(drawn, nowSeconds, mode),
				Ys = drawn.Reading.Ys,
			}));
		}

		// A series removed drops the scratch it drew from, so it is not carried - still
		// referenced - into whatever the application keeps longer than the model.
		if (_drawn.Count > Series.Count)
		{
			_drawn.RemoveRange(Series.Count, _drawn.Count - Series.Count);
		}

		// A rolling relative-time axis leaves a small headroom past now, so the newest samples
		// are drawn just shy of the plot's right edge rather than on it.
		var headroom = _properties.WindowSeconds * 0.04;
		var relative = rolling && mode is ChartXAxisMode.RelativeTime;
		return _properties.Chart.ApplyTo(new ChartSpec
		{
			XAxis = new ChartXAxisSpec
			{
				Limits = relative ? (-_properties.WindowSeconds, headroom) : null,
				MaxIsHeadroom = relative,
				FollowsWithHeadroom = followsNow && mode is ChartXAxisMode.AbsoluteTime,
			},

			Series = series,
			Bands = _bands,
		});
	}

	/// <summary>The buffer a series draws from, snapshotted again only when the buffer, its revision or the window's left edge moved.</summary>
	private DrawnSeries Read(int index, ChartSeriesRowViewModel row, double? since)
	{
		// Scratch entries are grown on demand up to the series index; entries past the series
		// count are trimmed in BuildChartSpec.
		while (_drawn.Count <= index)
		{
			_drawn.Add(new());
		}

		var drawn = _drawn[index];
		// The live buffer, or nothing for a series that collects nothing.
		var live = row.Collected?.Series;
		// Minus one stands for "no buffer", matching the scratch's starting revision so an
		// uncollected series is not snapshotted on every redraw.
		var revision = live?.Revision ?? -1;
		// The snapshot is kept only while the same buffer object, the same revision and the same
		// left edge all hold; a new grant with an equal revision still reads afresh because the
		// buffer reference differs.
		if (ReferenceEquals(drawn.Buffer, live) && drawn.Revision == revision && drawn.Since == since)
		{
			return drawn;
		}

		drawn.Buffer = live;
		drawn.Revision = revision;
		drawn.Since = since;
		drawn.Reading = row.Snapshot(since);
		return drawn;
	}

	// Each series' own scratch: the buffer it was last drawn against with the revision that
	// buffer read at, so a redraw finds a series that has not moved and keeps it back rather
	// than snapshotting it again.
	private sealed class DrawnSeries
	{
		public LiveSeries? Buffer { get; set; }
		public double? Since { get; set; }
		public long Revision { get; set; } = -1;

		public LiveSeriesSnapshot Reading { get; set; } = LiveSeriesSnapshot.Empty;
		public double[] Projection { get; set; } = [];
	}

	/// <summary>
	/// The x value a series is drawn at for one redraw, shaped by the chart's axis mode.
	/// </summary>
	/// <remarks>
	/// Re-projected on every redraw, since relative time moves with now even when the samples do not.
	/// </remarks>
	private static IReadOnlyList<double> ProjectX(DrawnSeries drawn, double nowSeconds, ChartXAxisMode mode)
	{
		var times = drawn.Reading.Xs;

		// The projection buffer is reused when its length still matches: its contents are
		// fully rewritten on this redraw, so nothing carries over beyond its length.
		if (drawn.Projection.Length != times.Count)
		{
			drawn.Projection = new double[times.Count];
		}

		var projected = drawn.Projection;
		for (var at = 0; at < projected.Length; at++)
		{
			projected[at] = mode switch
			{
				ChartXAxisMode.AbsoluteTime => DateTimeOffset.FromUnixTimeMilliseconds((long)(times[at] * 1000)).LocalDateTime.ToOADate(),
				ChartXAxisMode.SampleCount => at,
				_ => times[at] - nowSeconds,
			};
		}

		return projected;
	}

	public override void UpdateLive(ILogicAddressSpace addressSpace, DateTimeOffset now)
	{
		_addressSpace = addressSpace;
		// Series are declared again on every tick, before the interval check, so a series whose
		// address only now resolves gets its buffer without waiting for a redraw.
		AttachSeries();

		// At most one redraw per sample interval.
		if ((now - _lastRedrawAt).TotalMilliseconds < _properties.SampleIntervalMs)
		{
			return;
		}
		// The stamp is taken before the change check, so a tick that finds nothing new still uses
		// up this interval.
		_lastRedrawAt = now;

		// Bands are read only when the chart shows them.
		var bands = ShowEvaluationBands
			? LiveEvaluationBands.For(_procedures, addressSpace, SeriesAddresses())
			: [];

		// The summed revision moves whenever any collected series took a sample.
		var drawnRevision = CollectedRevision();
		// A redraw is raised only when the summed revision moved or the bands differ item by item;
		// a tick that brings neither leaves the chart as it was, even after the interval elapsed.
		var changed = drawnRevision != _drawnRevision || !bands.SequenceEqual(_bands);
		_drawnRevision = drawnRevision;
		_bands = bands;

		// A shown series that fails to read marks the component's health.
		ReportBadReading(Series.Any(row => row.Visible && row.FailsToRead(addressSpace)));

		if (!changed)
		{
			return;
		}

		ChartChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>The sum of the collected series' revisions; each only grows, so any new sample moves the sum.</summary>
	private long CollectedRevision()
	{
		var total = 0L;
		foreach (var row in Series)
		{
			// A series that collects nothing adds nothing to the sum; the sum only stays
			// comparable while the same series keep their grants.
			if (row.Collected is { Series.Revision: var revision })
			{
				total += revision;
			}
		}

		return total;
	}

	public static IReadOnlyList<ChartSeriesType> SeriesTypes { get; } = Enum.GetValues<ChartSeriesType>();
	public static IReadOnlyList<ChartXAxisMode> XAxisModes { get; } = [.. Enum.GetValues<ChartXAxisMode>().Distinct()];
	public static IReadOnlyList<ChartLegendPlacement> LegendPlacements { get; } = [.. Enum.GetValues<ChartLegendPlacement>().Distinct()];
	public static IReadOnlyList<ChartZoomMode> ZoomModes { get; } = [.. Enum.GetValues<ChartZoomMode>().Distinct()];
	public static IReadOnlyList<ChartAxisSide> AxisSides { get; } = Enum.GetValues<ChartAxisSide>();
	public static IReadOnlyList<ChartWindowMode> WindowModes { get; } = Enum.GetValues<ChartWindowMode>();
	public static IReadOnlyList<SampleRetentionMode> RetentionModes { get; } = Enum.GetValues<SampleRetentionMode>();
}
