/*
 * Renders a browser's identify-code banner and keeps a non-host circuit's entry in the
 * ConnectedBrowsers roster in step with its connection, location and gate state. After the first
 * render it subscribes to navigation, gate and connection events, joins the roster, and arms or
 * stops a page-side idle watch to match the device's IdleReturn. On joining, the component hands
 * itself to the roster as the screen whose ShowCodeAsync and OpenAsync get called. The page calls
 * back through OnDeviceIdle. DisposeAsync undoes the subscriptions, leaves the roster, cancels any
 * code timer and stops an armed idle watch.
 */
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Hosting;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Layout;

/// <summary>
/// What a browser connected to this workbench wears.
/// A non-host circuit joins the <see cref="ConnectedBrowsers"/> roster, shows identify
/// code prompts, and drives navigation on the device's behalf.
/// </summary>
public class DeviceSurface : ComponentBase, IConnectedBrowserScreen, IAsyncDisposable
{
    /// <summary>
    /// Guards the two idle-watch JS calls; each call passes a name and a sentence saying what stays
    /// undone if it fails.
    /// </summary>
    private readonly InteropGuard _interop = new(LogSource.Web, "Remote device");

    /// <summary>
    /// Non-null only while this circuit is listed in the roster; Join and Leave keep that pairing.
    /// </summary>
    private ConnectedBrowser? _entry;
    /// <summary>
    /// Starts as Unknown and is read once from the User-Agent header, in OnInitialized.
    /// </summary>
    private BrowserIdentity _browser = BrowserIdentity.Unknown;
    /// <summary>
    /// The identify code on show; null renders no markup at all.
    /// </summary>
    private string? _code;
    /// <summary>
    /// Belongs to the latest ShowCodeAsync call; replacing or dismissing a code cancels it.
    /// </summary>
    private CancellationTokenSource? _codeTimer;
    /// <summary>
    /// Created when the idle watch is first armed and passed to the page so it can call
    /// OnDeviceIdle; disposed in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<DeviceSurface>? _self;
    /// <summary>
    /// The IdleReturn span the page was last told about, so SyncIdleWatchAsync calls out only on a
    /// change; null means no watch is armed.
    /// </summary>
    private TimeSpan? _watchedIdle;
    private bool _joins;

