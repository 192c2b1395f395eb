/*
 * Brings up and drives the shell window's embedded CEF web surface. It sets the engine globals,
 * runs a one-time setup on first demand (init script, JavaScript host bridge, readiness gate) and
 * loads either the embedded web host's page or an offline page that arms a periodic retry. Page
 * messages such as theme, zoom, navigation and scripts all wait for _webReady, which
 * CompleteShellReadiness sets on the UI thread once the browser reports it is initialized. Several
 * CEF handlers and the browser host are reached by reflection on WebView members; each such step
 * runs inside a try and returns or logs a warning instead of throwing. Screenshots try the
 * DevTools Page.captureScreenshot call first and fall back to in-page html2canvas polling, both
 * writing into the caller's stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Launcher.Core;
using Lab.Desktop.Launcher.Core.Charting;
using Lab.Desktop.Launcher.Resources;
using Lab.Desktop.Launcher.Themes;
using Microsoft.Extensions.Localization;
using WebViewControl;
using Xilium.CefGlue;
using Xilium.CefGlue.Common.Handlers;
using Lab.Desktop.Domain.Repository;
using Lab.Desktop.Web.Hosting;

namespace Lab.Desktop.Launcher;

public partial class MainWindow
{
    // ── Process-wide CEF engine config ────────────────────────────────────────
    // Windowed (non-OSR) rendering, the engine's opaque background, the log destination
    // and the UI language switch.
    internal static void ConfigureEngine(AppTheme theme, IAppPaths paths, string interfaceLanguage)
    {
        // Any failure here is only logged as a warning, and settings assigned before the failing
        // one stay in place, so window creation goes on either way.
        try
        {
            // Windowed rendering: the browser draws into its own native child surface rather than
            // into an offscreen buffer the app would paint.
            WebView.Settings.OsrEnabled = false;

            // The background shown before the page paints follows the theme: white for light, RGB
            // 14,14,14 for dark, with any other theme value resolved by IsLight.
            WebView.Settings.BackgroundColor = IsLight(theme)
                ? System.Drawing.Color.White
                : System.Drawing.Color.FromArgb(255, 14, 14, 14);
            
            // The logs directory is created before the log path is set because the engine writes
            // cef.log into it; CreateDirectory does nothing when the directory already exists.
            Directory.CreateDirectory(paths.LogsDirectory);
            WebView.Settings.LogFile = Path.Combine(paths.LogsDirectory, "cef.log");
            // Only errors are written to cef.log.
            WebView.Settings.EnableErrorLogOnly = true;
            // The Chromium lang switch gets the interface language as converted by
            // ChromiumLocale.For, so engine-drawn text follows the app's UI language.
            WebView.Settings.AddCommandLineSwitch("lang", ChromiumLocale.For(interfaceLanguage));
        }
        catch (Exception ex)
        {
            AppLog.For(LogSource.App)
                .Warning(ex, "Configuring the shell webview engine globals failed.");
        }
    }

    /// <summary>
    /// Used only for the engine background colour before any page is shown.
    /// </summary>
    private static bool IsLight(AppTheme theme)
    {
        // Light and Dark are fixed; anything else, such as a system-following choice, defers to
        // ThemeManager.IsEffectiveLight.
        return theme switch
        {
            AppTheme.Light => true,
            AppTheme.Dark => false,
            _ => ThemeManager.IsEffectiveLight()
        };
    }

    /// <summary>
    /// Reached from OnLoaded and, through IShellWebView.EnsureReadyAsync, always on the UI thread.
    /// The first call does the full setup and then waits up to BrowserReadyTimeout (15 s) for the
    /// browser; a timeout is only logged and undoes nothing, because the WebViewInitialized
    /// subscription made by ArmBrowserReady stays in place and still signals the gate later.
    /// </summary>
    private async Task EnsureShellWebAsync()
    {
        // The init script, host bridge and readiness gate are set up once, on the first demand.
        // A later demand only retries the hidden start and navigates.
        if (_webInitStarted)
        {
            // A repeat call asks again for the hidden start, whose own check decides whether
            // anything is needed, and then navigates; NavigateShell does nothing until _webReady
            // is set.
            StartBrowserWithoutWindow();
            NavigateShell();
            return;
        }
        // Set before the first await so a second call arriving while setup is still running takes
        // the short path instead of repeating the one-time steps.
        _webInitStarted = true;
 
        try
        {
            // Order matters: the exception journal, init script and host bridge are all registered
            // before any URL is loaded, so the first page load already finds window.__fentatiaUi
            // and fentatiaHostActions.
            ArmFailureJournal();
            await AddInitScriptAsync(InitScript);
            RegisterHostBridge();
            // The gate is armed before the browser is started, so an initialization that completes
            // during StartBrowserWithoutWindow still signals it.
            LateReadinessGate readyGate = ArmBrowserReady();
 
            // A running host gets its dashboard URL now; otherwise the offline page is painted,
            // which also arms the retry timer when ShellHostRetry is set.
            if (_webHost.IsRunning)
            {
                LoadShellUrl();
            }
            else
            {
                PaintShellUnavailable();
            }
 
            StartBrowserWithoutWindow();
            // WaitAsync reports false when the timeout passes first; the setup is not rolled back
            // in that case.
            if (!await readyGate.WaitAsync(BrowserReadyTimeout))
            {
                AppLog.For(LogSource.App).Warning(
                    "The shell webview has not initialized within {Seconds} s (a cold boot, " +
                    "an antivirus scanning the engine); the shell finishes opening when it does.",
                    BrowserReadyTimeout.TotalSeconds);
            }
        }
        catch (Exception ex)
        {
            // Any failure in the one-time steps ends up here; _webInitStarted stays true, so later
            // calls only take the short path.
            AppLog.For(LogSource.App).Error(ex, "Shell webview could not start.");
        }
    }

    /// <summary>
    /// Runs on the UI thread through the gate's posted callback. _webReady is set first because
    /// NavigateShell, PushThemeToWeb, PushZoomToWeb and the script and capture paths all return
    /// early while it is false. The two handler installs keep their own flags and set their handler
    /// only once.
    /// </summary>
    private void CompleteShellReadiness()
    {
        _webReady = true;
        // Applies the persisted zoom and hooks navigation and scaling changes before the page is
        // navigated and given its theme.
        StartZoom();
        InstallContextMenuSuppression();
        InstallHtml5FullscreenRouting();
        NavigateShell();
        PushThemeToWeb();
    }

    /// <summary>
    /// Signals the gate at once when the browser is already initialized; otherwise a self-removing
    /// WebViewInitialized handler signals it on the first initialization. The gate's action posts
    /// CompleteShellReadiness, so the readiness work runs on the UI thread whichever thread
    /// signals.
    /// </summary>
    private LateReadinessGate ArmBrowserReady()
    {
        WebView webView = ShellWebView;
        var gate = new LateReadinessGate(() =>
            Dispatcher.UIThread.Post(CompleteShellReadiness));
        // Checked before subscribing, so a browser that finished initializing earlier is not
        // waited on for an event that has already fired.
        if (webView.IsBrowserInitialized)
        {
            gate.Signal();
        }
        else
        {
            // A local function so the handler can unsubscribe itself by reference and fire only
            // once.
            void Completed()
            {
                webView.WebViewInitialized -= Completed;
                gate.Signal();
            }
 
            webView.WebViewInitialized += Completed;
        }
        return gate;
    }

    /// <summary>
    /// Set only after InitializeBrowser was invoked without throwing; passed to
    /// ShouldStartWithoutWindow together with IsBrowserInitialized.
    /// </summary>
    private bool _hiddenStartRequested;
    /// <summary>
    /// Keeps the hidden-start warning to a single log entry per window, however often the start is
    /// attempted.
    /// </summary>
    private bool _hiddenStartFailureJournaled;

    /// <summary>
    /// Starts the shell's drawing surface while the window has not been shown yet, at the
    /// window's current size, so the first showing reveals a client area that is already
    /// laid out.
    /// </summary>
    private void StartBrowserWithoutWindow()
    {
        // The decision takes whether the window is visible and whether a start was already
        // requested or the browser is already up.
        if (!DrawingSurfaceStart.ShouldStartWithoutWindow(
            IsVisible,
            _hiddenStartRequested || ShellWebView.IsBrowserInitialized))
        {
            return;
        }

        (int width, int height) size = DrawingSurfaceStart.SizeFor(
            Width, Height, MinWidth, MinHeight);
        try
        {
            // InitializeBrowser(int, int) is looked up across public and non-public instance
            // members of WebView; without it the failure is journaled and the surface comes up
            // when the window is first shown.
            MethodInfo? initialize = typeof(WebView).GetMethod(
                "InitializeBrowser",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                [typeof(int), typeof(int)]);
            if (initialize is null)
            {
                // A null failure marks the missing-method case, as opposed to the invocation
                // throwing.
                JournalHiddenStartFailure(failure: null);
                return;
            }

            // Invoked with the size DrawingSurfaceStart.SizeFor derived from the window's Width,
            // Height and minimums.
            initialize.Invoke(ShellWebView, [size.width, size.height]);
            _hiddenStartRequested = true;
            AppLog.For(LogSource.App).Information(
                "The window has not been shown, so the shell starts its drawing surface " +
                "without it ({Width}x{Height}).",
                size.width, size.height);
        }
        catch (Exception ex)
        {
            // Failures from reflection invocation arrive here too, usually wrapped in a
            // TargetInvocationException.
            JournalHiddenStartFailure(ex);
        }
    }

    /// <summary>
    /// Logs the first failure only; the warning text tells the reader that reports drawn before the
    /// window is shown lack their chart.
    /// </summary>
    private void JournalHiddenStartFailure(Exception? failure)
    {
        if (_hiddenStartFailureJournaled)
        {
            return;
        }

        _hiddenStartFailureJournaled = true;
        AppLog.For(LogSource.App).Warning(
            failure,
            "The shell could not start its drawing surface without the window; it comes up when " +
            "the window is first shown, and a report drawn before that says its chart is missing.");
    }

    /// <summary>
    /// Exposes a HostActionBridge to page JavaScript as fentatiaHostActions, once per window.
    /// Routes the page reports are normalized by ShellNavigation.NormalizeRoute into _shellRoute,
    /// so a later reload or host retry reopens the same page; bridge messages go to the action feed
    /// when there is one.
    /// </summary>
    private void RegisterHostBridge()
    {
        if (_bridgeRegistered)
        {
            return;
        }

        _bridgeRegistered = true;
        _hostBridge = new HostActionBridge(
            this,
            _webHost,
            this,
            _heartbeat,
            OsThemeToken,
            _paths,
            _text)
        {
            RouteReported = route => _shellRoute = ShellNavigation.NormalizeRoute(route),
            Report = (message, isError) => _actionFeed?.Report(message, isError),
        };
        ShellWebView.RegisterJavascriptObject("fentatiaHostActions", _hostBridge);
    }

    /// <summary>
    /// A route that was never reported opens the home page.
    /// </summary>
    private string ShellRoute => _shellRoute ?? "home";

    /// <summary>
    /// Does nothing before readiness; with the host down it paints the offline page, which also
    /// arms the retry, instead of loading a URL nobody answers.
    /// </summary>
    private void NavigateShell()
    {
        if (!_webReady)
        {
            return;
        }
        if (!_webHost.IsRunning)
        {
            PaintShellUnavailable();
            return;
        }
        LoadShellUrl();
    }

    /// <summary>
    /// Resetting _shellNoticeShown lets the offline page be painted again the next time the host is
    /// lost, and the retry timer stops because the host is up. The URL is built from the host, the
    /// current route (home when none was reported) and the OS theme token.
    /// </summary>
    private void LoadShellUrl()
    {
        if (!_webHost.IsRunning)
        {
            return;
        }
        _shellNoticeShown = false;
        StopShellRetry();
        ShellWebView.LoadUrl(ShellNavigation.Url(_webHost, ShellRoute, OsThemeToken()), null);
    }

    /// <summary>
    /// Public entry for reloading; ignored before readiness instead of being queued.
    /// </summary>
    public void ReloadShell()
    {
        if (_webReady)
        {
            NavigateShell();
        }
    }

    /// <summary>
    /// Set by the owner to restart the web host; a true result counts as success only if IsRunning
    /// also holds afterwards. Without it the offline page is shown but no retry timer is started.
    /// </summary>
    internal Func<Task<bool>>? ShellHostRetry { get; set; }

    /// <summary>
    /// May be called from any thread; the fields are written on the UI thread. Before readiness
    /// only the port and reason are stored for the next offline page; after it the offline page is
    /// repainted even if already shown, so the new cause appears.
    /// </summary>
    internal void ReportShellHostUnavailable(int port, string reason)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _shellHostPort = port;
            _shellHostFailure = reason;
            if (_webReady)
            {
                PaintShellUnavailable(force: true);
            }
        });
    }

    private bool _shellNoticeShown;

    /// <summary>
    /// Loads the offline page as a data URL at most once until LoadShellUrl clears the flag, unless
    /// force is set. The port falls back to the configured Options.Port when no failure port was
    /// reported, and dark follows the effective theme. The retry is armed on every call, whether or
    /// not the page was painted.
    /// </summary>
    private void PaintShellUnavailable(bool force = false)
    {
        if (!_shellNoticeShown || force)
        {
            _shellNoticeShown = true;
            ShellWebView.LoadUrl(
                ShellUnavailablePage.BuildDataUrl(
                    port: _shellHostPort ?? _webHost.Options.Port,
                    logsDirectory: _paths?.LogsDirectory,
                    reason: _shellHostFailure,
                    dark: !ThemeManager.IsEffectiveLight()),
                null);
        }

        ArmShellRetry();
    }

    private bool _shellRetryInFlight;
    private DispatcherTimer? _shellRetry;

    /// <summary>
    /// The timer is created once and reused; calling Start on it again leaves it ticking at the
    /// same interval.
    /// </summary>
    private void ArmShellRetry()
    {
        if (ShellHostRetry is null)
        {
            return;
        }

        if (_shellRetry is null)
        {
            _shellRetry = new DispatcherTimer { Interval = ShellRetryInterval };
            _shellRetry.Tick += OnShellRetryTick;
        }
        _shellRetry.Start();
    }

    private void StopShellRetry() => _shellRetry?.Stop();

    /// <summary>
    /// Runs on the UI thread every ShellRetryInterval. A host that came back on its own leads
    /// straight to NavigateShell, and LoadShellUrl stops the timer. Otherwise only one retry runs
    /// at a time: if an attempt starts at the 5 s tick and takes 12 s, the ticks at 10 s and 15 s
    /// are dropped.
    /// </summary>
    private void OnShellRetryTick(object? sender, EventArgs e)
    {
        if (_webHost.IsRunning)
        {
            NavigateShell();
            return;
        }
        if (_shellRetryInFlight)
        {
            return;
        }

        _shellRetryInFlight = true;
        // Not awaited; RetryShellHostAsync catches its own exceptions and clears the in-flight
        // flag.
        _ = RetryShellHostAsync();
    }

    /// <summary>
    /// ShellHostRetry is read once into a local, so a reset to null between the check and the call
    /// cannot fault. The flag is cleared in finally, so a throwing attempt does not block later
    /// ticks.
    /// </summary>
    private async Task RetryShellHostAsync()
    {
        try
        {
            Func<Task<bool>>? retry = ShellHostRetry;
            if (retry is not null && await retry() && _webHost.IsRunning)
            {
                NavigateShell();
            }
        }
        catch (Exception ex)
        {
            AppLog.For(LogSource.App).Warning(ex, "Retrying the web dashboard from the shell window failed.");
        }
        finally
        {
            _shellRetryInFlight = false;
        }
    }

    /// <summary>
    /// Subscribes once per window, whether EnsureShellWebAsync runs once or many times.
    /// </summary>
    private void ArmFailureJournal()
    {
        if (_failureJournalArmed)
        {
            return;
        }

        _failureJournalArmed = true;
        ShellWebView.UnhandledAsyncException += OnWebViewUnhandledAsyncException;
    }

    /// <summary>
    /// Classifies by the exception's type name: names starting with RenderProcess are logged as
    /// errors (the renderer died), anything else as a warning. A null exception reads as "unknown
    /// failure" and an empty frame name as "main".
    /// </summary>
    private static void OnWebViewUnhandledAsyncException(UnhandledAsyncExceptionEventArgs args)
    {
        string kind = args.Exception?.GetType().Name ?? "unknown failure";
        string pane = string.IsNullOrEmpty(args.FrameName) ? "main" : args.FrameName!;

        // A render-process exception means the page's renderer died; anything else is a
        // recoverable unhandled error.
        if (kind.StartsWith("RenderProcess", StringComparison.Ordinal))
        {
            AppLog.For(LogSource.App, "Web surface").Error(
                args.Exception,
                "The web surface render process died ({Kind}) on frame {Pane:l}", kind, pane);
            return;
        }

        AppLog.For(LogSource.App, "Web surface").Warning(
            args.Exception,
            "The web surface reported an unhandled error ({Kind}) on frame {Pane:l}", kind, pane);
    }

    /// <summary>
    /// Called from ReleaseWebSurface, so the pulse is recorded once when the surface is torn down.
    /// </summary>
    private void JournalWebSurfaceClose()
    {
        _heartbeat.JournalPulseAtClose();
    }

    private bool _contextMenuSuppressed;

    /// <summary>
    /// Sets the underlying browser's public ContextMenuHandler property by reflection. A missing
    /// browser or property returns without setting the flag, so the next readiness pass tries
    /// again; after one success it is not installed again.
    /// </summary>
    private void InstallContextMenuSuppression()
    {
        if (_contextMenuSuppressed)
        {
            return;
        }

        try
        {
            object? browser = ResolveUnderlyingBrowser();
            if (browser is null)
            {
                return;
            }

            PropertyInfo? handlerProperty = browser.GetType().GetProperty(
                "ContextMenuHandler", BindingFlags.Instance | BindingFlags.Public);
            if (handlerProperty is null)
            {
                return;
            }

            // Replaces whatever context-menu handler the browser had before.
            handlerProperty.SetValue(browser, new SuppressNonEditableContextMenuHandler());
            _contextMenuSuppressed = true;
        }
        catch (Exception ex)
        {
            AppLog.For(LogSource.App).Warning(
                ex, "Installing the context-menu suppression handler failed.");
        }
    }

    private bool _html5FullscreenRouted;

    /// <summary>
    /// Same reflection pattern as the context-menu install, using the browser's public
    /// DisplayHandler property.
    /// </summary>
    private void InstallHtml5FullscreenRouting()
    {
        if (_html5FullscreenRouted)
        {
            return;
        }

        try
        {
            object? browser = ResolveUnderlyingBrowser();
            if (browser is null)
            {
                return;
            }

            PropertyInfo? handlerProperty = browser.GetType().GetProperty(
                "DisplayHandler", BindingFlags.Instance | BindingFlags.Public);
            if (handlerProperty is null)
            {
                return;
            }

            // Replaces the browser's display handler, so only fullscreen changes are handled by
            // this window from here on.
            handlerProperty.SetValue(browser, new Html5FullscreenDisplayHandler(this));
            _html5FullscreenRouted = true;
        }
        catch (Exception ex)
        {
            AppLog.For(LogSource.App).Warning(
                ex, "Installing the HTML5 fullscreen routing handler failed.");
        }
    }

    /// <summary>Clears the context menu for non-editable targets; editable ones keep theirs.</summary>
    private sealed class SuppressNonEditableContextMenuHandler : ContextMenuHandler
    {
        /// <summary>
        /// Clearing the model leaves no menu items for non-editable targets; for editable ones the
        /// engine's default menu is left untouched.
        /// </summary>
        protected override void OnBeforeContextMenu(
            CefBrowser browser,
            CefFrame frame,
            CefContextMenuParams state,
            CefMenuModel model)
        {
            if (!state.IsEditable)
            {
                model.Clear();
            }
        }
    }

    /// <summary>Routes CEF's HTML5 fullscreen enter/exit into <see cref="MainWindow.SetHtml5FullScreen"/>.</summary>
    private sealed class Html5FullscreenDisplayHandler : DisplayHandler
    {
        private readonly MainWindow window;

        public Html5FullscreenDisplayHandler(MainWindow window)
        {
            this.window = window;
        }

        /// <summary>
        /// May be called on a CEF thread; SetHtml5FullScreen posts to the UI thread itself.
        /// </summary>
        protected override void OnFullscreenModeChange(CefBrowser browser, bool fullscreen)
        {
            window.SetHtml5FullScreen(fullscreen);
        }
    }

    /// <summary>
    /// Uses the current OS appearance token; OnOsColorValuesChanged calls the overload with the
    /// token taken from its event instead.
    /// </summary>
    private void PushThemeToWeb()
    {
        PushThemeToWeb(OsThemeToken());
    }

    /// <summary>
    /// Ignored before readiness; OnShellNavigated pushes again after each main-frame load. The same
    /// script goes to the bridge's detached windows, so they follow the same theme.
    /// </summary>
    private void PushThemeToWeb(string osResolved)
    {
        if (!_webReady)
        {
            return;
        }

        // The script checks window.fentatiaTheme first, so it does nothing on a page without the
        // theme helper, such as the offline page.
        string script =
            $"if(window.fentatiaTheme){{window.fentatiaTheme.osResolved='{osResolved}';" +
            $"window.fentatiaTheme.apply('{ThemeManager.PageToken}');}}";
        // The OS appearance token and ThemeManager.PageToken are passed into the page's apply call
        // as single-quoted JavaScript strings.
        ShellWebView.ExecuteScript(script);
        _hostBridge?.PushThemeToDetachedWindows(script);
    }

    /// <summary>
    /// Prefers the settings captured in OnLoaded and falls back to the window's PlatformSettings.
    /// When both are null the comparison with Dark is false, so the token reports a system that is
    /// not dark.
    /// </summary>
    private string OsThemeToken()
    {
        var settings = _platformSettings ?? PlatformSettings;
        bool systemIsDark = settings?.GetColorValues().ThemeVariant
                            == Avalonia.Platform.PlatformThemeVariant.Dark;
        return ThemeManager.SystemAppearanceToken(systemIsDark);
    }

    // ── Zoom (page zoom through WebView.ZoomPercentage, persisted by the placement service) ──
    private double _lastZoomFactor = 1.0;
    /// <summary>
    /// Keeps StartZoom, which runs on every readiness, from subscribing its handlers twice.
    /// </summary>
    private bool _zoomNavHooked;

    /// <summary>
    /// Applies the persisted factor (1.0 without a placement service) on every readiness, but hooks
    /// Navigated and ScalingChanged only once.
    /// </summary>
    private void StartZoom()
    {
        ApplyZoomFactor(_placement?.ZoomFactor ?? 1.0);

        if (_zoomNavHooked)
        {
            return;
        }
        _zoomNavHooked = true;

        ShellWebView.Navigated += OnShellNavigated;
        ScalingChanged += OnScalingChangedReconcileZoom;
    }

    /// <summary>
    /// Stops a pending settle and unhooks ScalingChanged; called from ReleaseWebSurface.
    /// </summary>
    private void StopZoomWatch()
    {
        _zoomSettle?.Stop();

        if (_zoomNavHooked)
        {
            ScalingChanged -= OnScalingChangedReconcileZoom;
        }
    }

    /// <summary>
    /// Only main-frame navigations (empty frame name) reapply the zoom and theme, because a newly
    /// loaded document starts without what was pushed into the previous one.
    /// </summary>
    private void OnShellNavigated(string url, string frameName)
    {
        if (!string.IsNullOrEmpty(frameName))
        {
            return;
        }

        ApplyZoomFactor(_placement?.ZoomFactor ?? 1.0);
        PushThemeToWeb();
    }

    /// <summary>
    /// Posted to the UI thread; a ratio reported before the window has loaded, or one DesktopZoom
    /// rejects, is dropped. Valid reports are debounced through ScheduleZoomSettle.
    /// </summary>
    void IShellZoomControl.ReportDevicePixelRatio(double devicePixelRatio) =>
        Dispatcher.UIThread.Post(() =>
        {
            if (!IsLoaded || !DesktopZoom.IsValidFactor(devicePixelRatio))
            {
                return;
            }

            _lastDpr = devicePixelRatio;
            ScheduleZoomSettle();
        });

    private void OnScalingChangedReconcileZoom(object? sender, EventArgs e)
    {
        ScheduleZoomSettle();
    }

    /// <summary>
    /// Each ratio report or scaling change restarts this delay, so a burst of them settles into one
    /// zoom update 250 ms after the last.
    /// </summary>
    private const int ZoomSettleMs = 250;
    /// <summary>
    /// Factors closer than this count as equal, so floating-point noise neither persists a new zoom
    /// nor announces one.
    /// </summary>
    private const double ZoomEpsilon = 1e-4;
    private double _lastDpr;
    private DispatcherTimer? _zoomSettle;

    /// <summary>
    /// The timer is created once; Stop followed by Start restarts its full interval.
    /// </summary>
    private void ScheduleZoomSettle()
    {
        if (_zoomSettle is null)
        {
            _zoomSettle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ZoomSettleMs) };
            _zoomSettle.Tick += OnZoomSettleTick;
        }
        _zoomSettle.Stop();
        _zoomSettle.Start();
    }

    /// <summary>
    /// Derives the page zoom from the last reported device pixel ratio and the window's
    /// RenderScaling through DesktopZoom. A result within ZoomEpsilon of the current factor changes
    /// nothing and is not announced.
    /// </summary>
    private void OnZoomSettleTick(object? sender, EventArgs e)
    {
        _zoomSettle!.Stop();

        if (!DesktopZoom.IsValidFactor(_lastDpr))
        {
            return;
        }

        double factor = DesktopZoom.FactorFromDevicePixelRatio(_lastDpr, RenderScaling);
        if (Math.Abs(factor - _lastZoomFactor) < ZoomEpsilon)
        {
            return;
        }

        // Recorded first, so the next report compares against the new factor; then persisted,
        // pushed to the page and announced.
        _lastZoomFactor = factor;
        _placement?.UpdateZoom(factor);
        PushZoomToWeb(factor);
        AnnounceZoom(factor);
    }

    /// <summary>
    /// Skipped when the feed or localizer is absent, as with the parameterless constructor;
    /// otherwise reports the localized Zoom_Announced text with the percentage from
    /// DesktopZoom.ToPercent.
    /// </summary>
    private void AnnounceZoom(double factor)
    {
        if (_actionFeed is null || _text is null)
        {
            return;
        }

        _actionFeed.Report(_text["Zoom_Announced", DesktopZoom.ToPercent(factor)], false);
    }

    /// <summary>
    /// Sanitizes the factor before use. A failure to set ZoomPercentage is only logged; the factor
    /// is still recorded and pushed, so the page helper and the epsilon check work from the
    /// requested value.
    /// </summary>
    private void ApplyZoomFactor(double factor)
    {
        factor = DesktopZoom.SanitizeFactor(factor);

        try
        {
            ShellWebView.ZoomPercentage = factor;
        }
        catch (Exception ex)
        {
            AppLog.For(LogSource.App).Warning(ex, "Applying the desktop zoom failed.");
        }

        _lastZoomFactor = factor;
        PushZoomToWeb(factor);
    }

    /// <summary>
    /// Ignored before readiness. The page helper receives a whole percentage from
    /// DesktopZoom.ToPercent.
    /// </summary>
    private void PushZoomToWeb(double factor)
    {
        if (!_webReady)
        {
            return;
        }

        int percentage = DesktopZoom.ToPercent(factor);
        // Guarded by a check for window.fentatiaZoom, so pages without the helper ignore it.
        ShellWebView.ExecuteScript(
            $"if(window.fentatiaZoom){{window.fentatiaZoom.set({percentage});}}");
    }

    /// <summary>
    /// Posted to the UI thread. The reset value is persisted before it is applied, so a navigation
    /// in between reapplies 1.0 too.
    /// </summary>
    void IShellZoomControl.ResetZoom() => Dispatcher.UIThread.Post(() =>
    {
        _placement?.UpdateZoom(1.0);
        ApplyZoomFactor(1.0);
        AnnounceZoom(1.0);
    });

    /// <summary>
    /// Re-sends the last applied factor without changing it, for a page that lost its zoom state.
    /// </summary>
    void IShellZoomControl.SyncZoomToWeb() => Dispatcher.UIThread.Post(() =>
        PushZoomToWeb(_lastZoomFactor));

    /// <summary>
    /// InvokeAsync with a Task-returning delegate completes when the async setup finishes, not
    /// merely when it starts.
    /// </summary>
    Task IShellWebView.EnsureReadyAsync() => Dispatcher.UIThread.InvokeAsync(EnsureShellWebAsync);

    /// <summary>
    /// A request before readiness is dropped, not queued.
    /// </summary>
    void IShellWebView.Navigate(string url)
    {
        if (_webReady)
        {
            ShellWebView.LoadUrl(url, null);
        }
    }

    bool IShellChartBridge.IsReady => _webReady;

    Task IShellWebView.AddInitScriptAsync(string js) => AddInitScriptAsync(js);

    /// <summary>Runs <paramref name="js"/> in every JavaScript context the shell page creates.
    /// Hooked once.</summary>
    private Task AddInitScriptAsync(string js)
    {
        // Only the first script passed is hooked; later calls return without adding theirs. The
        // hook runs on every JavaScript context the shell page creates, so each load gets the
        // script again.
        if (!_initScriptHooked)
        {
            _initScriptHooked = true;
            ShellWebView.JavascriptContextCreated += _ => ShellWebView.ExecuteScript(js, null);
        }
        return Task.CompletedTask;
    }

    Task<string?> IShellChartBridge.ExecuteScriptAsync(string script) => ExecuteScriptAsync(script);

    /// <summary>
    /// Evaluates <paramref name="script"/> on the shell page and returns its JSON-serialized
    /// result, or null when the shell is not ready or the script threw.
    /// </summary>
    private async Task<string?> ExecuteScriptAsync(string script)
    {
        // Runs on the UI thread. The script is wrapped as the return expression of a function and
        // the result is JSON.stringify'd, so callers get JSON text: 1+1 gives "2", and a result
        // that stringifies to undefined becomes "null". The newline before the closing parenthesis
        // keeps a script ending in a // comment from swallowing it.
        return await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            if (!_webReady)
            {
                return null;
            }

            string expr = "return (JSON.stringify((function(){ return (" + script + "\n); })()) ?? \"null\");";

            try
            {
                return await ShellWebView.EvaluateScript<string>(expr);
            }
            catch (WebView.JavascriptException)
            {
                return null;
            }
        });
    }

    // ── Screenshot capture via Chrome DevTools Protocol (CDP) ─────────────────────────────────
    private readonly ConcurrentDictionary<int, TaskCompletionSource<byte[]?>> _cdpPending = new();
    /// <summary>
    /// Kept alive for the window's lifetime, because disposing the registration removes the
    /// DevTools observer.
    /// </summary>
    private CefRegistration? _cdpRegistration;
    private CefDevToolsMessageObserver? _cdpObserver;
    /// <summary>
    /// Raised with Interlocked.Increment, so each capture gets its own message ID even when
    /// captures overlap.
    /// </summary>
    private int _cdpMessageId;

    Task<ShellScreenshotResult> IShellWebView.CapturePngAsync(Stream destination, string? region) =>
        CapturePngAsync(destination, region);

    /// <summary>
    /// With the shell not ready, it returns a failure result without touching the stream. The CDP
    /// path writes only once it has bytes and then returns a non-null result, so the html2canvas
    /// fallback never follows a partial CDP write.
    /// </summary>
    private async Task<ShellScreenshotResult> CapturePngAsync(Stream destination, string? region)
    {
        if (!_webReady)
        {
            return new ShellScreenshotResult(
                Success: false,
                Error: "The shell webview is not ready.",
                VisibleRegions: Array.Empty<string>(),
                Region: null,
                PixelWidth: null,
                PixelHeight: null);
        }

        // ConfigureAwait(true) keeps the continuation on the UI context that the script and
        // capture helpers expect.
        ShellScreenshotResult? cdp = await CapturePngViaCdpAsync(destination, region).ConfigureAwait(true);
        if (cdp is not null)
        {
            return cdp;
        }

        return await CaptureViaHtml2CanvasAsync(destination, region).ConfigureAwait(true);
    }

    // ── CDP screenshot (primary) ─────────────────────────────────────────────────────────────────

    /// <summary>Faithful screenshot via Chrome DevTools Protocol on the owning browser host.
    /// Returns null (so html2canvas takes over) when target resolution or the CDP call is unavailable.</summary>
    private async Task<ShellScreenshotResult?> CapturePngViaCdpAsync(Stream destination, string? region)
    {
        // The region is JSON-serialized, so a null region reaches the script as the literal null,
        // meaning the whole window.
        string? resolve = await ExecuteScriptAsync(UiAutomationScript.Call(
            $"resolveCaptureTarget({JsonSerializer.Serialize(region)})")).ConfigureAwait(true);
        // An empty or "null" answer means the helper or the shell page is not available, so
        // html2canvas is tried.
        if (string.IsNullOrEmpty(resolve) || resolve == "null")
        {
            return null;
        }

        string? targetRegion;
        IReadOnlyList<string> visibleRegions;
        CdpClip? clip;
        double dpr;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(resolve);
            JsonElement root = doc.RootElement;
            // A target error is not reported here: the fallback resolves the same target again and
            // reports the error with its visible regions.
            if (root.TryGetProperty("error", out _))
            {
                return null;
            }
            visibleRegions = ReadVisibleRegions(root);
            targetRegion = root.TryGetProperty("region", out JsonElement r) && r.ValueKind == JsonValueKind.String
                ? r.GetString() : null;
            // A missing or non-numeric dpr is taken as 1.0.
            dpr = root.TryGetProperty("dpr", out JsonElement d) && d.ValueKind == JsonValueKind.Number
                ? d.GetDouble() : 1.0;
            clip = ReadClip(root);
        }
        catch (JsonException)
        {
            return null;
        }

        // No reachable browser host means no DevTools call, so html2canvas takes over.
        CefBrowserHost? host = ResolveBrowserHost();
        if (host is null)
        {
            return null;
        }

        // Execute Page.captureScreenshot via CEF's native DevTools bridge, on CEF's UI thread.
        int messageId = Interlocked.Increment(ref _cdpMessageId);
        // Continuations run asynchronously, so the observer thread that completes the source does
        // not run the awaiting capture inline.
        var completion = new TaskCompletionSource<byte[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the task is posted, so a result arriving quickly finds its entry.
        _cdpPending[messageId] = completion;

        // The DevTools call must run on CEF's UI thread. When the task cannot even be posted, the
        // entry is removed and the capture falls back at once.
        if (!CefRuntime.PostTask(CefThreadId.UI, new CefActionTask(() =>
        {
            try
            {
                // The observer is registered on the first capture only and shares _cdpPending, so
                // results are matched to captures by message ID.
                EnsureObserverRegistered(host);
                using CefDictionaryValue paramsDict = BuildCaptureParams(clip, dpr);
                int result = host.ExecuteDevToolsMethod(
                    messageId, "Page.captureScreenshot", paramsDict);
                if (result == 0)
                {
                    // The command could not be queued — don't leave the capture waiting.
                    CompleteCdp(messageId, null);
                }
            }
            catch (Exception ex)
            {
                AppLog.For(LogSource.App).Warning(
                    ex, "CDP Page.captureScreenshot dispatch failed.");
                // Completing with null makes the awaiting capture fall back without waiting for
                // the 10 s timeout.
                CompleteCdp(messageId, null);
            }
        })))
        {
            _cdpPending.TryRemove(messageId, out _);
            return null;
        }

        // Waits at most 10 s. On timeout the entry is removed, so a result that arrives later
        // finds nothing in the observer's TryRemove and is dropped.
        Task winner = await Task.WhenAny(
            completion.Task,
            Task.Delay(TimeSpan.FromSeconds(10))).ConfigureAwait(true);
        if (!ReferenceEquals(winner, completion.Task))
        {
            _cdpPending.TryRemove(messageId, out _);
            AppLog.For(LogSource.App).Warning(
                "CDP screenshot timed out; falling back to html2canvas.");
            return null;
        }

        byte[]? bytes = await completion.Task.ConfigureAwait(true);
        // A failed, empty or undecodable DevTools result arrives as null or empty and leads to the
        // fallback.
        if (bytes is null || bytes.Length == 0)
        {
            return null;
        }

        // The PNG is written unchanged; its pixel size is then read from the header rather than
        // computed from the clip.
        await destination.WriteAsync(bytes, CancellationToken.None).ConfigureAwait(true);

        (int? width, int? height) = ReadPngPixelSize(bytes);

        return new ShellScreenshotResult(
            Success: true,
            Error: null,
            VisibleRegions: visibleRegions,
            Region: targetRegion,
            PixelWidth: width,
            PixelHeight: height);
    }

    /// <summary>
    /// TryRemove makes sure each message ID completes at most once across the observer, the
    /// dispatch-failure path and the timeout.
    /// </summary>
    private void CompleteCdp(int messageId, byte[]? bytes)
    {
        if (_cdpPending.TryRemove(messageId, out TaskCompletionSource<byte[]?>? tcs))
        {
            tcs.TrySetResult(bytes);
        }
    }

    /// <summary>Reaches CEF's browser host through the WebView's underlying browser object.</summary>
    private CefBrowserHost? ResolveBrowserHost()
    {
        try
        {
            object? browser = ResolveUnderlyingBrowser();
            if (browser is null)
            {
                return null;
            }
            // GetBrowser is looked up on the underlying browser's runtime type; a missing method
            // or a result that is not a CefBrowser yields null.
            MethodInfo? gh = browser.GetType().GetMethod("GetBrowser",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return gh?.Invoke(browser, null) is CefBrowser cb ? cb.GetHost() : null;
        }
        catch (Exception ex)
        {
            AppLog.For(LogSource.App).Warning(
                ex, "Reaching the CEF browser host for CDP capture failed.");
            return null;
        }
    }

    private object? ResolveUnderlyingBrowser()
    {
        // UnderlyingBrowser is read by reflection (public or non-public) from WebView; the result
        // is null when the property is absent or has no value yet.
        PropertyInfo? property = typeof(WebView).GetProperty(
            "UnderlyingBrowser",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        return property?.GetValue(ShellWebView);
    }

    /// <summary>
    /// Called only on CEF's UI thread from the posted capture task, so the null check and
    /// assignment run on a single thread.
    /// </summary>
    private void EnsureObserverRegistered(CefBrowserHost host)
    {
        if (_cdpObserver is not null)
        {
            return;
        }
        _cdpObserver = new DevToolsResultObserver(_cdpPending);
        _cdpRegistration = host.AddDevToolsMessageObserver(_cdpObserver);
    }

    /// <summary>
    /// Entries still waiting in _cdpPending are not completed here; their captures end through the
    /// 10 s timeout. The fields are cleared in finally, so a later capture registers a fresh
    /// observer.
    /// </summary>
    private void DisposeCdpCapture()
    {
        try
        {
            _cdpRegistration?.Dispose();
        }
        catch (Exception ex)
        {
            AppLog.For(LogSource.App).Warning(
                ex, "Disposing the CDP DevTools observer registration failed.");
        }
        finally
        {
            _cdpRegistration = null;
            _cdpObserver = null;
        }
    }

    /// <summary>Builds the <see cref="CefDictionaryValue"/> for <c>Page.captureScreenshot</c>
    /// with the clip params in CDP's expected shape.</summary>
    private static CefDictionaryValue BuildCaptureParams(CdpClip? clip, double dpr)
    {
        // Asks for PNG taken from the compositor surface. With a clip, the scale carries the
        // device pixel ratio: a 200x100 CSS clip at dpr 1.5 yields a 300x150 image, and a
        // non-positive dpr is replaced by 1.
        var dict = CefDictionaryValue.Create();
        dict.SetString("format", "png");
        dict.SetBool("fromSurface", true);
        if (clip is { } c)
        {
            var clipDict = CefDictionaryValue.Create();
            clipDict.SetDouble("x", c.X);
            clipDict.SetDouble("y", c.Y);
            clipDict.SetDouble("width", c.Width);
            clipDict.SetDouble("height", c.Height);
            clipDict.SetDouble("scale", dpr > 0 ? dpr : 1.0);
            dict.SetDictionary("clip", clipDict);
        }
        return dict;
    }

    /// <summary>Parses the JS target's <c>clip</c> object. <c>null</c> = whole-surface capture.</summary>
    private static CdpClip? ReadClip(JsonElement root)
    {
        // An absent clip or a JSON null clip (the whole-window case) returns null, and the capture
        // then covers the whole surface.
        if (!root.TryGetProperty("clip", out JsonElement clipElement) ||
            clipElement.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        return new CdpClip(
            clipElement.GetProperty("x").GetDouble(),
            clipElement.GetProperty("y").GetDouble(),
            clipElement.GetProperty("width").GetDouble(),
            clipElement.GetProperty("height").GetDouble());
    }

    /// <summary>
    /// Reads pixel width/height from the PNG IHDR chunk (bytes 16–23, big-endian). Both are
    /// null on a malformed header.
    /// </summary>
    private static (int? Width, int? Height) ReadPngPixelSize(byte[] png)
    {
        // A PNG starts with an 8-byte signature, a 4-byte chunk length and the 4-byte IHDR type,
        // so width and height follow as big-endian integers; fewer than 24 bytes means no size.
        // Example: width bytes 00 00 05 00 give 1280.
        if (png.Length < 24)
        {
            return (null, null);
        }

        int width = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
        int height = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
        // A value with the top bit set shifts into a negative int and, like zero, reports no size.
        return (width > 0 ? width : null, height > 0 ? height : null);
    }

    // ── html2canvas fallback ──────────────────────────────────────────────────

    private async Task<ShellScreenshotResult> CaptureViaHtml2CanvasAsync(Stream destination, string? region)
    {
        // beginCapture's own answer is not used; pollCapture is read every 150 ms for up to 20 s.
        // Its answer is either pending (keep polling), an error (a failure result listing the
        // page's visible regions) or a PNG data URL.
        await ExecuteScriptAsync(UiAutomationScript.Call(
            $"beginCapture({JsonSerializer.Serialize(region)})")).ConfigureAwait(true);
        DateTime deadline = DateTime.UtcNow + TimeSpan.FromSeconds(20);
        while (DateTime.UtcNow < deadline)
        {
            string? state = await ExecuteScriptAsync(UiAutomationScript.Call("pollCapture()")).ConfigureAwait(true);
            // An empty or "null" answer (no shell, or the helper missing) is polled again rather
            // than failing at once.
            if (!string.IsNullOrEmpty(state) && state != "null")
            {
                try
                {
                    using JsonDocument doc = JsonDocument.Parse(state);
                    JsonElement root = doc.RootElement;
                    if (root.TryGetProperty("error", out JsonElement err))
                    {
                        AppLog.For(LogSource.App).Warning("html2canvas capture failed: {Error}", err.GetString());
                        return new ShellScreenshotResult(
                            Success: false,
                            Error: err.GetString(),
                            VisibleRegions: ReadVisibleRegions(root),
                            Region: null,
                            PixelWidth: null,
                            PixelHeight: null);
                    }
                    // A pending answer has no data property and no error, so it falls through to
                    // the delay.
                    if (root.TryGetProperty("data", out JsonElement data))
                    {
                        string? b64 = data.GetString();
                        if (b64 is not null && b64.Length > 0)
                        {
                            // The data URL's base64 part follows the first comma (for example
                            // "data:image/png;base64,..."); a string with no comma is decoded
                            // whole.
                            int comma = b64.IndexOf(',');
                            byte[] bytes = Convert.FromBase64String(comma >= 0 ? b64[(comma + 1)..] : b64);
                            await destination.WriteAsync(bytes, CancellationToken.None).ConfigureAwait(true);
                            bool succeeded = true;
                            IReadOnlyList<string> visibleRegions = ReadVisibleRegions(root);
                            string? targetRegion = root.TryGetProperty("region", out JsonElement targetRegionElement)
                                && targetRegionElement.ValueKind == JsonValueKind.String
                                    ? targetRegionElement.GetString()
                                    : null;
                            // Width and height come from the page's canvas, not from the PNG
                            // header as on the DevTools path.
                            int? width = root.TryGetProperty("width", out JsonElement w)
                                ? w.GetInt32() : null;
                            int? height = root.TryGetProperty("height", out JsonElement h)
                                ? h.GetInt32() : null;

                            return new ShellScreenshotResult(
                                Success: succeeded,
                                Error: null,
                                VisibleRegions: visibleRegions,
                                Region: targetRegion,
                                PixelWidth: width,
                                PixelHeight: height);
                        }
                    }
                }
                catch (JsonException)
                {
                    // Not valid JSON — keep polling.
                }
                catch (FormatException ex)
                {
                    // A data URL that is not valid base64 ends the capture at once, because
                    // polling again would return the same data.
                    AppLog.For(LogSource.App).Warning(ex, "Decoding the html2canvas PNG failed.");
                    return new ShellScreenshotResult(
                        Success: false,
                        Error: "The screenshot PNG was invalid.",
                        VisibleRegions: Array.Empty<string>(),
                        Region: null,
                        PixelWidth: null,
                        PixelHeight: null);
                }
            }
            // Awaited without ConfigureAwait, so polling stays on the UI context.
            await Task.Delay(150);
        }
        // Reached when neither data nor an error arrived within 20 s.
        AppLog.For(LogSource.App).Warning("html2canvas capture did not complete within the timeout.");
        return new ShellScreenshotResult(
            Success: false,
            Error: "Screenshot capture timed out.",
            VisibleRegions: Array.Empty<string>(),
            Region: null,
            PixelWidth: null,
            PixelHeight: null);
    }

    /// <summary>
    /// An absent or non-array visibleRegions gives an empty list; JSON null entries and blank names
    /// are dropped.
    /// </summary>
    private static IReadOnlyList<string> ReadVisibleRegions(JsonElement root)
    {
        if (!root.TryGetProperty("visibleRegions", out JsonElement visibleRegionsElement) ||
            visibleRegionsElement.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        return visibleRegionsElement.EnumerateArray()
            .Select(item => item.GetString())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name!)
            .ToArray();
    }

    /// <summary>A CSS-pixel, page-relative capture rectangle.</summary>
    private readonly record struct CdpClip(double X, double Y, double Width, double Height);
}
