/*
 * Shows one gauge as a host element that an ECharts instance draws into through JS interop, with
 * an optional state caption and a hover title worded from the reading. After the first render the
 * theme is synced, the chart is created from the option JSON, and a key built from everything
 * drawn is remembered. Each later render rebuilds that key and sends an update only when it
 * differs. A theme change only asks for a re-render, and that reaches the chart because the theme
 * is part of the key. Disposal unhooks the theme handler and releases the chart, and interop
 * failures are logged at most once.
 */
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Web.Charting;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>
/// One gauge or tank.
///
/// <para>
/// The picture is drawn by ECharts from the option JSON that
/// <see cref="GaugeOptionBuilder" /> builds.
/// </para>
///
/// <para>
/// The chart is created once on the first render and updated only when
/// <see cref="StateKey" /> reports a change.
/// </para>
/// </summary>
public class GaugeView : ComponentViewBase<GaugeComponentViewModel>, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private Application.Shell.IRenderedTheme Theme { get; set; } = null!;

    /// <summary>
    /// Filled by the reference capture during rendering, so it can only be used after a render;
    /// this is why the chart is created in OnAfterRenderAsync and not earlier.
    /// </summary>
    private ElementReference _chart;
    private EventHandler? _themeHandler;
    private string? _pushed;

    /// <summary>
    /// True once the chart instance exists. Later interop failures are only
    /// written to the log when it does.
    /// </summary>
    private bool _mounted;

    /// <summary>
    /// True once a failure has been written to the log, so the same fault is
    /// not restated on every render.
    /// </summary>
    private bool _journaled;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
#pragma warning disable CS8825
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "cmp-gauge");
        __builder.AddAttribute(2, "title", ReadoutTitle);
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "echart");
        __builder.AddElementReferenceCapture(5, __value => { _chart = __value; });
        __builder.CloseElement();
        // The caption is rendered only when the model names states, and it is coloured from the
        // model's tone.
        if (Model.NamesStates)
        {
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "gauge-state");
            __builder.AddAttribute(8, "title", Model.StateName);
            __builder.AddAttribute(9, "style", SemanticToneInk.Style(Model.Tone));
            __builder.AddContent(10, Model.StateName);
            __builder.CloseElement();
        }
        __builder.CloseElement();