    [Inject] private CircuitOrigin Origin { get; set; } = null!;
    [Inject] private WebHostOptions Host { get; set; } = null!;
    [Inject] private WebCommandGate Gate { get; set; } = null!;
    [Inject] private StationDeviceContext Device { get; set; } = null!;
    [Inject] private ConnectedBrowsers Browsers { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IHttpContextAccessor HttpContext { get; set; } = null!;
    [Inject] private IStringLocalizer<ShellStrings> L { get; set; } = null!;
    [Inject] private CircuitActivity Activity { get; set; } = null!;

    /// <summary>
    /// Whether this circuit joins the connected browsers roster: not the host's own,
    /// not a loopback circuit, and not on a visitors' showcase.
    /// </summary>
    internal static bool JoinsConnectedBrowsers(CircuitOrigin origin, WebHostOptions host) =>
        !origin.IsHost && !origin.IsLoopback && !host.IsVisitorShowcase;

    protected override void OnInitialized()
    {
        _joins = JoinsConnectedBrowsers(Origin, Host);
        // With no HTTP context on the circuit, FromUserAgent receives null.
        _browser = BrowserIdentity.FromUserAgent(HttpContext.HttpContext?.Request.Headers.UserAgent.ToString());
    }

    protected override async Task OnAfterRenderAsync(Boolean firstRender)
    {
        // Subscribing and joining happen once, after the first render, when JS interop is
        // available for the idle watch.
        if (!firstRender)
        {
            return;
        }

        Nav.LocationChanged += OnLocationChanged;
        Gate.Changed += OnGateChanged;
        Activity.Changed += OnConnectionChanged;
        // Join does nothing here if the circuit is not connected; OnConnectionChanged joins later.
        Join();
        await SyncIdleWatchAsync();

    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_code is not { } code)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "device-identify-band");
        // The alert role with an assertive, atomic live region makes screen readers announce the
        // whole band when a code appears.
        builder.AddAttribute(2, "role", "alert");
        builder.AddAttribute(3, "aria-live", "assertive");
        builder.AddAttribute(4, "aria-atomic", "true");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "device-identify-text");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "device-identify-title");
        builder.AddContent(9, L["Device_IdentifyTitle"].Value);
        builder.CloseElement();
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "device-identify-hint");
        builder.AddContent(12, L["Device_IdentifyHint"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "device-identify-code");
        builder.AddContent(15, code);
        builder.CloseElement();
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "class", "ui-btn ui-btn-default");
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissCode));
        builder.AddContent(20, L["Common_Dismiss"].Value);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void Join()
    {
        // Skips a circuit that doesn't join, one already listed, or one disconnected, so a
        // reconnect after Leave adds exactly one entry.
        if (!_joins || _entry is not null || !Activity.IsConnected)
        {
            return;
        }

        // An unknown origin address is passed as an empty string.
        _entry = Browsers.Join(Origin.Address ?? String.Empty, _browser, this);
        // Reports the route and holder at once rather than waiting for the next navigation or gate
        // change.
        Report();
        if (Device.Name is { } device)
        {
            AppLog.For(LogSource.Web, "Remote access")
                .Information("The configured device {Device} connected from {Address:l}", device, Origin.Address ?? "an unknown address");
        }
    }

    private void Leave()
    {
        if (_entry is { } entry)
        {
            // The field is cleared before Browsers.Leave, so a second Leave, from a disconnect and
            // then dispose, does nothing.
            _entry = null;
            Browsers.Leave(entry);
        }
    }

    /// <summary>Reports where this browser is and who holds it to the roster.</summary>
    private void Report()
    {
        if (_entry is not null)
        {
            Browsers.Update(_entry, AppShell.NormalizePath("/" + Nav.ToBaseRelativePath(Nav.Uri)), !Gate.ViewAuthenticated, Gate.Operator?.DisplayName, Device.Device?.Id);
        }
    }

    private void OnLocationChanged(Object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e) => Report();

    private void OnGateChanged(Object? sender, EventArgs e) =>
        _ = InvokeAsync(async () =>
        {
            Report();
            await SyncIdleWatchAsync();
        });

    /// <summary>
    /// Drops the roster entry when the circuit's connection is lost, and joins again
    /// when it reattaches.
    /// </summary>
    private void OnConnectionChanged(Object? sender, EventArgs e)
    {
        if (Activity.IsConnected)
        {
            Join();
            return;
        }

        Leave();
    }

    /// <summary>Shows the identify code prompt for its duration; a prompt already shown is replaced.</summary>
    public Task ShowCodeAsync(String code, TimeSpan duration) => InvokeAsync(async () =>
    {
        // Cancelling the previous timer makes the earlier call's delay throw, so that call returns
        // without clearing the new code.
        _codeTimer?.Cancel();
        _codeTimer = new CancellationTokenSource();
        // A local copy keeps this call tied to its own source after a later call replaces the
        // field.
        var timer = _codeTimer;
        _code = code;
        StateHasChanged();
        try
        {
            await Task.Delay(duration, timer.Token);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        // Only an uncancelled delay clears the code, e.g. a 30 second duration hides the band 30
        // seconds after it appeared.
        _code = null;
        StateHasChanged();
    });

    /// <summary>Takes the device browser to the station's new address.</summary>
    public Task OpenAsync(String address) => InvokeAsync(() => Nav.NavigateTo(address, forceLoad: true));

    private void DismissCode()
    {
        // Cancelling stops the pending ShowCodeAsync from clearing the code later; the click's
        // event callback rerenders.
        _codeTimer?.Cancel();
        _code = null;
    }

    /// <summary>
    /// Keeps the idle watch in step with StationDeviceContext.IdleReturn: armed when
    /// an idle return is set, stopped when it is cleared.
    /// </summary>
    private async Task SyncIdleWatchAsync()
    {
        // Both null, or an equal span, means the page is already in step.
        if (Device.IdleReturn == _watchedIdle)
        {
            return;
        }

        _watchedIdle = Device.IdleReturn;
        if (Device.IdleReturn is { } idle)
        {
            _self ??= DotNetObjectReference.Create(this);
            // The span goes to the page in whole milliseconds, e.g. a 2 minute IdleReturn is sent
            // as 120000.
            await _interop.WiringAsync("fentatiaDevice.watchIdle", "the device stays where it was left instead of going back to its start",
                () => JS.InvokeVoidAsync("fentatiaDevice.watchIdle", _self, (Int64)idle.TotalMilliseconds).AsTask());
        }
        else
        {
            await StopIdleWatchAsync();
        }
    }

    private Task StopIdleWatchAsync() =>
        _interop.WiringAsync("fentatiaDevice.stopIdle", "the idle watch stays armed in the page",
            () => JS.InvokeVoidAsync("fentatiaDevice.stopIdle").AsTask());

    /// <summary>The browser's own clock: nothing was pressed here for the device's span.</summary>
    [JSInvokable]
    public Task OnDeviceIdle() => InvokeAsync(() =>
    {
        // IdleReturn may have been cleared after the page armed its watch; then nothing happens.
        if (Device.IdleReturn is null)
        {
            return;
        }

        Gate.ReturnToDeviceIdentity();

        // The path minus its base is the application route.
        var route = AppShell.NormalizePath("/" + Nav.ToBaseRelativePath(Nav.Uri));
        if (!AppShell.IsDashboardRoute(route))
        {
            // Away from the dashboard, go to the device's start route.
            Nav.NavigateTo(Device.StartRoute, forceLoad: false, replace: false);
        }
        else
        {
            // Already on a dashboard route, the device context is asked to return to start instead
            // of navigating.
            Device.RequestReturnToStart();
        }
    });

    public async ValueTask DisposeAsync()
    {
        // Unsubscribing comes before Leave, so no connection event can rejoin the roster
        // afterwards.
        Nav.LocationChanged -= OnLocationChanged;
        Gate.Changed -= OnGateChanged;
        Activity.Changed -= OnConnectionChanged;
        Leave();
        _codeTimer?.Cancel();
        // The page is told to stop only when a watch was armed.
        if (_watchedIdle is not null)
        {
            await StopIdleWatchAsync();
        }

        // Disposed last, after the stop call, which no longer needs the page to reach this
        // component.
        _self?.Dispose();
    }
}
