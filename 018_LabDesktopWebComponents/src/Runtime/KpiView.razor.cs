using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Charting;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>
/// The number read out as it sits on the Canvas: one engineering value, its unit beside it,
/// the deviation from the target, optionally a state name and Min / Max / Avg, and a
/// mini-chart beside the readout.
///
/// Every word is decided by <see cref="KpiComponentViewModel"/>; this component only arranges
/// what the decision produced.
/// </summary>
public partial class KpiView : ComponentViewBase<KpiComponentViewModel>, IAsyncDisposable
{
    [Inject] private ILocalizationService Localization { get; set; } = null!;
    [Inject] private IStringLocalizer<DashboardStrings> L { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IRenderedTheme Theme { get; set; } = null!;

    private ElementReference _chart;
    private EventHandler? _themeHandler;
    private string? _pushed;
    private bool _mounted;
    private bool _journaled;

    /// <summary>
    /// The readout's class: the stated size when the placement uses one, withdrawn when
    /// <see cref="KpiComponentViewModel.DisplayOverflows"/> says the number does not fit.
    /// </summary>
    private string ReadoutClass => DisplaySurface.Number("readout", Model.UsesStatedSize, Model.DisplayOverflows);

    /// <summary>The readout's size, followed by the tone's ink when there is one.</summary>
    private string ReadoutStyle
    {
        get
        {
            var ink = SemanticToneInk.Style(Model.Tone);
            var size = ReadoutSize;
            return ink is null ? size : $"{size};{ink}";
        }
    }

    /// <summary>The stated size when the placement uses one, the reserve with room for the unit
    /// otherwise.</summary>
    private string ReadoutSize => DisplaySurface.Size(
        Model.UsesStatedSize,
        Model.StatedSizePoints,
        Model.DisplayReserve,
        DisplayReserve.ForUnit(Model.EngineeringUnit));

    /// <summary>What a viewer holds over the number: the whole reading when it was shortened or
    /// sized to fit, the whole text when the value answers in words.</summary>
    private string ReadoutTitle
    {
        get
        {
            if (!Model.AnswersInWords || !Model.IsGood)
            {
                return DisplaySurface.WholeReading(Model.DisplayOverflows, Model.UsesStatedSize, Model.DisplayValue, ReadoutUnit);
            }

            return DisplaySurface.WholeText(Model.DisplayValue, ReadoutUnit);
        }
    }

    /// <summary>The unit to repeat with the number; <see langword="null"/> when there is none or
    /// the value is not good.</summary>
    private string? ReadoutUnit => Model.HasUnit && Model.IsGood ? Model.EngineeringUnit : null;

    private string DeltaClass => DisplaySurface.Number("kpi-delta", false, false);

    /// <summary>The delta rides the readout's reserve plus the room for the Δ mark and its gap.</summary>
    private string DeltaStyle => DisplaySurface.Reserve(Model.DisplayReserve + DisplayReserve.ForText("Δ "));

    private string StatsClass => DisplaySurface.Number("kpi-stats", false, false);

    /// <summary>
    /// The statistics row's room: each shown reading's label plus
    /// <see cref="KpiComponentViewModel.StatisticReserve"/>, and the gaps between them.
    /// </summary>
    private string StatsStyle => DisplaySurface.Reserve(StatsReserve);

    private double StatsReserve
    {
        get
        {
            var shown = 0;
            var words = 0.0;
            foreach (var (show, label) in new[]
            {
                (Model.ShowMin, L["Kpi_StatMin"].Value),
                (Model.ShowMax, L["Kpi_StatMax"].Value),
                (Model.ShowAvg, L["Kpi_StatAvg"].Value),
            })
            {
                if (!show)
                {
                    continue;
                }

                shown++;
                // Each reading takes its translated label and a space, plus the same statistic
                // reserve, so longer translations widen the row.
                words += DisplayReserve.ForText(label + " ") + Model.StatisticReserve;
            }

            // Gaps fall only between readings: with all three shown there are two gaps, adding 1.8
            // to the labels' room; with one or none shown, no gap is added.
            return shown > 1 ? words + ((shown - 1) * StatsGap) : words;
        }
    }

    /// <summary>The gap <c>.kpi-stats</c> puts between two readings.</summary>
    private const double StatsGap = 0.9;

    /// <summary>
    /// Only the readings shown are joined, so the title never names a hidden statistic.
    /// </summary>
    private string StatsTitle => string.Join(" · ", new[]
    {
        (Model.ShowMin, L["Kpi_StatMin"].Value, Model.MinText),
        (Model.ShowMax, L["Kpi_StatMax"].Value, Model.MaxText),
        (Model.ShowAvg, L["Kpi_StatAvg"].Value, Model.AvgText),
    }.Where(statistic => statistic.Item1).Select(statistic => $"{statistic.Item2} {statistic.Item3}"));

    protected override void OnInitialized()
    {
        // A theme change re-renders, so the chart is redrawn in the new colours.
        _themeHandler = (_, _) => _ = InvokeAsync(StateHasChanged);
        Theme.Changed += _themeHandler;
    }

    /// <summary>
    /// The mini-chart is drawn once, and then only when what it shows — or the theme — has
    /// changed since the last drawing.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!Model.HasMiniChart)
        {
            // No room for the chart now, so the last drawing is released.
            await ReleaseAsync();
            return;
        }

        if (!_mounted)
        {
            try
            {
                // The theme is synced before the first option JSON is built, so the first drawing
                // uses the colours now rendered.
                await Theme.SyncAsync();
                await JS.InvokeVoidAsync("fentatiaChart.init", _chart, BuildJson());
                // The key is recorded before the fit call, so a draw that succeeded is not
                // repeated even if fitting throws.
                _pushed = StateKey();
                await JS.InvokeVoidAsync("fentatiaChartFit.fit");
                // The flag is set only after every call returned; any failure leaves it false, so
                // the next render tries to mount again.
                _mounted = true;
            }
            catch (JSException ex)
            {
                Journal(ex, "fentatiaChart.init", "the mini-chart stays empty");
            }
            // A circuit gone or a window torn down before its first draw: nothing to mount.
            catch (JSDisconnectedException) { }
            catch (TaskCanceledException) { }
            catch (InvalidOperationException) { }

            // The first render only mounts; the comparison with the pushed key starts from the
            // next render.
            return;
        }

        // The key gathers everything the drawing depends on, the theme included, so an unchanged
        // key means nothing is sent to the browser.
        var key = StateKey();
        if (key == _pushed)
        {
            return;
        }

        // The key is taken before the update call, so a failed update is not retried on every
        // render until the key changes again.
        _pushed = key;
        try
        {
            await JS.InvokeVoidAsync("fentatiaChart.update", _chart, BuildJson(), true);
        }
        catch (JSDisconnectedException) { }
        catch (TaskCanceledException) { }
        catch (JSException ex)
        {
            Journal(ex, "fentatiaChart.update", "the mini-chart keeps what it last drew");
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>A browser that will not say what it drew says it here, once — not on every
    /// refresh for as long as the page stays up.</summary>
    private void Journal(JSException failure, string call, string consequence)
    {
        if (_journaled)
        {
            return;
        }

        // The flag is never reset, so one failing browser leaves a single warning for the life of
        // this component, whichever call failed first.
        _journaled = true;
        AppLog.For(LogSource.Web, "Web chart").Warning(
            failure, "The browser did not answer '{Call}'; {Consequence}.", call, consequence);
    }

    private string StateKey()
        => string.Join('|',
            Model.Revision,
            Model.WindowSeconds,
            Model.MiniChart,
            Model.HistogramBins,
            Model.HistogramSamples,
            Model.TargetValue,
            Model.AccentInk(Dark),
            Bands(),
            Dark);

    /// <summary>The declared bands' breaks and tones — so a band recoloured while the value
    /// sits still still redraws.</summary>
    private string Bands() => string.Join(',', Model.DeclaredBands.Select(band => $"{band.UpperBound}:{band.Tone}"));

    /// <summary>The station's appearance at this instant.</summary>
    private bool Dark => Theme.IsDark;

    private string BuildJson() => KpiMiniChartOptionBuilder.BuildOptionJson(
        Model, Dark, count => Counted(count, L, Localization));

    /// <summary>
    /// A singular and a plural translated apart, the count written through the station's
    /// number formatting without decimals.
    /// </summary>
    internal static string Counted(int count, IStringLocalizer words, ILocalizationService station)
        => words[count == 1 ? "Kpi_HistogramClassOne" : "Kpi_HistogramClassMany",
            ScalarReadout.Number(count, decimals: 0, station)].Value;

    /// <summary>Disposes the chart and forgets the last picture — so the next refresh redraws on
    /// fresh ground — once per mount, whoever asks. Called when the placement stops carrying a
    /// mini-chart and when the component is torn down.</summary>
    private async Task ReleaseAsync()
    {
        // The flags are cleared before the browser call, so a second release arriving while the
        // first awaits returns at once and dispose runs once per mount.
        var wasMounted = _mounted;
        _mounted = false;
        // Clearing the key forces the next mount to draw in full rather than match the old
        // picture.
        _pushed = null;
        if (!wasMounted)
        {
            return;
        }

        try
        {
            await JS.InvokeVoidAsync("fentatiaChart.dispose", _chart);
        }
        catch (JSDisconnectedException) { }
        catch (TaskCanceledException) { }
        catch (JSException ex)
        {
            Journal(ex, "fentatiaChart.dispose", "the ECharts instance and its resize listener stay behind");
        }
        catch (InvalidOperationException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // The handler is null when disposal comes before initialisation, so there is nothing to
        // detach.
        if (_themeHandler is not null)
        {
            Theme.Changed -= _themeHandler;
        }

        // Release also runs after an initial mount failure; with nothing mounted it only clears
        // the state.
        await ReleaseAsync();
    }
}
