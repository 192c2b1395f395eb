using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Charting;

namespace Lab.Desktop.Web.Components.Runtime
{
    /// <summary>
    /// Categorical chart on the shared ECharts module. The ECharts option is built
    /// server-side and pushed to the browser through one interop call.
    /// </summary>
    public partial class CategoricalChartView : ComponentViewBase<CategoricalChartComponentViewModel>, IAsyncDisposable
    {
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private IRenderedTheme Theme { get; set; }

        private ElementReference _chart;
        private EventHandler _themeHandler;
        private string _pushed;
        private bool _mounted;
        private bool _journaled;

        /// <summary>
        /// Journals one failed browser call, once per view. The consequence names what the
        /// operator actually sees.
        /// </summary>
        private void Journal(JSException failure, string call, string consequence)
        {
            // Only the first failure per view is logged, so a repeating update failure does not
            // flood the log on every render.
            if (_journaled)
            {
                return;
            }
            _journaled = true;
            AppLog.For(Lab.Desktop.Domain.Components.Communication.Primitives.LogSource.Web, "Web chart")
                  .Warning(failure, "The browser did not answer '{Call}'; {Consequence}.", call, consequence);
        }

        // Whether the rendered theme is dark.
        private bool Dark => Theme.IsDark;

        /// <summary>
        /// Everything whose change makes the chart rebuild: the model's own state key, the
        /// tools and the theme.
        /// </summary>
        private string StateKey()
        {
            // Any change in one of these parts differs from the last pushed key and triggers one
            // update call; an unchanged key skips the browser entirely.
            return string.Join('|',
                Model.StateKey,
                Model.Toolbox,
                Dark);
        }

        protected override void OnInitialized()
        {
            // Re-render when the theme changes.
            _themeHandler = (_, _) => InvokeAsync(StateHasChanged);
            Theme.Changed += _themeHandler;
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // A page without the script simply shows the empty chart frame.
                try
                {
                    // The right theme exists before the first paint; no flash of the other one.
                    await Theme.SyncAsync();
                    // The key is recorded only after init succeeds; if init throws, _pushed stays
                    // null and the next render retries through update.
                    await JS.InvokeVoidAsync("fentatiaChart.init", _chart, BuildJson());
                    _pushed = StateKey();
                    await JS.InvokeVoidAsync("fentatiaChartFit.fit");
                    // _mounted is set only once both calls have returned, so later failures are
                    // journaled only for a chart that really exists in the browser.
                    _mounted = true;
                }
                catch (JSException failure) { Journal(failure, "fentatiaChart.init", "the chart stays empty"); }
                catch (JSDisconnectedException) { /* the host went away between render and call */ }
                catch (TaskCanceledException) { /* component torn down mid-call */ }
                catch (InvalidOperationException) { /* renderer gone mid-call */ }
                // The first render ends here so the update path does not push the same option a
                // second time.
                return;
            }

            var key = StateKey();
            if (key == _pushed)
            {
                return;
            }
            // The key is stored before the call, so a failed update is not retried until something
            // in the key changes again.
            _pushed = key;

            try
            {
                await JS.InvokeVoidAsync("fentatiaChart.update", _chart, BuildJson(), true);
            }
            catch (JSDisconnectedException) { /* the host went away between render and call */ }
            catch (TaskCanceledException) { /* the call was cancelled while we were disposing */ }
            catch (JSException failure) when (_mounted)
            {
                Journal(failure, "fentatiaChart.update", "the chart keeps what it last drew");
            }
            catch (JSException) { /* first push went wrong; OnAfterRenderAsync(true) reports it */ }
            catch (InvalidOperationException) { /* renderer gone mid-call */ }
        }

        private string BuildJson() => CategoricalChartOptionBuilder.BuildOptionJson(Model, Dark);

        public async ValueTask DisposeAsync()
        {
            // Unsubscribing first stops a late theme change from re-rendering a component that is
            // being torn down.
            if (_themeHandler is not null) Theme.Changed -= _themeHandler;
            try
            {
                // Dispose is attempted even when never mounted; the resulting failure is swallowed
                // unjournaled by the unfiltered catch below.
                await JS.InvokeVoidAsync("fentatiaChart.dispose", _chart);
            }
            catch (JSDisconnectedException) { /* host gone; nothing to leak */ }
            catch (TaskCanceledException) { /* disposed mid-call; nothing to leak */ }
            catch (JSException failure) when (_mounted)
            {
                Journal(failure, "fentatiaChart.dispose", "the ECharts instance and its resize listener stay behind");
            }
            catch (JSException) { /* view was never mounted in the browser */ }
            catch (InvalidOperationException) { /* renderer gone mid-call */ }
        }
    }
}