#pragma warning restore CS8825
    }

    /// <summary>
    /// What the reading would say if put in words.
    /// </summary>
    private string ReadoutTitle => Model.AnswersInWords && Model.IsGood
        ? DisplaySurface.WholeText(Model.DisplayValue, ReadoutUnit)
        : DisplaySurface.WholeReading(Model.DisplayOverflows,
            Model.UsesStatedSize || Model.ShowValue, Model.DisplayValue, ReadoutUnit);

    /// <summary>
    /// The engineering unit to read beside the number.
    ///
    /// <para>
    /// Null when there is no unit to give or the reading is not good.
    /// </para>
    /// </summary>
    private string? ReadoutUnit => Model.HasUnit && Model.IsGood ? Model.EngineeringUnit : null;

    protected override void OnInitialized()
    {
        // InvokeAsync runs the re-render on the renderer's dispatcher whatever raises the event,
        // and the redraw then follows from the changed key in OnAfterRenderAsync.
        _themeHandler = (_, _) => InvokeAsync(StateHasChanged);
        Theme.Changed += _themeHandler;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                // Awaited before the option JSON is built, so Dark is read after the sync.
                await Theme.SyncAsync();
                await JS.InvokeVoidAsync("fentatiaChart.init", _chart, BuildJson());
                // Recorded only once init has succeeded; if init throws, _pushed stays null, the
                // next render's key differs from it and an update is attempted.
                _pushed = StateKey();
                // If this throws, the key is already recorded but _mounted stays false, so later
                // update and dispose failures go unlogged.
                await JS.InvokeVoidAsync("fentatiaChartFit.fit");
                _mounted = true;
            }
            catch (JSException failure) { Journal(failure, "fentatiaChart.init", "the gauge stays empty"); }
            catch (JSDisconnectedException) { }
            catch (TaskCanceledException) { }
            catch (InvalidOperationException) { }
            return;
        }

        // A re-render that changed nothing the chart shows costs nothing.
        var key = StateKey();
        // StateKey joins every drawn input with a separator, so any change in value, scale,
        // styling, bands, scale labels or theme gives a different string; an equal key means the
        // picture would not change.
        if (key == _pushed) return;
        // Stored before the call, so a failed update is not retried until some drawn input changes
        // again.
        _pushed = key;
        try
        {
            await JS.InvokeVoidAsync("fentatiaChart.update", _chart, BuildJson(), true);
        }
        catch (JSDisconnectedException) { }
        catch (TaskCanceledException) { }
        catch (JSException failure) when (_mounted)
        {
            // Only a mounted chart's failure is logged; before mounting, the next catch drops it
            // silently.
            Journal(failure, "fentatiaChart.update", "the gauge keeps what it last drew");
        }
        catch (JSException) { }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Records that the chart instance did not answer, once.
    ///
    /// <para>
    /// A failure here is logged rather than thrown, so one gauge does not take
    /// the rest of the dashboard down with it.
    /// </para>
    /// </summary>
    /// <param name="failure">What the browser said.</param>
    /// <param name="call">The interop call that failed, by name.</param>
    /// <param name="consequence">What that leaves on the surface.</param>
    private void Journal(JSException failure, string call, string consequence)
    {
        // One flag covers the whole instance: after the first logged failure, later failures of
        // init, update and dispose are all silent.
        if (_journaled) return;
        _journaled = true;
        AppLog.For(Domain.Components.Communication.Primitives.LogSource.Web, "Web chart").Warning(
            failure, "The browser did not answer '{Call}'; {Consequence}.", call, consequence);
    }

    /// <summary>
    /// Every piece of state that can change the drawn picture, joined into one key.
    /// </summary>
    private string StateKey() => string.Join('\u007c',
        Model.CurrentValue, Model.IsGood, Model.DisplayValue, Model.AnswersInWords, Model.DisplayOverflows, Model.EngineeringUnit,
        Model.Min, Model.Max, Model.Label, Model.Tone, Model.TargetValue,
        Model.StartAngle, Model.EndAngle, Model.Clockwise, Model.SplitCount, Model.Pointer, Model.ShowProgress,
        Model.ShowTicks, Model.ShowScaleLabels, ScaleNumbers(), Model.ShowValue,
        Model.ShowLabel, ((ComponentViewModel)Model).ContentScale, Model.UsesStatedSize, Model.StatedSizePoints,
        Model.DisplayReserve, Model.AccentInk(Dark), Bands(), Dark);

    /// <summary>
    /// Each declared band becomes bound:tone, joined by commas in declaration order; bands with
    /// upper bounds 40 and 80 give "40:T1,80:T2", where T1 and T2 are their tones, so adding,
    /// removing or reordering a band changes the key.
    /// </summary>
    private string Bands() => string.Join(',',
        Model.DeclaredBands.Select(band => $"{band.UpperBound}:{band.Tone}"));

    /// <summary>
    /// The scale's printed figures, joined.
    /// </summary>
    private string ScaleNumbers() => string.Join(';',
        GaugeOptionBuilder.ScaleLabels(Model));

    private bool Dark => Theme.IsDark;

    private string BuildJson() => GaugeOptionBuilder.BuildOptionJson(Model, Dark);

    public async ValueTask DisposeAsync()
    {
        // Detached first, so a theme change during disposal cannot queue a render of this
        // component.
        if (_themeHandler is not null) Theme.Changed -= _themeHandler;

        try
        {
            // Called even when the chart never mounted; in that case a JSException is swallowed
            // without logging, as are disconnects and cancellations.
            await JS.InvokeVoidAsync("fentatiaChart.dispose", _chart);
        }
        catch (JSDisconnectedException) { }
        catch (TaskCanceledException) { }
        catch (JSException failure) when (_mounted)
        {
            Journal(failure, "fentatiaChart.dispose", "the ECharts instance and its resize listener stay behind");
        }
        catch (JSException) { }
        catch (InvalidOperationException) { }
    }
}
