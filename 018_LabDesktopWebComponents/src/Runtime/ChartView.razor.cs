using System.Linq;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Charting;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>
/// Renders a host's <see cref="IChartSource"/> as an Apache ECharts graph.
/// </summary>
public class ChartView : ComponentBase, IAsyncDisposable
{
    [Inject] private IStringLocalizer<DashboardStrings> Words { get; set; } = default!;
    [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.DashboardStrings> L { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IRenderedTheme Theme { get; set; } = default!;
    [Inject] private ILocalizationService Localization { get; set; } = default!;

    [Parameter] [EditorRequired] public IChartSource Source { get; set; } = default!;

    [Parameter] public string? DetachUrl { get; set; }

    [Parameter] public string? Notice { get; set; }

    [Parameter] public ChartTool Tools { get; set; } = Enum.GetValues<ChartTool>().Aggregate(ChartTool.None, (all, tool) => all | tool);

    [Parameter] public ChartDrawing Drawing { get; set; } = ChartDrawing.Default;

    private const int RangeSettleMs = 120;

    /// <summary>
    ///     The decisions of the last measured frame: the state mark and the owner's detail subset. They are
    ///     reduced once when the frame is measured, then reused as-is by every repaint until the next one.
    /// </summary>
    private ChartReduction _reduction = ChartReducer.Reduce(new ChartSpec(), null, ChartDrawing.Default);

    /// <summary>
    ///     What the browser holds: series identity to the fingerprint of the spec last handed to it, and the
    ///     decorations last drawn. The partial push and the full-copy decision both read it, never a static
    ///     series count.
    /// </summary>
    private readonly Dictionary<string, long> _pushed = new(StringComparer.Ordinal);
    private IReadOnlyList<ChartMarkerSpec> _pushedMarkers = [];
    private IReadOnlyList<ChartBandSpec> _pushedBands = [];
    private ElementReference _chart;
    private EventHandler? _handler;
    private IChartSource? _subscribed;
    private DotNetObjectReference<ChartView>? _self;
    private string _structure = "";
    private string? _title;
    private bool _mounted;
    private bool _journaled;
    private ChartVisibleRange? _range;
    private ChartDrawing? _appliedDrawing;
    private ChartTool? _appliedTools;
    private ChartScalePin _pin = ChartScalePin.Free;
    private ChartReferenceSet _references = ChartReferenceSet.Empty;
    private ChartWindowStatistics _statistics = ChartWindowStatistics.Empty;
    private ChartLocale? _pushedLocale;
    private bool _pushedAnimate;
    private ChartNavigatorShipment? _shipped;
    private ChartXAxisMode _xAxisMode;
    private bool _pinnedFrameIsEmpty;
    private bool _dark;

    /// <summary>
    ///     The unframed spec of the last refresh while the statistics readout is open, null while it is shut.
    ///     It is what the frame is moved over to measure, so a pan hands the counters to the new window
    ///     without a rebuild; only a change of the held spec rebuilds it.
    /// </summary>
    private ChartSpec? _framed;

    /// <summary>The last explicit toggle of the statistics readout; a newly measured window never opens it.</summary>
    private bool _statisticsOpen;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "chart-wrap");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "cmp-chart");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "echart");
        builder.AddElementReferenceCapture(6, value => _chart = value);
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(_title))
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "chart-title-line");
            builder.AddAttribute(9, "title", _title);
            builder.AddAttribute(10, "aria-hidden", "true");
            builder.CloseElement();
        }
        if (Drawing.ShowStateIndicator)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "chart-mode");
            builder.AddAttribute(13, "role", "status");
            builder.AddAttribute(14, "title", _reduction.StateDetail(Words));
            builder.AddContent(15, _reduction.State(Words));
            builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(Notice))
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "cmp-cap-note");
            builder.AddAttribute(18, "role", "status");
            builder.AddAttribute(19, "title", Notice);
            builder.AddContent(20, Notice);
            builder.CloseElement();
        }
        if (_pinnedFrameIsEmpty)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "cmp-cap-note");
            builder.AddAttribute(23, "role", "status");
            builder.AddAttribute(24, "title", EmptyFrameNote);
            builder.AddContent(25, EmptyFrameNote);
            builder.CloseElement();
        }
        builder.CloseElement();
        if (Tools != ChartTool.None)
        {
            builder.OpenComponent<ChartToolbar>(26);
            builder.AddComponentParameter(27, "Title", _title);
            builder.AddComponentParameter(28, "DetachUrl", DetachUrl);
            builder.AddComponentParameter(29, "Tools", Tools);
            builder.AddComponentParameter(30, "XAxisMode", _xAxisMode);
            builder.AddComponentParameter(31, "Pin", _pin);
            builder.AddComponentParameter(32, "PinChanged",
                EventCallback.Factory.Create<ChartScalePin>(this, OnPinnedAsync));
            builder.AddComponentParameter(33, "Statistics", _statistics);
            builder.AddComponentParameter(34, "StatisticsOpenChanged",
                EventCallback.Factory.Create<bool>(this, OnStatisticsOpenAsync));
            builder.AddComponentParameter(35, "References", _references);
            builder.AddComponentParameter(36, "ReferencesChanged",
                EventCallback.Factory.Create<ChartReferenceSet>(this, OnReferencesAsync));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    /// <summary>
    ///     What stands in the frame when neither a pin nor the window sampled a single record, resolved
    ///     from the dictionary rather than filed against the fixed interface.
    /// </summary>
    private string EmptyFrameNote => L["Chart_EmptyPinnedFrame"];

    protected override void OnInitialized()
    {
        _structure = StructureKey(Spec());
        // The first render captures the theme here so that the first theme toggle compares against
        // it and rebuilds the colours.
        _dark = Dark;
        // One handler serves both the source and the theme; it marshals onto the renderer's
        // context with InvokeAsync, because either event can be raised off that context.
        _handler = (_, _) => InvokeAsync(OnChangedAsync);
        // The subscribed source is held apart from the Source parameter so a later swap or the
        // disposal can unsubscribe the instance that was actually subscribed, not whichever one is
        // bound at that moment.
        _subscribed = Source;
        Source.ChartChanged += _handler;
        Theme.Changed += _handler;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                await Theme.SyncAsync();
                var spec = Spec();
                await JS.InvokeVoidAsync("fentatiaChart.init", _chart,
                    Json(spec, null));
                // The shipment taken at init is the navigator state the browser now holds; the
                // first later change compares its key against this one.
                _shipped = EChartsOptionBuilder.NavigatorShipment(spec, Dark);
                Remember(spec);
                //    Safari sizing before the first touch. Elements born under a zoomed root get no reliable
                //    ResizeObserver tick, so the init fit could land on unsettled geometry and leave the caps
                //    on a zero-size draw that only a later signal redrew.
                await JS.InvokeVoidAsync("fentatiaChartFit.fit");
                // The reference is created only after init succeeded, so a failed init leaves
                // nothing for the disposal to release but a null.
                _self = DotNetObjectReference.Create(this);
                await JS.InvokeVoidAsync("fentatiaChartRange.watch", _chart,
                    _self, nameof(VisibleRangeChangedAsync), RangeSettleMs);
                // Set last: any failure above leaves the view unmounted, so parameter changes
                // never push to a chart that was never drawn.
                _mounted = true;
            }
            catch (JSException failure)
            {
                Journal(failure, "fentatiaChart.init", "the chart stays empty");
            }
            catch (JSDisconnectedException)
            {
                //    Benign: the viewer navigated away before the asset call landed.
            }
            catch (TaskCanceledException)
            {
                //    Benign: the 10-second JS invocation timeout during a navigation race.
            }
            catch (InvalidOperationException)
            {
                //    The circuit was disposed within the same navigation race.
            }
        }
    }

    /// <summary>
    ///     A failed client call is the one case that cannot travel back as an exception, because it is the
    ///     thing that failed. It is journalled once per circuit, naming the call and what the viewer sees,
    ///     rather than surfacing later as a throw on a detached circuit - the nearest hop of a chain that
    ///     otherwise starts in silence.
    /// </summary>
    private void Journal(JSException failure, string call, string consequence)
    {
        // Only the first failure per view is logged; later failures are dropped even when they
        // name another call.
        if (_journaled)
        {
            return;
        }
        _journaled = true;
        AppLog.For(LogSource.Web, "Web chart").Warning(failure,
            "The browser did not answer '{Call}'; {Consequence}.", call, consequence);
    }

    /// <summary>
    ///     True while the rendered theme is dark, so a toggle rebuilds the chart's colours too.
    /// </summary>
    private bool Dark => Theme.IsDark;

    /// <summary>Serialises a spec to the client builder, threading the drawn toolbox tools.</summary>
    /// <remarks>
    ///     <paramref name="held"/> is the navigator shipment the browser already holds, or null.
    /// </remarks>
    private string Json(ChartSpec spec, ChartNavigatorShipment? held) => EChartsOptionBuilder.BuildOptionJson(
        spec, Dark, ChartLocale.From(Localization), Drawing.ShowStateIndicator, held, DrawnTools);

    /// <summary>
    ///     The drawings actually handed to the ECharts toolbox. The slider's zoom is folded into the same
    ///     <see cref="ChartTool.AreaZoom"/> flag as each driven host's own brush, so the flag alone cannot
    ///     tell them apart; without a detach target the zoom tool is left out.
    /// </summary>
    private ChartTool DrawnTools =>
        !string.IsNullOrEmpty(DetachUrl) ? Tools : Tools & ~ChartTool.AreaZoom;

    /// <summary>
    ///     The spec as presented: the source's spec, pinned, with its references and reduced to the visible
    ///     window; see <see cref="ChartReducer"/>. It also records the title line, the axis mode and whether
    ///     the pin frames no sample.
    /// </summary>
    private ChartSpec Spec()
    {
        var measured = Source.BuildChartSpec();
        _title = measured.Title;
        _xAxisMode = measured.XAxis.Mode;
        // The empty-frame check reads the unpinned spec, since it asks whether the pin would frame
        // no sample of the measured data.
        _pinnedFrameIsEmpty = _pin.HoldsNoSample(measured);
        var pinned = _pin.ApplyTo(measured);
        //    The unreduced spec is what the frame is measured over: a driven host has already lifted its
        //    own reduction off this source, and measuring the reduction rather than the drawn data would
        //    hand the window that fit point for point - the very lie the counters exist to expose.
        _framed = _statisticsOpen ? pinned : null;
        // References are added after the pin and before the reduction, so they are thinned to the
        // visible window like any other series.
        _reduction = ChartReducer.Reduce(_references.ApplyTo(pinned), _range, Drawing);
        return _reduction.Spec;
    }

    /// <summary>
    ///     Takes the counters over the frame the chart settled on last. <see cref="_reduction"/> already
    ///     describes the frame the window most recently moved to, so only its range is read here, never a
    ///     second reduction.
    /// </summary>
    private void Measure()
    {
        var framed = _framed;
        // An empty readout stands in whenever the frame is shut, so the toolbar always receives a
        // value rather than a null.
        _statistics = framed is null
            ? ChartWindowStatistics.Empty
            : ChartWindowStatistics.Of(framed, _reduction.Range);
    }

    /// <summary>Records what the browser now holds.</summary>
    private void Remember(ChartSpec spec)
    {
        // Cleared first, so a series that was dropped no longer counts as held, and the next count
        // comparison sees the difference.
        _pushed.Clear();
        foreach (var series in spec.Series)
        {
            _pushed[series.Identity] = series.Fingerprint();
        }
        _pushedMarkers = spec.Markers;
        _pushedBands = spec.Bands;
        _pushedAnimate = spec.Animate;
        _pushedLocale = ChartLocale.From(Localization);
    }

    /// <summary>
    ///     <c>True</c> when pushing this spec would change something ECharts paints: the series set, a
    ///     series' fingerprint, the animation, the locale, the markers or the bands.
    ///     <c>False</c> is not "unchanged": it only means no envelope field and no decoration differs, and
    ///     the caller still runs the viewport decision afresh, because the visible data can change while
    ///     nothing else does.
    /// </summary>
    private bool DrawingMoved(ChartSpec spec)
    {
        // The cheap comparisons run first; only when they all agree are the series fingerprints
        // computed one by one.
        if (spec.Series.Count != _pushed.Count || spec.Animate != _pushedAnimate
            || ChartLocale.From(Localization) != _pushedLocale
            || !spec.Markers.SequenceEqual(_pushedMarkers) || !spec.Bands.SequenceEqual(_pushedBands))
        {
            return true;
        }
        foreach (var series in spec.Series)
        {
            // A series whose identity is not held counts as moved, even when the series count is
            // unchanged, for example when one series is renamed.
            if (!_pushed.TryGetValue(series.Identity, out var fingerprint) || fingerprint != series.Fingerprint())
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    ///     The chart's axis range settled after zoom, pan or filter reset. The last native delivery decides
    ///     only the window; interaction pixels do not enter the graph's data contract.
    /// </summary>
    [JSInvokable]
    public async Task VisibleRangeChangedAsync(double min, double max)
    {
        var range = FromAxis(min, max);
        // A repeated range is dropped here, so the settle delay's duplicate deliveries cost no
        // reduction and no push.
        if (range is null || range == _range)
        {
            return;
        }
        _range = range;
        //    The one vocabulary word, captured before the repaint so only an actual change is repainted.
        var state = _reduction.State(Words);
        var spec = Spec();
        var key = StructureKey(spec);
        if (key != _structure)
        {
            //    A decimator appears or vanishes at the same fit boundary. The structural path replaces the
            //    stable options envelope so ECharts drops the old series wholesale rather than ignoring it.
            await OnChangedAsync();
            return;
        }
        List<ChartSeriesSpec> delivered = [];
        foreach (var series in spec.Series)
        {
            // Hidden series are never patched, and their held fingerprints stay stale, so the next
            // full push still sees them as moved.
            if (!series.Visible)
            {
                continue;
            }
            var fingerprint = series.Fingerprint();
            if (!_pushed.TryGetValue(series.Identity, out var previous) || previous != fingerprint)
            {
                // The fingerprint is recorded before the push is attempted, so a push that fails
                // is not retried until the data changes again.
                _pushed[series.Identity] = fingerprint;
                delivered.Add(series);
            }
        }
        //    The frame is over the drawn data, so it is measured even when no series crossed the fit
        //    boundary - otherwise it would keep the counters of the last envelope rebuild rather than of
        //    the pan that just landed.
        if (_statisticsOpen)
        {
            Measure();
            StateHasChanged();
        }
        else if (state != _reduction.State(Words))
        {
            //    A boundary crossing with the same category count moves the per-point visual limit without
            //    changing the structure key or a single delivered series. The engine decision is otherwise
            //    invisible to the viewer; rerendering the state vocabulary keeps the name, colour and
            //    tooltip arithmetic answering the chart that is actually drawn.
            StateHasChanged();
        }
        // No request is sent when nothing moved; pans inside a fit boundary normally end here.
        if (delivered.Count == 0)
        {
            return;
        }
        try
        {
            await JS.InvokeVoidAsync("fentatiaChart.update", _chart,
                EChartsOptionBuilder.BuildSeriesPatchJson(delivered, _xAxisMode == ChartXAxisMode.AbsoluteTime), false);
        }
        catch (JSDisconnectedException)
        {
            //    The viewer navigated away while the range wait was running; nothing is left to draw.
        }
        catch (TaskCanceledException)
        {
            //    The callback's 10-second browser invocation timed out during that same navigation race.
        }
        catch (JSException failure)
        {
            Journal(failure, "fentatiaChart.update", "the chart keeps the detail it last drew");
        }
        catch (InvalidOperationException)
        {
            //    The circuit was disposed between the observer delivery and this callback continuation.
        }
    }

    /// <summary>
    ///     The axis's exposed min/max discovered by native interaction. The callback deliberately accepts
    ///     the two explicit edges made available by ECharts; the time edges are typed date axis values.
    ///     A zero-width callback is not a range. The dataZoom maps back to the record bounds.
    /// </summary>
    private ChartVisibleRange? FromAxis(double min, double max)
    {
        // A reversed, zero-width or non-finite pair is rejected here. For example min 5 and max 5
        // yields null, and the callback is ignored.
        if (!double.IsFinite(min) || !double.IsFinite(max) || max <= min)
        {
            return null;
        }
        if (_xAxisMode != ChartXAxisMode.AbsoluteTime)
        {
            return new ChartVisibleRange { Min = min, Max = max };
        }
        try
        {
            return new ChartVisibleRange
            {
                //    Both edges are Unix milliseconds; they become local times before the OLE date, which
                //    is what the time axis holds.
                Min = DateTimeOffset.FromUnixTimeMilliseconds((long)min).LocalDateTime.ToOADate(),
                Max = DateTimeOffset.FromUnixTimeMilliseconds((long)max).LocalDateTime.ToOADate()
            };
        }
        catch (ArgumentOutOfRangeException)
        {
            //    A just-opened chart can exchange non-finite / provisional edges. Ignoring one callback lets
            //    the next real zoom, pan or filter reset drive the push; tearing down the detail state is wrong.
            return null;
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    private Task OnPinnedAsync(ChartScalePin pin)
    {
        // The pin is stored before the refresh, because Spec() reads it when it builds the spec.
        _pin = pin;
        return OnChangedAsync();
    }

    private Task OnReferencesAsync(ChartReferenceSet references)
    {
        _references = references;
        return OnChangedAsync();
    }

    /// <summary>Opens or folds the readout; opening measures at once, so it fills without waiting for a pan.</summary>
    private Task OnStatisticsOpenAsync(bool open)
    {
        _statisticsOpen = open;
        if (open)
        {
            // Opening goes through the full refresh, so Spec() sets the framed spec before
            // Measure() reads it.
            return OnChangedAsync();
        }
        //    No repaint: the counters are only read while it is open, and the next one is measured anew.
        _statistics = ChartWindowStatistics.Empty;
        _framed = null;
        return Task.CompletedTask;
    }

    /// <summary>
    ///     Everything <see cref="Json"/> bakes into the envelope, in one string: what survives a data push
    ///     compares equal here, while a shape change, a drawing switch or a tools change does not. A
    ///     navigator-only change is <em>not</em> in this key; it arrives through <see cref="DrawingMoved"/>
    ///     and the navigator shipment instead.
    /// </summary>
    private string StructureKey(ChartSpec spec) => string.Join('|',
        Drawing.ShowStateIndicator, DrawnTools, _references.Key, spec.Title,
        spec.XAxis.Mode, spec.XAxis.ComposedLabel, spec.XAxis.SplitCount, spec.XAxis.Limits,
        spec.PrimaryYAxis?.ComposedLabel, spec.PrimaryYAxis?.Min, spec.PrimaryYAxis?.Max,
        spec.PrimaryYAxis?.Side,
        spec.SecondaryYAxis is not null, spec.SecondaryYAxis?.ComposedLabel,
        spec.SecondaryYAxis?.Side,
        string.Join(",", spec.LowerPlots.Select(p => $"{p.YAxis.ComposedLabel}:{p.YAxis.Side}:{p.Share}")),
        spec.Legend, spec.Zoom,
        string.Join(",", spec.Series.Select(s =>
            $"{s.Identity}:{s.Type}:{s.Plot}:{s.YAxis}:{s.Visible}:{s.Label}:{s.ColorHex}:{s.Decimals}:{s.ConnectNulls}")));

    protected override void OnParametersSet()
    {
        //    A swapped source moves the subscription over; the old source is not disposed.
        var swapped = _subscribed is not null && !ReferenceEquals(_subscribed, Source);
        if (swapped)
        {
            _subscribed!.ChartChanged -= _handler;
            _subscribed = Source;
            Source.ChartChanged += _handler;
        }
        //    A changed drawing or tool set reaches the chart once it is mounted.
        var drawn = _appliedDrawing is not null && _appliedDrawing != Drawing;
        var toolsChanged = _appliedTools is { } before && before != DrawnTools;
        _appliedDrawing = Drawing;
        _appliedTools = DrawnTools;
        if ((swapped || drawn || toolsChanged) && _mounted)
        {
            // The call is not awaited; OnChangedAsync catches its own interop failures.
            InvokeAsync(OnChangedAsync);
        }
    }

    /// <summary>
    ///     Every change is an incremental data push unless the structure key or the theme moved.
    /// </summary>
    private async Task OnChangedAsync()
    {
        // The empty-frame flag, the state word and the title are captured before Spec() overwrites
        // them, so only a real change forces a repaint.
        var keepEmpty = _pinnedFrameIsEmpty;
        var state = _reduction.State(Words);
        var title = _title;
        var spec = Spec();
        var key = StructureKey(spec);
        //    A theme switch rebuilds the option's colours just as a shape change does.
        var rebuild = key != _structure || Dark != _dark;
        var shipped = EChartsOptionBuilder.NavigatorShipment(spec, Dark);
        //    Whether anything ECharts paints can have changed at all: a rebuild, a changed navigator
        //    shipment, or a moved series, decoration, animation or locale.
        var drawingsMoved = rebuild
            || shipped?.Key != _shipped?.Key
            || DrawingMoved(spec);
        // The held state is recorded before the push, so a failed push leaves no later reason to
        // redraw until something changes again.
        _structure = key;
        _dark = Dark;
        Remember(spec);
        if (_statisticsOpen)
        {
            //    The frame rides under the toolbar, so a changed measurement must be painted now.
            Measure();
            StateHasChanged();
        }
        //    A pin or a viewport reduction turning on or off adds or removes the state relay, and the mode
        //    chip is not a chart option - without this repaint neither would appear until the next
        //    unrelated render of this view.
        else if (keepEmpty != _pinnedFrameIsEmpty || !string.Equals(state, _reduction.State(Words), StringComparison.Ordinal)
                 || !string.Equals(title, _title, StringComparison.Ordinal))
        {
            StateHasChanged();
        }
        if (!drawingsMoved)
        {
            return;
        }
        // The JSON is built against the shipment the browser held before this push, and only then
        // is the new one recorded, so the builder can leave out an unchanged navigator.
        var heldNavigatorSlot = _shipped;
        var json = Json(spec, heldNavigatorSlot);
        _shipped = shipped;
        try
        {
            // The client reports false when it did not take the push, and the full option is then
            // redelivered once.
            var ok = await JS.InvokeAsync<bool>("fentatiaChart.update", _chart, json, rebuild);
            if (!ok)
            {
                await ReshipTraceAsync(spec);
            }
        }
        catch (JSDisconnectedException)
        {
        }
        catch (TaskCanceledException)
        {
            //    Benign: the circuit or browser invocation timed out before this viewer's push returned.
        }
        catch (JSException failure) when (_mounted)
        {
            Journal(failure, "fentatiaChart.update", "the chart keeps what it last drew");
        }
        catch (JSException)
        {
            //    Before the first mount nothing has been drawn yet.
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    ///     Redelivers the full option once, without a replace, when the browser did not take the push.
    /// </summary>
    private async Task ReshipTraceAsync(ChartSpec spec)
    {
        try
        {
            // The held shipment is null here, so the full navigator goes along with the option;
            // false keeps the envelope in place instead of replacing it.
            await JS.InvokeVoidAsync("fentatiaChart.update", _chart, Json(spec, null), false);
        }
        catch (JSDisconnectedException)
        {
        }
        catch (TaskCanceledException)
        {
            //    Benign: the recovery push timed out before the viewer could apply it.
        }
        catch (JSException failure)
        {
            Journal(failure, "fentatiaChart.update", "the navigation bar keeps what it last drew");
        }
        catch (InvalidOperationException)
        {
            //    The circuit disposed instead; nothing is left to redeliver.
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_handler is not null)
        {
            (_subscribed ?? Source).ChartChanged -= _handler;
            Theme.Changed -= _handler;
        }
        try
        {
            await JS.InvokeVoidAsync("fentatiaChartRange.unwatch", _chart);
        }
        catch (JSDisconnectedException)
        {
            //    Benign: the browser observer is already unreachable.
        }
        catch (TaskCanceledException)
        {
            //    Benign: the bounded cleanup call timed out during the same disconnection race.
        }
        catch (JSException)
        {
            //    Nonfatal: the client observer would stop when the detached hub stops pushing. Releasing its
            //    .NET callback target is the important bounded server-side cleanup.
        }
        catch (InvalidOperationException)
        {
            //    The renderer registration is already gone.
        }
        // The callback reference is released only after unwatch is attempted, so the observer
        // stops before its .NET target goes away.
        _self?.Dispose();
        try
        {
            await JS.InvokeVoidAsync("fentatiaChart.dispose", _chart);
        }
        catch (JSDisconnectedException)
        {
            //    Benign: the JS module is already gone.
        }
        catch (TaskCanceledException)
        {
            //    Benign: the bounded cleanup call timed out during the same disconnect race.
        }
        catch (JSException failure) when (_mounted)
        {
            Journal(failure, "fentatiaChart.dispose", "the ECharts instance and its resize listener stay behind");
        }
        catch (JSException)
        {
            //    Before first render there is nothing client-side to release.
        }
        catch (InvalidOperationException)
        {
            //    The renderer registration is already gone; no further JS bridge can be invoked.
        }
    }
}
