/*
 * Draws the fixed frame around every page of a Blazor circuit: a title bar, a navigation rail, the
 * page area, notification snackbars, a help drawer, a status bar and the shell's dialogs.
 * OnInitialized subscribes to the change events of the injected services, and Dispose removes each
 * of those handlers again. Each handler moves onto the renderer through InvokeAsync, refreshes the
 * cached status fields or runs the route guards, and then re-renders. After the first render, a
 * one-second PeriodicTimer loop runs while the circuit is connected and refreshes the same
 * indicators and the clock. The page theme is kept in step with the theme seat through JS interop,
 * and BuildRenderTree writes the whole tree by hand.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Notifications;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Application.Services.Validation;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Components.Diagnostics;
using Lab.Desktop.Domain.Features.Account.Abstractions;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Licensing;
using Lab.Desktop.Domain.Features.Licensing.Abstractions;
using Lab.Desktop.Domain.Features.Licensing.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Domain.Features.Update;
using Lab.Desktop.Domain.Features.Update.Abstractions;
using Lab.Desktop.Domain.Features.Update.Primitives;
using Lab.Desktop.Web.Components.Account;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Tour;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Help;
using Lab.Desktop.Web.Hosting;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Layout;

/// <summary>
/// The station's fixed chrome: title bar, navigation rail, page area,
/// notification snackbars and status bar.
/// </summary>
public partial class AppShell : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// Ids of notifications this shell instance has hidden. The service's Active list is never
    /// changed here. OnNotificationsChanged shrinks the set to the ids that are still active, so it
    /// only holds ids the service still reports.
    /// </summary>
    private readonly HashSet<Guid> _dismissedNotifications = [];
    /// <summary>
    /// Every JS call in this class goes through this guard. Each call carries the JS function name
    /// and a sentence saying what the user is left with if that call does not go through.
    /// </summary>
    private readonly InteropGuard _interop = new(LogSource.Web, "Web shell");
    /// <summary>
    /// Set while a tick loop owns it and null otherwise. StartTick and StopTick swap it with
    /// Interlocked. A start while a loop already runs is refused, and a stop cancels and disposes a
    /// source only once, even when events race.
    /// </summary>
    private CancellationTokenSource? _tickCts;
    /// <summary>
    /// Derived in SyncLayoutState. It drives the root's full-screen classes, and it keeps the help
    /// drawer from rendering.
    /// </summary>
    private bool _fullScreen;
    /// <summary>
    /// Starts as true and is overwritten from the layout state by SyncLayoutState, which runs
    /// during OnInitialized before the first render.
    /// </summary>
    private bool _showStatusBarInFullScreen = true;
    private bool _helpOpen;
    /// <summary>
    /// Captured from the help button at render time. OnAfterRenderAsync passes it to JS to move
    /// focus back to that button once the drawer has closed.
    /// </summary>
    private ElementReference _helpKey;
    /// <summary>
    /// Set when help closes and cleared by the next OnAfterRenderAsync. That method does the focus
    /// move after the render that removed the drawer.
    /// </summary>
    private bool _returnFocusToHelpKey;
    /// <summary>
    /// Latched by the first tick failure so that later failures of the same loop are not logged
    /// again. Nothing in this class clears it.
    /// </summary>
    private bool _tickFaultJournaled;
    /// <summary>
    /// The theme most recently written to the page, or seeded from the seat. SyncThemeAsync
    /// compares it with the seat's Choice and writes only when the two differ.
    /// </summary>
    private AppTheme _appliedTheme;
    private const string NeutralInk = "var(--color-neutral)";
    /// <summary>
    /// Health colour and text for the status bar. UpdateHealth rewrites both on every recompute,
    /// and they fall back to neutral ink and empty text when there is no health service.
    /// </summary>
    private string HealthColor { get; set; } = NeutralInk;
    private string HealthText { get; set; } = string.Empty;
    /// <summary>
    /// Alarm state cached by UpdateAlarm. The summary is an empty string when there is no alarm
    /// activity, and the severity is null when the computation reports no worst priority.
    /// </summary>
    private string _alarmSummary = string.Empty;
    private bool _hasAlarmActivity;
    private AlarmPriority? _alarmSeverity;
    /// <summary>
    /// License strip state from UpdateLicense. It is shown only while a limiter exists and reports
    /// anything other than Licensed.
    /// </summary>
    private bool _showLicense;
    private string _licenseText = string.Empty;
    private string _clock = string.Empty;
    /// <summary>
    /// Run indicator rebuilt from the process service's active-session snapshot, both on each tick
    /// and on RunStateChanged.
    /// </summary>
    private RunIndicatorState _runIndicator;
    /// <summary>
    /// Snapshot of the crash report waiting for consent. It is read at initialisation and again on
    /// every change event, and the consent dialog receives it.
    /// </summary>
    private PendingCrash? _pendingCrash;
    /// <summary>
    /// Assigned by the component reference capture when UserSwitchDialog renders, so it holds a
    /// value only after a render has taken place.
    /// </summary>
    private UserSwitchDialog? _userDialog;
    /// <summary>
    /// A topic pushed by HelpContextState. It takes precedence over the topic derived from the
    /// route, and it is cleared on navigation, on toggle, on close and when a tour starts.
    /// </summary>
    private HelpTopic? _requestedHelpTopic;
    /// <summary>
    /// Captured page boundary. OnLocationChanged calls Recover on it at every route change, before
    /// the new page renders.
    /// </summary>
    private RegionBoundary? _pageBoundary;

    /// <summary>
    /// Shared by the Connector rail item, the status-bar health button and HealthOpens, so the
    /// route and its permission stay the same in all three places.
    /// </summary>
    internal const string HealthRoute = "/connector";
    internal const LocalPermission HealthRoutePermission = LocalPermission.ConnectorView;

    /// <summary>
    /// Services without a question mark are required. The nullable ones, from _health on, may be
    /// missing from the container, and every use of them in this class checks for null first.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IStringLocalizer<ShellStrings> L { get; set; } = default!;
    [Inject] private IStringLocalizer<AccountStrings> AccountText { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedStrings> Vocabulary { get; set; } = default!;
    [Inject] private ILocalizationService _localization { get; set; } = default!;
    [Inject] private CircuitTheme _themeSeat { get; set; } = default!;
    [Inject] private CircuitActivity _circuit { get; set; } = default!;
    [Inject] private ILogicRuntime _runtime { get; set; } = default!;
    [Inject] private ILocalUserSession _session { get; set; } = default!;
    [Inject] private ILocalUserService _localUsers { get; set; } = default!;
    [Inject] private WebCommandGate _gate { get; set; } = default!;
    [Inject] private WebHostOptions _host { get; set; } = default!;
    [Inject] private CircuitIdentity _identity { get; set; } = default!;
    /// <summary>
    /// The health service feeds UpdateHealth. When it is missing, the status bar keeps neutral ink
    /// and empty text.
    /// </summary>
    [Inject] private IConnectionHealthService? _health { get; set; }
    [Inject] private IRuntimeLimiter? _limiter { get; set; }
    [Inject] private StationRuntimeState? _stationRuntime { get; set; }
    [Inject] private IProcessService? _process { get; set; }
    [Inject] private INotificationService? _notifications { get; set; }
    [Inject] private IStartupSettingsService? _startup { get; set; }
    [Inject] private ActionFeed? _feedService { get; set; }
    [Inject] private IAccountService? _account { get; set; }
    [Inject] private IStationIdentity? _stationIdentity { get; set; }
    [Inject] private CircuitLayoutState _layout { get; set; } = default!;
    [Inject] private IConfigurationValidator? _validator { get; set; }
    [Inject] private IShellNavigator? _navigator { get; set; }
    [Inject] private ICrashConsentService? _crashConsent { get; set; }
    [Inject] private IAppUpdateService? _updates { get; set; }
    [Inject] private HelpContextState _helpContext { get; set; } = default!;
    [Inject] private TourWalk _tour { get; set; } = default!;
    [Inject] private StationDeviceContext _device { get; set; } = default!;

    /// <summary>
    /// Glyph strings are built once, when the type initialises. The internal ones are shared with
    /// code outside this class.
    /// </summary>
    internal static readonly string HealthGlyph = NodeGlyphs.Connector;
    internal static readonly string RecordingGlyph = NodeGlyphs.Process;
    private static readonly string PersonGlyph = G(0xED85);
    private static readonly string DismissGlyph = G(0xE6CB);
    private static readonly string AlarmGlyph = G(0xE02B);
    private static readonly string FeedErrorGlyph = G(0xE86D);
    private static readonly string PausedGlyph = G(0xED31);
    private static readonly string UpdateGlyph = G(0xE0B5);
    internal static readonly string HelpGlyph = G(0xEED9);

    /// <summary>The title bar's theme keys, in display order.</summary>
    internal static readonly IReadOnlyList<ShellThemeChoice> ThemeChoices =
    [
        new(AppTheme.System, "Theme_System", G(0xE67F)),
        new(AppTheme.Light, "Theme_Light", G(0xE2E2)),
        new(AppTheme.Dark, "Theme_Dark", G(0xF53B)),
    ];

    /// <summary>
    /// The upper rail, in display order. A permission value is a union of flags: the item shows
    /// when any single flag in it is granted, as IsVisible and Alternatives work out. A null
    /// permission means no grant is needed.
    /// </summary>
    internal static readonly IReadOnlyList<ShellRailItem> TopItems =
    [
        new("Rail_Welcome", "/welcome", NodeGlyphs.Welcome,
            LocalPermission.DashboardEdit | LocalPermission.ConnectorConfigure | LocalPermission.ProcessView
            | LocalPermission.LogicConfigure | LocalPermission.AgentManage | LocalPermission.SettingsChange,
            false, false, true, null),
        new("Rail_View", "/view", NodeGlyphs.Screen, null, false, false, false, null),
        new("Rail_Process", "/process", NodeGlyphs.Process,
            LocalPermission.ProcessRun | LocalPermission.ProcessView | LocalPermission.ProcessRun
            | LocalPermission.HistoriesView | LocalPermission.HistoriesExport,
            false, false, false, null),
        new("Rail_Logic", "/logic", NodeGlyphs.Logic, LocalPermission.LogicView, false, false, false, null),
        new("Rail_Connector", HealthRoute, NodeGlyphs.Connector, HealthRoutePermission, false, false, false, null),
        new("Rail_Users", "/users", NodeGlyphs.Users, null, false, true, false, null),
    ];

    /// <summary>
    /// The lower rail. An item with a trailing key takes that key for its visible label, while its
    /// tooltip and accessible name keep the ordinary label key.
    /// </summary>
    internal static readonly IReadOnlyList<ShellRailItem> FooterItems =
    [
        new("Rail_Validation", "/validation", NodeGlyphs.Validation, LocalPermission.ValidationView, false, false, false, null),
        new("Rail_Events", "/events", NodeGlyphs.Events, LocalPermission.EventsView, false, false, false, null),
        new("Rail_Agent", "/agent", NodeGlyphs.Agent, LocalPermission.AgentManage, false, false, false, "Rail_AgentWrapped"),
        new("Rail_RemoteAccess", "/remote-access", NodeGlyphs.RemoteAccess, LocalPermission.RemoteAccessView, false, false, false, "Rail_RemoteAccessWrapped"),
        new("Rail_Settings", "/settings", NodeGlyphs.Settings, LocalPermission.SettingsChange, false, false, false, "Rail_SettingsWrapped"),
        new("Rail_Account", "/account", string.Empty, null, true, true, false, null),
    ];

    /// <summary>
    /// Found by route when the type initialises. First throws if no footer item has the "/account"
    /// route, so that item must stay in FooterItems.
    /// </summary>
    internal static readonly ShellRailItem AccountRailItem = FooterItems.First(item => item.Route == "/account");

    /// <summary>
    /// char.ConvertFromUtf32 gives one char for a code point up to 0xFFFF, which covers every code
    /// point passed here. It gives a surrogate pair above that, and it throws for surrogate code
    /// points or values out of range.
    /// </summary>
    private static string G(int codePoint) => char.ConvertFromUtf32(codePoint);

    private bool ChipVisible => true;
    private bool ChipSignedIn => _identity.IsSignedIn;
    /// <summary>
    /// With no signed-in name, the chip shows the localized sign-in prompt instead.
    /// </summary>
    private string ChipUserName =>
        _identity.SignedInName ?? L["Chip_SignIn"];

    /// <summary>
    /// A new value is built on every read. A missing station runtime counts as running, and a
    /// missing limiter counts as licensed with no stop failure. Several render branches read this
    /// property separately, so each branch sees the current sources.
    /// </summary>
    private RuntimeStoppedState RuntimeState =>
        new(
            _stationRuntime?.IsStopped ?? false,
            _gate.IsLocal,
            _limiter?.LicenseState ?? LicenseState.Licensed,
            _limiter?.StopFailure);

    /// <summary>
    /// True only when the current route is not allowed in the present runtime state and the viewer
    /// is view-authenticated. In that case the page body is replaced by the paused card.
    /// </summary>
    private bool ContentPaused => !RuntimeState.AllowsRoute(NormalizedPath())
                                  && _gate.ViewAuthenticated;

    /// <summary>
    /// Rebuilt on each read. A missing update service gives Unknown availability, no latest version
    /// and no mandatory flag. With no limiter, the signed-license check starts from NotChecked
    /// before IsLeftBy is asked about the latest version.
    /// </summary>
    private UpdateMarkState UpdateMark => UpdateMarkState.From(
        _updates?.Availability ?? UpdateAvailability.Unknown,
        _updates?.LatestVersion,
        _updates?.LatestIsMandatory ?? false,
        UpdateAudience.Decides(_gate.EffectivePermissions),
        RuntimeState.IsStopped,
        _startup?.Settings.IgnoredUpdateVersion,
        (_limiter?.SignedLicense ?? SignedLicenseCheck.NotChecked).IsLeftBy(_updates?.LatestVersion));

    private string? CurrentSignedInName => _identity.SignedInOverName;

    private bool DeviceLocked => _device.OpensLocked;

    /// <summary>
    /// Only a Critical worst alarm turns the hidden summary into an assertive alert. Every other
    /// severity, and no alarm at all, gives a polite status.
    /// </summary>
    private bool AlarmInterrupts => _alarmSeverity == AlarmPriority.Critical;

    private string AlarmSeverityClass =>
        AlarmSeverity.Tone(_alarmSeverity);

    private string AlarmSeverityColor =>
        AlarmSeverity.ColorVar(_alarmSeverity);

    /// <summary>
    /// Subscribes first, then seeds state, then runs the route guards in a fixed order: visibility,
    /// device start, welcome, device lock. Layout and indicators are computed last, so the first
    /// render already has a clock, health and alarm values.
    /// </summary>
    protected override void OnInitialized()
    {
        Nav.LocationChanged += OnLocationChanged;
        // The localization service gets the EventArgs overload of OnSeamChanged, which catches the
        // theme up, recomputes the indicators and re-renders.
        _localization.Changed += OnSeamChanged;
        _themeSeat.Changed += OnThemeChanged;
        // Circuit connection changes start and stop the tick loop. The first start itself waits
        // for the first render.
        _circuit.Changed += OnCircuitConnectionChanged;
        _session.Changed += OnSessionChanged;
        _localUsers.Changed += OnSessionChanged;
        _gate.Changed += OnGateChanged;
        if (_health is not null)
        {
            _health.Changed += OnSeamChanged;
        }

        if (_limiter is not null)
        {
            _limiter.Changed += OnSeamChanged;
        }

        if (_stationRuntime is not null)
        {
            _stationRuntime.Changed += OnSeamChanged;
        }

        if (_process is not null)
        {
            _process.RunStateChanged += OnRunStateChanged;
        }

        if (_notifications is not null)
        {
            _notifications.Changed += OnNotificationsChanged;
        }

        if (_feedService is not null)
        {
            // Here the PropertyChangedEventArgs overload is bound. A feed change only re-renders,
            // because the feed is read directly while rendering.
            _feedService.PropertyChanged += OnSeamChanged;
        }

        if (_account is not null)
        {
            _account.Changed += OnSeamChanged;
        }

        // The update seam feeds the status bar's update mark.
        if (_updates is not null)
        {
            _updates.Changed += OnSeamChanged;
        }

        _layout.Changed += OnLayoutChanged;
        _helpContext.Changed += OnHelpContextChanged;
        if (_validator is not null)
        {
            _validator.Changed += OnValidatorChanged;
        }

        if (_navigator is not null)
        {
            _navigator.NavigationRequested += OnNavigationRequested;
        }

        if (_crashConsent is not null)
        {
            _crashConsent.Changed += OnCrashConsentChanged;
            // Read at once, because the Changed event only reports changes that happen after the
            // subscription.
            _pendingCrash = _crashConsent.Pending;
        }

        // Seeded from the choice the page was served with. SyncThemeAsync after the first render
        // therefore writes only when the seat's Choice has moved away from it.
        _appliedTheme = _themeSeat.ServedChoice;
        if (_startup is not null)
        {
            _startup.Changed += OnStartupChanged;
        }

        // Subscribed last so that topic requests open the drawer. The shell's own guards and
        // indicator setup below still run inside this method, before the first render.
        _helpContext.TopicRequested += OnHelpTopicRequested;
        EnsureVisibleRoute();
        OpenOnDeviceStart();
        OpenOnWelcome();
        EnforceDeviceLock();
        SyncLayoutState();
        RecomputeIndicators(DateTimeOffset.Now);
    }

    /// <summary>
    /// The focus return runs after any render, not only the first one, so it sits above the
    /// first-render check.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_returnFocusToHelpKey)
        {
            _returnFocusToHelpKey = false;
            await _interop.WiringAsync("fentatiaHelp.focus",
                "the focus is left at the top of the page after the help panel closes",
                () => JS.InvokeVoidAsync("fentatiaHelp.focus", _helpKey).AsTask());
        }

        if (!firstRender)
        {
            return;
        }

        // The tick starts only after the first render. StartTick still refuses to start when the
        // circuit is not connected.
        StartTick();
        if (_themeSeat.SeatedInTheBrowser)
        {
            // The browser's stored theme seeds the seat before SyncThemeAsync, so a theme
            // remembered by this browser is applied instead of being overwritten.
            await ReadBrowserThemeAsync();
        }

        await SyncThemeAsync();
    }

    /// <summary>
    /// A locked device ignores requested navigation. Any other request goes to the navigation
    /// manager only when this shell answers it, and the call is marshalled because the event can be
    /// raised off the renderer.
    /// </summary>
    private void OnNavigationRequested(object? sender, ShellNavigationRequest request)
    {
        if (DeviceLocked)
        {
            return;
        }

        if (!AnswersNavigation(request, this, _gate.IsLocal))
        {
            return;
        }

        InvokeAsync(() => Nav.NavigateTo(request.Route));
    }

    /// <summary>
    /// Whether this shell answers a navigation request: a request without an
    /// owner is answered by the station's shell, one naming an owner only by
    /// that owner.
    /// </summary>
    internal static bool AnswersNavigation(ShellNavigationRequest request, object screen, bool isStation)
        => request.Screen is null ? isStation : ReferenceEquals(request.Screen, screen);

    /// <summary>A user-initiated rail click turns the route.</summary>
    private void NavigateTo(string route) => Nav.NavigateTo(route);

    /// <summary>
    /// Compares with the owning route, ignoring case. For example, the path "/d/7" owns "/view", so
    /// the View item lights, and "/histories" lights Process.
    /// </summary>
    private bool IsActive(ShellRailItem item)
        => string.Equals(item.Route, OwningRoute(NormalizedPath()), StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a path shows the dashboard.</summary>
    internal static bool IsDashboardRoute(string path)
        => path == "/view" || path == "/home" || path == "/" || path.StartsWith("/d/", StringComparison.Ordinal);

    /// <summary>
    /// Whether the route draws its own frameless stage, which the chrome may
    /// hide for a full-screen presentation.
    /// </summary>
    internal static bool OwnsFramelessStage(string path)
        => IsDashboardRoute(path) || path == "/process" || path == "/histories";

    /// <summary>
    /// The rail destination a route is reached from: dashboard pages light
    /// the View item, the history browser lights Process.
    /// </summary>
    internal static string OwningRoute(string path)
        => IsDashboardRoute(path)
            ? "/view"
            : path == "/histories"
                ? "/process"
                : path;

    /// <summary>
    /// Whether a rail item shows: the dismissible welcome item follows its
    /// start-up setting, everything else shows when no permission is required
    /// or some alternative of the required permission is granted.
    /// </summary>
    private bool IsVisible(ShellRailItem item)
        => item.Dismissible
            ? WelcomeEntry.IsShown(_host.IsVisitorShowcase, _startup?.Settings.ShowWelcomePage ?? false, _gate.EffectivePermissions)
            : item.Permission is not { } required
                || Alternatives(required).Any(_gate.Can);

    /// <summary>
    /// The host filter comes first, then the viewer's grant. EnsureVisibleRoute, OpenOnWelcome,
    /// LicenseOpens and RenderRailItem all decide through this check.
    /// </summary>
    private bool IsOnRail(ShellRailItem item)
        => OfferedByHost(item, _host.IsVisitorShowcase) && IsVisible(item);

    /// <summary>Whether the host offers the destination at all before the viewer's grant applies.</summary>
    internal static bool OfferedByHost(ShellRailItem item, bool publishedDemo)
        => !publishedDemo || !item.HiddenOnPublishedDemo;

    /// <summary>The single permission flags contained in a requirement.</summary>
    internal static IEnumerable<LocalPermission> Alternatives(LocalPermission required)
        => Enum.GetValues<LocalPermission>()
            .Where(permission => permission != LocalPermission.None && required.HasFlag(permission));

    /// <summary>
    /// ToBaseRelativePath gives the path without the app base and without a leading slash, so one
    /// is added before normalising.
    /// </summary>
    private string NormalizedPath() => NormalizePath("/" + Nav.ToBaseRelativePath(Nav.Uri));

    /// <summary>
    /// Cuts at the first '?' or '#' and then trims trailing slashes. "/events/?view=alarms" becomes
    /// "/events", "/settings#sec-updates" becomes "/settings", and "/" trims to empty, which gives
    /// "/".
    /// </summary>
    internal static string NormalizePath(string path)
    {
        var query = path.IndexOfAny(['?', '#']);
        if (query >= 0)
        {
            path = path[..query];
        }

        return path.TrimEnd('/') is { Length: > 0 } trimmed ? trimmed : "/";
    }

    /// <summary>
    /// A pushed topic wins. Otherwise the topic comes from the normalised route and the help
    /// context's current section, and it can be null when nothing is written for that pair.
    /// </summary>
    private HelpTopic? HelpTopic => _requestedHelpTopic ?? HelpTopics.For(NormalizedPath(), _helpContext.Section);

    /// <summary>
    /// Marshalled onto the renderer. It opens the drawer on the pushed topic even when the drawer
    /// was closed.
    /// </summary>
    private void OnHelpTopicRequested(HelpTopic topic)
        => InvokeAsync(() =>
        {
            _requestedHelpTopic = topic;
            _helpOpen = true;
            StateHasChanged();
        });

    /// <summary>
    /// Opening clears any pushed topic, so the drawer shows the route's topic. Closing asks the
    /// next render to move focus back to the help key. The warning fires only on opening, when no
    /// topic exists for the route.
    /// </summary>
    private void ToggleHelp()
    {
        _helpOpen = !_helpOpen;
        _requestedHelpTopic = null;
        _returnFocusToHelpKey = !_helpOpen;
        if (_helpOpen && HelpTopic is null)
        {
            // A route with no written entry opens the help home.
            AppLog.For(LogSource.Web, "Help")
                .Warning("No help topic is written for {Route}, so the panel opened the help home", NormalizedPath());
        }
    }

    /// <summary>
    /// Returns early when help is already closed. Otherwise it sets the same state as closing
    /// through ToggleHelp and re-renders explicitly.
    /// </summary>
    private void CloseHelp()
    {
        if (!_helpOpen)
        {
            return;
        }

        _helpOpen = false;
        _requestedHelpTopic = null;
        _returnFocusToHelpKey = true;
        StateHasChanged();
    }

    /// <summary>
    /// Computed from the host, the start-up settings and the gate on every read. OnStartupChanged
    /// and OnGateChanged pass a fresh list to the tour's Retain.
    /// </summary>
    private IReadOnlyList<TourStop> TourStops => TourEntry.StopsFor(_host, _startup, _gate);

    private bool TourOffered => TourStops.Count > 0;

    /// <summary>Starts the tour and closes the help drawer.</summary>
    private void StartTourFromHelp()
    {
        // The list is read once, so the emptiness check and the tour's Start use the same stops.
        var stops = TourStops;
        if (stops.Count == 0)
        {
            return;
        }

        _helpOpen = false;
        _requestedHelpTopic = null;
        _tour.Start(stops);
    }

    private void NavigateToHealth() => NavigateTo(HealthRoute);

    /// <summary>
    /// The health indicator becomes a link only off a locked device and with the same permission
    /// the Connector rail item needs.
    /// </summary>
    private bool HealthOpens => !DeviceLocked && _gate.Can(LocalPermission.ConnectorView);

    private void NavigateToAlarms() => NavigateTo("/events?view=alarms");

    private void NavigateToProcess() => NavigateTo("/process");

    /// <summary>
    /// The license strip links to the account page only when the Account rail item is itself on the
    /// rail and the device is not locked.
    /// </summary>
    private bool LicenseOpens => !DeviceLocked && IsOnRail(AccountRailItem);

    private string LicenseOpensTitle => $"{L["Status_FreeModeTooltip"]} {L["Status_FreeModeOpens"]}";

    private void NavigateToAccount() => NavigateTo("/account");

    private void NavigateToUpdates() => NavigateTo("/settings#sec-updates");

    /// <summary>
    /// CanRestart is checked again at click time, because the stop state can change between the
    /// render that drew the button and the click.
    /// </summary>
    private Task RestartRuntime() => _limiter is not null && RuntimeState.CanRestart
        ? TryRestartRuntimeAsync(_limiter, _notifications, L)
        : Task.CompletedTask;

    /// <summary>Restarts the runtime; a failure is logged and reported as a notification.</summary>
    internal static async Task TryRestartRuntimeAsync(IRuntimeLimiter limiter, INotificationService? notifications, IStringLocalizer text)
    {
        // CancellationToken.None means the restart cannot be cancelled from the shell. Any
        // exception is logged and turned into a Warning notification; when no notification service
        // exists, only the log entry remains.
        try
        {
            await limiter.RestartAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            AppLog.For(LogSource.Web).Error(ex, "Runtime restart requested from the shell failed");
            notifications?.Show(new Notification
            {
                Severity = NotificationSeverity.Warning,
                Title = text["Runtime_RestartFailedTitle"],
                Message = text["Runtime_RestartFailedMessage"],
            });
        }
    }

    /// <summary>
    /// Relies on the dialog reference captured in BuildRenderTree, so it is meaningful only after
    /// UserSwitchDialog has rendered.
    /// </summary>
    private void OpenUserDialog() => _userDialog.Show();

    /// <summary>
    /// Passed to UserSwitchDialog as a delegate, which hands the user and PIN on to the circuit
    /// identity.
    /// </summary>
    private Task<string?> TrySignInAsync(ChipUser user, string pin) => _identity.SignInAsync(user, pin);

    private Task SignOutAsync() => _identity.SignOutAsync();

    /// <summary>Whether the title bar's key for a theme shows as picked.</summary>
    private bool IsPickedTheme(AppTheme choice) => _themeSeat.Choice == choice;

    /// <summary>
    /// Picks a theme: the seat takes the choice and the page applies it,
    /// marked as this browser's own pick while the seat lives in the browser.
    /// </summary>
    private async Task SelectTheme(AppTheme option)
    {
        // _appliedTheme is set before the seat changes. If Apply raises the seat's Changed event,
        // SyncThemeAsync then finds the two equal and does not write the theme again with picked
        // set to false.
        _appliedTheme = option;
        _themeSeat.Apply(option);
        await ApplyThemeTokenAsync(option, _themeSeat.SeatedInTheBrowser);
    }

    private async Task ReadBrowserThemeAsync()
    {
        // The browser's remembered choice seeds the seat before the first theme write.
        string? stored = null;
        // stored stays null unless the interop call assigns it, and that null is passed on to
        // SeedFromBrowser.
        await _interop.WiringAsync("fentatiaTheme.storedChoice",
            "the theme keys read the station's choice until this browser is asked again",
            async () => stored = await JS.InvokeAsync<string?>("fentatiaTheme.storedChoice"));
        // When the seat does not take the stored value, nothing changes here, and the later
        // SyncThemeAsync works from the seat's existing Choice.
        if (!_themeSeat.SeedFromBrowser(stored))
        {
            return;
        }

        // Adopting the seeded choice as applied means SyncThemeAsync skips the write that would
        // follow. A render is requested so the theme keys show the seeded pick.
        _appliedTheme = _themeSeat.Choice;
        StateHasChanged();
    }

    // Re-applies the seat's choice whenever the shell's applied theme has fallen behind it.
    private Task SyncThemeAsync()
    {
        // The assignment inside the call updates _appliedTheme before the JS write starts. A
        // second sync during that write therefore finds them equal and does not start another one.
        return _themeSeat.Choice == _appliedTheme
            ? Task.CompletedTask
            : ApplyThemeTokenAsync(_appliedTheme = _themeSeat.Choice, picked: false);
    }

    private Task ApplyThemeTokenAsync(AppTheme option, bool picked)
    {
        // The seat's theme is turned into a page token here, and the token plus the picked flag go
        // to the page in one interop call.
        var token = StationTheme.PageTokenFor(option);
        return _interop.WiringAsync("fentatiaTheme.apply",
            "the page keeps the theme it rendered with until it is loaded again",
            () => JS.InvokeVoidAsync("fentatiaTheme.apply", token, picked).AsTask());
    }

    private void DismissFeed() => _feedService?.Dismiss();

    private Task RunFeedOfferAsync() => _feedService?.RunOfferAsync() ?? Task.CompletedTask;

    /// <summary>
    /// The notifications to show, oldest first: workstation-scoped ones only
    /// on the station itself, and none the viewer has dismissed.
    /// </summary>
    internal static IReadOnlyList<Notification> VisibleNotifications(
        IReadOnlyList<Notification> active, bool isStation, IReadOnlySet<Guid> dismissed)
    {
        // Keeps the order of active. The capacity equals active.Count, because at most every
        // notification survives the filter.
        var visible = new List<Notification>(active.Count);
        foreach (var notification in active)
        {
            // A station-scoped notification is skipped when the viewer is not on the station,
            // whether or not it was dismissed.
            if (notification.Scope == NotificationScope.Station && !isStation)
            {
                continue;
            }

            if (!dismissed.Contains(notification.Id))
            {
                visible.Add(notification);
            }
        }

        return visible;
    }

    /// <summary>
    /// With no notification service, the active list is empty and no snackbars render.
    /// _gate.IsLocal serves as the is-station flag.
    /// </summary>
    private IReadOnlyList<Notification> VisibleNotifications()
        => VisibleNotifications(_notifications?.Active ?? [], _gate.IsLocal, _dismissedNotifications);

    private void DismissNotification(Notification notification)
    {
        // The dismissal applies only to this shell instance. The service keeps the notification
        // active, and other viewers still see it.
        _dismissedNotifications.Add(notification.Id);
        StateHasChanged();
    }

    /// <summary>Whether a snackbar offers an action: never on a locked device, otherwise when its permission is granted.</summary>
    private bool PermittedNotificationAction(NotificationAction action)
    {
        // On a locked device, no snackbar action is offered or run, whatever permissions the
        // viewer holds.
        if (DeviceLocked)
        {
            return false;
        }

        // An action with no required permission is offered to anyone. Otherwise the single
        // required value is checked with _gate.Can, without splitting it into alternatives.
        return action.Requires is not { } required || _gate.Can(required);
    }

    /// <summary>
    /// Non-null when the action is refused right now, for instance because the runtime is stopped.
    /// The text becomes the disabled button's tooltip or the feed error.
    /// </summary>
    private string? NotificationActionRefusal(NotificationAction action)
        => action.RefusedNow(RuntimeState.IsStopped, Vocabulary);

    private void InvokeNotificationAction(NotificationAction action)
    {
        // The grant and the stop state may have changed since the snackbar drew.
        if (!PermittedNotificationAction(action))
        {
            return;
        }

        // A refused action reports its reason to the action feed as an error and does not run.
        if (NotificationActionRefusal(action) is { } refusal)
        {
            _feedService?.Report(refusal, isError: true);
            return;
        }

        if (_navigator is null)
        {
            action.Invoke();
        }
        else
        {
            // The scope from AskingFor(this) is disposed as soon as Invoke returns, so it covers
            // only the work Invoke does synchronously.
            using var _ = _navigator.AskingFor(this);
            action.Invoke();
        }
    }

    /// <summary>
    /// Marshalled onto the renderer. The pending crash is re-read from the service rather than
    /// taken from the event.
    /// </summary>
    private void OnCrashConsentChanged(object? sender, EventArgs e)
        => InvokeAsync(() =>
        {
            _pendingCrash = _crashConsent?.Pending;
            StateHasChanged();
        });

    /// <summary>
    /// Both paths clear "Always send" while the runtime is stopped. A read-only failure is
    /// reported, then the report is submitted once more without "Always send".
    /// </summary>
    private async Task SubmitCrashAsync(bool alwaysSend)
    {
        if (_crashConsent is not null)
        {
            try
            {
                // The inner try handles only the read-only case. The outer catch then also covers
                // an InvalidOperationException raised by the retry, and any other exception
                // propagates to the caller.
                try
                {
                    await _crashConsent.SubmitAsync(alwaysSend && !RuntimeState.IsStopped, CancellationToken.None);
                }
                catch (StationReadOnlyException failure)
                {
                    // The station is read-only: report it and answer without remembering "Always send".
                    _feedService?.Report(StationLockRefusalText.StationReadOnly(failure, Vocabulary), isError: true);
                    await _crashConsent.SubmitAsync(alwaysSend: false, CancellationToken.None);
                }
            }
            catch (InvalidOperationException refused)
            {
                // The send was not accepted: its error is shown and the report stays pending.
                _feedService?.Report(refused.Message, isError: true);
            }
        }
    }

    /// <summary>
    /// Same shape as SubmitCrashAsync, but with no outer catch, so an exception from the retried
    /// dismissal propagates.
    /// </summary>
    private async Task DismissCrashAsync(bool alwaysSend)
    {
        if (_crashConsent is not null)
        {
            try
            {
                await _crashConsent.DismissAsync(alwaysSend && !RuntimeState.IsStopped, CancellationToken.None);
            }
            catch (StationReadOnlyException failure)
            {
                _feedService?.Report(StationLockRefusalText.StationReadOnly(failure, Vocabulary), isError: true);
                await _crashConsent.DismissAsync(alwaysSend: false, CancellationToken.None);
            }
        }
    }

    // A route whose rail item the viewer may not see is left for the first visible rail item.
    private void EnsureVisibleRoute()
    {
        // The visitor showcase and locked devices keep their route. Lock enforcement on a locked
        // device is handled by EnforceDeviceLock.
        if (_host.IsVisitorShowcase)
        {
            return;
        }

        if (DeviceLocked)
        {
            return;
        }

        // Routes are first mapped to their rail owner, so "/histories" is checked against the
        // Process item. A route that no rail item owns, such as "/account/x", is left alone.
        var path = OwningRoute(NormalizedPath());
        var owner = TopItems.Concat(FooterItems)
            .FirstOrDefault(i => string.Equals(i.Route, path, StringComparison.OrdinalIgnoreCase));
        if (owner is null)
        {
            return;
        }

        if (!IsVisible(owner))
        {
            // Falls back to the first top item on the rail, then to the first footer item. When
            // none is on the rail, the viewer stays on the route.
            var fallback = TopItems.FirstOrDefault(IsOnRail) ?? FooterItems.FirstOrDefault(IsOnRail);
            if (fallback is not null)
            {
                Nav.NavigateTo(fallback.Route);
            }
        }
    }

    // An authenticated viewer without a device start screen may be sent to the
    // welcome page, replacing the history entry it landed on.
    /// <summary>A device that names a start screen opens on it when the visit lands on the dashboard's plain entry.</summary>
    private void OpenOnDeviceStart()
    {
        // Only a device with a start screen is redirected, and only from the plain dashboard
        // entries. A specific "/d/..." dashboard is kept.
        if (_device.StartScreenId is null)
        {
            return;
        }

        var path = NormalizedPath();
        if (path is "/" or "/view" or "/home")
        {
            // replace: true swaps the history entry, so going back does not land on the plain
            // entry again.
            Nav.NavigateTo(_device.StartRoute, replace: true);
        }
    }

    private void OpenOnWelcome()
    {
        // An unauthenticated viewer, or a device with its own start screen, never opens on
        // welcome.
        if (!_gate.ViewAuthenticated || _device.StartScreenId is not null)
        {
            return;
        }

        // Single throws unless exactly one top item is dismissible.
        var welcome = TopItems.Single(item => item.Dismissible);
        // WelcomeEntry decides from the current path and whether the welcome item is on the rail,
        // and the redirect replaces the history entry.
        if (WelcomeEntry.OpensOn(NormalizedPath(), IsOnRail(welcome)))
        {
            Nav.NavigateTo(welcome.Route, replace: true);
        }
    }

    // ---- Status bar indicators (driven by the tick) ----
    private void RecomputeIndicators(DateTimeOffset now)
    {
        // Formatted with the localization service, so a language change takes effect at the next
        // recompute or tick.
        _clock = _localization.FormatDateTime(now);
        UpdateHealth();
        UpdateAlarm();
        UpdateRuns();
        UpdateLicense();
        // Layout is synced here too, because the full-screen state depends on whether the runtime
        // is stopped, and that is only seen when something recomputes.
        SyncLayoutState();
    }

    /// <summary>
    /// A missing process service yields an empty snapshot, and RunIndicatorState builds from that.
    /// </summary>
    private void UpdateRuns() => _runIndicator = RunIndicatorState.From(_process?.GetActiveSessionsSnapshot() ?? []);

    private void UpdateHealth()
    {
        if (_health is null)
        {
            HealthColor = NeutralInk;
            HealthText = string.Empty;
            return;
        }

        // The text comes from ConnectorHealthLine. The colour maps Online, Partial and Offline to
        // success, caution and critical variables, and any other health value gets neutral ink.
        var connector = _health.Connector;
        var text = ConnectorHealthLine.Text(connector, L);
        var color = connector.Health switch
        {
            ConnectionHealth.Online => "var(--color-success)",
            ConnectionHealth.Partial => "var(--color-caution)",
            ConnectionHealth.Offline => "var(--color-critical)",
            _ => NeutralInk,
        };
        HealthColor = color;
        HealthText = text;
    }

    private void UpdateAlarm()
    {
        // The summary string is formatted with two counts, active and unacked, and only when there
        // is activity.
        var alarms = AlarmActivity.Compute(_runtime.Alarms);
        _hasAlarmActivity = alarms.HasActivity;
        _alarmSummary = alarms.HasActivity
            ? L["Status_AlarmSummary", alarms.Active, alarms.Unacked]
            : string.Empty;
        _alarmSeverity = alarms.Worst;
    }

    private void UpdateLicense()
    {
        if (_limiter is null || _limiter.LicenseState == LicenseState.Licensed)
        {
            _showLicense = false;
            _licenseText = string.Empty;
            return;
        }

        // The three branches: running with a known Remaining gives the countdown, stopped gives
        // the stopped text, and running with no Remaining gives the plain free-mode text.
        _showLicense = true;
        // A stopped station shows the stop instead of the countdown.
        _licenseText = !RuntimeState.IsStopped && _limiter.Remaining is { } remaining
            ? L["Status_FreeCountdown", CountdownReadout.Remaining(remaining)]
            : RuntimeState.IsStopped
                ? L["Status_FreeStopped"]
                : L["Status_Free"];
    }

    /// <summary>
    /// Names the page area after its path, for example "page '/events'", for the RegionBoundary
    /// that wraps the body.
    /// </summary>
    private string PageRegion => $"page '{NormalizedPath()}'";

    /// <summary>
    /// Runs on every route change. The lock is checked first, so a locked device is sent back
    /// before layout and visibility are judged. Then any pushed help topic is dropped, and the page
    /// boundary is asked to recover.
    /// </summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
        => InvokeAsync(() =>
        {
            EnforceDeviceLock();
            SyncLayoutState();
            EnsureVisibleRoute();
            _requestedHelpTopic = null;
            _pageBoundary?.Recover();
            StateHasChanged();
        });

    /// <summary>
    /// A seam changed: the theme catches up with the seat and the indicators
    /// are recomputed before the chrome repaints.
    /// </summary>
    private void OnSeamChanged(object? sender, EventArgs e)
        => InvokeAsync(async () =>
        {
            // The theme is synced before the indicators, so the render that follows uses the
            // seat's current theme.
            await SyncThemeAsync();
            RecomputeIndicators(DateTimeOffset.Now);
            StateHasChanged();
        });

    /// <summary>
    /// The event's theme value is not used. SyncThemeAsync reads the seat's Choice itself.
    /// </summary>
    private void OnThemeChanged(object? sender, AppTheme theme) => OnSeamChanged(sender, EventArgs.Empty);

    /// <summary>Used where the seam publishes a property name (the action feed); the name is ignored.</summary>
    private void OnSeamChanged(object? sender, PropertyChangedEventArgs e)
        => InvokeAsync(StateHasChanged);

    /// <summary>A session started, stopped or ended: the run indicator is read off the current snapshot.</summary>
    private void OnRunStateChanged(object? sender, Guid sessionId)
        => InvokeAsync(() =>
        {
            // Only the run indicator is refreshed. The other indicators wait for the next tick.
            UpdateRuns();
            StateHasChanged();
        });

    /// <summary>
    /// The active notifications changed: repaint, and forget dismissals of
    /// notifications that are no longer active.
    /// </summary>
    private void OnNotificationsChanged(object? sender, EventArgs e)
        => InvokeAsync(() =>
        {
            // Keeps only the dismissed ids still present in Active. For example, dismissed {A, B}
            // with active [B, C] leaves {B}.
            _dismissedNotifications.IntersectWith(
                (_notifications?.Active ?? []).Select(notification => notification.Id));
            StateHasChanged();
        });

    private void OnValidatorChanged(object? sender, EventArgs e) => InvokeAsync(StateHasChanged);

    private void OnSessionChanged(object? sender, EventArgs e)
        => InvokeAsync(() =>
        {
            EnsureVisibleRoute();
            StateHasChanged();
        });

    /// <summary>The start-up settings changed: the welcome route and the tour follow them.</summary>
    private void OnStartupChanged(object? sender, EventArgs e)
        => InvokeAsync(() =>
        {
            // The start-up settings affect which welcome item shows, so the route is checked
            // again, and the tour keeps only stops that are still offered.
            EnsureVisibleRoute();
            _tour.Retain(TourStops);
            StateHasChanged();
        });

    private void OnLayoutChanged() => InvokeAsync(() =>
    {
        SyncLayoutState();
        StateHasChanged();
    });

    /// <summary>
    /// The help context only feeds the drawer's topic, so a closed drawer skips the re-render.
    /// </summary>
    private void OnHelpContextChanged()
    {
        InvokeAsync(() =>
        {
            if (_helpOpen)
            {
                StateHasChanged();
            }
        });
    }

    private void SyncLayoutState()
    {
        // && binds tighter than ||. A locked device is always full screen. Otherwise full screen
        // needs the layout's full-screen flag, a frameless route such as "/process", and a running
        // station, so "/settings" stays framed.
        _fullScreen = DeviceLocked || _layout.IsFullScreen && OwnsFramelessStage(NormalizedPath()) && !RuntimeState.IsStopped;
        _showStatusBarInFullScreen = _layout.ShowStatusBarInFullScreen;
    }

    /// <summary>A locked device is kept on the dashboard: any other route returns it to its start screen.</summary>
    private void EnforceDeviceLock()
    {
        // Any route other than a dashboard route sends a locked device back to its start route,
        // replacing the history entry.
        if (DeviceLocked && !IsDashboardRoute(NormalizedPath()))
        {
            Nav.NavigateTo(_device.StartRoute, replace: true);
        }
    }

    private void OnGateChanged(object? sender, EventArgs e)
        => InvokeAsync(() =>
        {
            // A change in the grant can unlock or relock the device and can hide the current rail
            // item, so every guard runs, and the tour's stops are narrowed to what is still
            // allowed.
            EnforceDeviceLock();
            SyncLayoutState();
            EnsureVisibleRoute();
            _tour.Retain(TourStops);
            StateHasChanged();
        });

    /// <summary>
    /// Not marshalled onto the renderer. StartTick and StopTick only swap the token source
    /// atomically and touch no render state.
    /// </summary>
    private void OnCircuitConnectionChanged(object? sender, EventArgs e)
    {
        if (_circuit.IsConnected)
        {
            StartTick();
        }
        else
        {
            StopTick();
        }
    }

    // One periodic timer per connected client refreshes the status bar and the clock.
    private void StartTick()
    {
        if (!_circuit.IsConnected)
        {
            return;
        }

        // The new source is installed only if the slot is empty. If another loop got there first,
        // this source is disposed and nothing starts.
        var cts = new CancellationTokenSource();
        if (Interlocked.CompareExchange(ref _tickCts, cts, null) is not null)
        {
            cts.Dispose();
            return;
        }

        // The loop is fire-and-forget. Its faults are caught inside, and cancellation ends it
        // through OperationCanceledException.
        _ = TickLoopAsync(cts.Token);
    }

    private void StopTick()
    {
        // Taking the source out of the slot first means that two racing stops cannot both cancel
        // and dispose it.
        var cts = Interlocked.Exchange(ref _tickCts, null);
        if (cts is not null)
        {
            cts.Cancel();
            cts.Dispose();
        }
    }

    private async Task TickLoopAsync(CancellationToken cancellationToken)
    {
        // Ticks once a second. PeriodicTimer collapses ticks that are missed while a recompute
        // runs into one, so the ticks do not pile up.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            // The wait throws OperationCanceledException once StopTick cancels the token, which
            // leaves the loop by the outer catch.
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                try
                {
                    await InvokeAsync(() =>
                    {
                        RecomputeIndicators(DateTimeOffset.Now);
                        StateHasChanged();
                    });
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Only the first failing tick of a client reaches the log.
                    if (!_tickFaultJournaled)
                    {
                        _tickFaultJournaled = true;
                        AppLog.For(LogSource.Web, "Shell")
                            .Warning(ex, "A live shell tick failed; the tick keeps running.");
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The circuit went away.
        }
    }

    /// <summary>
    /// One rail destination: hidden unless on the rail, marked active for its
    /// owning route; the Account item carries the licence attention marker and
    /// the Validation item its open issue count.
    /// </summary>
    private RenderFragment RenderRailItem(ShellRailItem item) => builder =>
    {
        if (!IsOnRail(item))
        {
            return;
        }

        var active = IsActive(item);
        // Only the Account item is classified for license attention, and only when both the
        // account service and the station identity are present. Every other item gets None.
        var attention = item.Route == "/account" && _account is not null && _stationIdentity is not null
            ? AccountLicenseAttentionClassifier.Classify(
                _account.State, _account.Subscription, _stationIdentity.StationId, DateTimeOffset.Now,
                _limiter?.LicenseState ?? LicenseState.Licensed, _limiter?.SignedLicense ?? SignedLicenseCheck.NotChecked,
                AccountLicenseAttentionClassifier.RunningVersionYear)
            : AccountLicenseAttention.None;

        // The Account item routes wherever the attention result says, and every other item routes
        // to its own path.
        var targetRoute = item.Route == "/account" ? attention.TargetRoute : item.Route;
        var title = attention.IsVisible
            ? attention.AccessibleName(_localization, AccountText)
            : L[item.LabelKey].Value;

        // The validation item folds its open issue count into its name.
        var issues = item.Route == "/validation" ? _validator?.IssueCount ?? 0 : 0;
        if (issues > 0)
        {
            title = issues == 1
                ? L["Rail_OneItemToRepair", title]
                : L["Rail_ItemsToRepair", title, issues];
        }

        // Sequence numbers are fixed per source position so that the renderer can match the same
        // elements between renders.
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "shell-rail-item" + (active ? " active" : string.Empty));
        builder.AddAttribute(3, "title", title);
        builder.AddAttribute(4, "aria-label", title);
        // A null value leaves the attribute out, so only the active item carries
        // aria-current="page".
        builder.AddAttribute(5, "aria-current", active ? "page" : null);
        builder.AddAttribute(6, "data-page", item.Page);
        // The click uses targetRoute, which the closure captures, so the Account item follows the
        // attention route.
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create(this, () => NavigateTo(targetRoute)));
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "shell-rail-glyph-wrap");
        // A brand item draws an inline SVG mark. Every other item draws its glyph through Icon at
        // size 24.
        if (item.Brand)
        {
            builder.OpenElement(9, "svg");
            builder.AddAttribute(10, "class", "shell-rail-brand-mark");
            builder.AddAttribute(11, "viewBox", "0 0 100 100");
            builder.AddAttribute(12, "aria-hidden", "true");
            builder.OpenElement(13, "path");
            builder.AddAttribute(14, "d", "M69.3,27 A30,30 0 1 0 80,50 L56,50");
            builder.AddAttribute(15, "fill", "none");
            builder.AddAttribute(16, "stroke", "currentColor");
            builder.AddAttribute(17, "stroke-width", "14");
            builder.AddAttribute(18, "stroke-linecap", "round");
            builder.AddAttribute(19, "stroke-linejoin", "round");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<Icon>(20);
            builder.AddComponentParameter(20, nameof(Icon.Glyph), item.Glyph);
            builder.AddComponentParameter(21, nameof(Icon.Size), 24);
            builder.CloseComponent();
        }

        // The marker is shown only when the attention result gives a severity class. It is hidden
        // from assistive technology, because the title already carries the attention.
        if (attention.MarkerSeverityClass is { } severityClass)
        {
            builder.OpenElement(23, "span");
            builder.AddAttribute(23, "class", "shell-license-attention " + severityClass);
            builder.AddAttribute(25, "aria-hidden", "true");
            builder.AddContent(26, "!");
            builder.CloseElement();
        }

        if (item.Route == "/validation" && _validator is { IssueCount: > 0 } validator)
        {
            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "class", "shell-rail-count");
            // The badge caps at "99+". For example, 150 issues show "99+", and 7 issues show "7".
            builder.AddContent(29, validator.IssueCount > 99 ? "99+" : validator.IssueCount.ToString());
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.OpenElement(31, "span");
        builder.AddAttribute(32, "class", "shell-rail-label");
        // A wrapped label key, when present, replaces the ordinary one for the visible label only.
        builder.AddContent(33, L[item.WrappedLabelKey ?? item.LabelKey].Value);
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Removes each handler that OnInitialized added, with the same null checks. StopTick comes
    /// last and cancels the tick loop.
    /// </summary>
    public void Dispose()
    {
        Nav.LocationChanged -= OnLocationChanged;
        _localization.Changed -= OnSeamChanged;
        _themeSeat.Changed -= OnThemeChanged;
        _session.Changed -= OnSessionChanged;
        _localUsers.Changed -= OnSessionChanged;
        _gate.Changed -= OnGateChanged;
        if (_health is not null)
        {
            _health.Changed -= OnSeamChanged;
        }

        if (_limiter is not null)
        {
            _limiter.Changed -= OnSeamChanged;
        }

        if (_stationRuntime is not null)
        {
            _stationRuntime.Changed -= OnSeamChanged;
        }

        if (_process is not null)
        {
            _process.RunStateChanged -= OnRunStateChanged;
        }

        if (_notifications is not null)
        {
            _notifications.Changed -= OnNotificationsChanged;
        }

        if (_feedService is not null)
        {
            _feedService.PropertyChanged -= OnSeamChanged;
        }

        if (_account is not null)
        {
            _account.Changed -= OnSeamChanged;
        }

        if (_updates is not null)
        {
            _updates.Changed -= OnSeamChanged;
        }

        _layout.Changed -= OnLayoutChanged;
        _helpContext.Changed -= OnHelpContextChanged;
        _helpContext.TopicRequested -= OnHelpTopicRequested;
        if (_startup is not null)
        {
            _startup.Changed -= OnStartupChanged;
        }

        if (_validator is not null)
        {
            _validator.Changed -= OnValidatorChanged;
        }

        if (_navigator is not null)
        {
            _navigator.NavigationRequested -= OnNavigationRequested;
        }

        if (_crashConsent is not null)
        {
            _crashConsent.Changed -= OnCrashConsentChanged;
        }

        _circuit.Changed -= OnCircuitConnectionChanged;
        StopTick();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Static markup constants, inserted as raw markup where the status bar and title bar need
        // them.
        const string statusBrandMark =
            "<svg class=\"shell-status-brand-mark\" viewBox=\"0 0 100 100\" aria-hidden=\"true\">"
            + "<path d=\"M69.3,27 A30,30 0 1 0 80,50 L56,50\"></path></svg>";
        const string titlebarSeparator = "<span class=\"shell-titlebar-sep\" aria-hidden=\"true\"></span>";

        builder.OpenElement(0, "div");
        // A null piece concatenates as empty text. For example, full screen with the status bar
        // kept yields "shell-root shell-fullscreen shell-fullscreen-statusbar", and the normal
        // frame yields "shell-root" followed by spaces.
        builder.AddAttribute(1, "class", "shell-root " + (_fullScreen ? "shell-fullscreen" : null) + " "
            + (_fullScreen && _showStatusBarInFullScreen ? "shell-fullscreen-statusbar" : null));

        // Title bar: brand, help key, report key, theme keys and the user chip.
        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "shell-titlebar");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "shell-brand");
        builder.OpenComponent<BrandMark>(6);
        builder.AddComponentParameter(7, nameof(BrandMark.MarkClass), "shell-brand-mark");
        builder.AddComponentParameter(8, nameof(BrandMark.NameClass), "shell-brand-name");
        builder.AddComponentParameter(9, nameof(BrandMark.LogoClass), "shell-brand-logo");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "shell-titlebar-right");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        builder.AddAttribute(14, "class", "shell-icon-btn shell-help-key");
        builder.AddAttribute(15, "title", L["Titlebar_Help"].Value);
        builder.AddAttribute(16, "aria-label", L["Titlebar_Help"].Value);
        builder.AddAttribute(17, "aria-expanded", _helpOpen ? "true" : "false");
        builder.AddAttribute(18, "aria-controls", "help-drawer");
        // The click goes through an EventCallback on this component, so Blazor re-renders the
        // shell after ToggleHelp runs.
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleHelp));
        builder.AddElementReferenceCapture(20, reference => _helpKey = reference);
        builder.OpenComponent<Icon>(21);
        builder.AddComponentParameter(22, nameof(Icon.Glyph), HelpGlyph);
        builder.AddComponentParameter(23, nameof(Icon.Size), 16);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenComponent<ReportKey>(24);
        builder.CloseComponent();
        builder.AddMarkupContent(25, titlebarSeparator);

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "shell-theme-choice");
        builder.AddAttribute(28, "role", "group");
        builder.AddAttribute(29, "aria-label", L["Titlebar_ThemeGroup"].Value);
        // Each loop iteration gets its own choice variable, so each key's lambda selects its own
        // theme.
        foreach (var choice in ThemeChoices)
        {
            var picked = IsPickedTheme(choice.Theme);
            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "type", "button");
            builder.AddAttribute(32, "class", "shell-theme-key");
            builder.AddAttribute(33, "title", choice.Title(L));
            builder.AddAttribute(34, "aria-label", choice.Title(L));
            builder.AddAttribute(35, "aria-pressed", picked ? "true" : "false");
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectTheme(choice.Theme)));
            builder.OpenComponent<Icon>(37);
            builder.AddComponentParameter(38, nameof(Icon.Glyph), choice.Glyph);
            builder.AddComponentParameter(39, nameof(Icon.Size), 16);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
        if (ChipVisible)
        {
            builder.AddMarkupContent(40, titlebarSeparator);
            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "type", "button");
            builder.AddAttribute(43, "class", "shell-userchip-btn");
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenUserDialog));
            builder.OpenElement(45, "span");
            builder.AddAttribute(46, "class", "shell-userchip-avatar");
            builder.OpenComponent<Icon>(47);
            builder.AddComponentParameter(48, nameof(Icon.Glyph), PersonGlyph);
            builder.AddComponentParameter(49, nameof(Icon.Size), 17);
            builder.CloseComponent();
            builder.OpenElement(50, "span");
            builder.AddAttribute(51, "class", "shell-userchip-dot " + (ChipSignedIn ? "on" : null));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(52, "span");
            builder.AddAttribute(53, "class", "shell-userchip-name");
            builder.AddContent(54, ChipUserName);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        // The runtime band while the station is stopped.
        if (RuntimeState.IsStopped)
        {
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "shell-runtime-band");
            builder.AddAttribute(57, "role", "status");
            builder.OpenElement(58, "span");
            builder.AddAttribute(59, "class", "shell-runtime-band-title");
            builder.AddContent(60, RuntimeState.BandTitle(L));
            builder.CloseElement();
            builder.OpenElement(61, "span");
            builder.AddAttribute(62, "class", "shell-runtime-band-detail");
            builder.AddContent(63, RuntimeState.BandDetail(L));
            builder.CloseElement();
            // A restartable stop offers the restart button. Otherwise the band shows the
            // instruction text from the runtime state.
            if (RuntimeState.CanRestart)
            {
                builder.OpenElement(64, "button");
                builder.AddAttribute(65, "type", "button");
                builder.AddAttribute(66, "class", "ui-btn ui-btn-default shell-runtime-restart");
                builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RestartRuntime));
                builder.AddContent(68, L["Runtime_Restart"].Value);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(69, "span");
                builder.AddAttribute(70, "class", "shell-runtime-band-instruction");
                builder.AddContent(71, RuntimeState.BandInstruction(L));
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // Body: navigation rail, page area and help drawer.
        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "shell-body");
        builder.OpenElement(74, "nav");
        builder.AddAttribute(75, "class", "shell-rail");
        builder.AddAttribute(76, "aria-label", L["Rail_Primary"].Value);
        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "shell-rail-top");
        // One content position is reused for each rail item. Items that are not on the rail render
        // nothing.
        foreach (var item in TopItems)
        {
            builder.AddContent(79, RenderRailItem(item));
        }

        builder.CloseElement();
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "shell-rail-footer");
        foreach (var item in FooterItems)
        {
            builder.AddContent(82, RenderRailItem(item));
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(83, "main");
        builder.AddAttribute(84, "class", "shell-content");
        // The paused card takes the place of the page body, so the routed page is not rendered
        // while the route is not allowed.
        if (ContentPaused)
        {
            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "shell-runtime-paused");
            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "ui-empty-state shell-runtime-paused-card");
            builder.OpenComponent<Icon>(89);
            builder.AddComponentParameter(90, nameof(Icon.Glyph), PausedGlyph);
            builder.AddComponentParameter(91, nameof(Icon.Size), 44);
            builder.CloseComponent();
            builder.OpenElement(92, "h1");
            builder.AddAttribute(93, "class", "shell-runtime-paused-title");
            builder.AddContent(94, RuntimeState.PausedTitle(L));
            builder.CloseElement();
            builder.OpenElement(95, "p");
            builder.AddAttribute(96, "class", "shell-runtime-paused-body");
            builder.AddContent(97, RuntimeState.PausedBody(L));
            builder.CloseElement();
            builder.OpenElement(98, "p");
            builder.AddAttribute(99, "class", "shell-runtime-paused-note");
            builder.AddContent(100, RuntimeState.PausedNote(L));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<RegionBoundary>(101);
            builder.AddComponentParameter(102, nameof(RegionBoundary.Region), PageRegion);
            // The routed Body is wrapped in the region boundary, and the captured reference lets
            // OnLocationChanged call Recover on it.
            builder.AddComponentParameter(103, nameof(RegionBoundary.ChildContent), (RenderFragment)(content => content.AddContent(0, Body)));
            builder.AddComponentReferenceCapture(104, boundary => _pageBoundary = (RegionBoundary)boundary);
            builder.CloseComponent();
        }

        // Computed once per render. The snackbars sit inside the main element, after the page
        // content.
        var notifications = VisibleNotifications();
        if (notifications.Count > 0)
        {
            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "class", "shell-snackbars");
            foreach (var notification in notifications)
            {
                // Error snackbars are assertive alerts, and every other severity is a polite
                // status. The class carries the lower-cased severity name, for example
                // "shell-snackbar-warning".
                var urgent = notification.Severity == NotificationSeverity.Error;
                builder.OpenElement(107, "div");
                builder.AddAttribute(108, "class", "shell-snackbar shell-snackbar-" + notification.Severity.ToString().ToLowerInvariant());
                builder.AddAttribute(109, "role", urgent ? "alert" : "status");
                builder.AddAttribute(110, "aria-live", urgent ? "assertive" : "polite");
                builder.AddAttribute(111, "aria-atomic", "true");
                builder.AddMarkupContent(112, "<div class=\"shell-snackbar-accent\"></div>");
                builder.OpenElement(113, "div");
                builder.AddAttribute(114, "class", "shell-snackbar-main");
                if (!string.IsNullOrEmpty(notification.Title))
                {
                    builder.OpenElement(115, "div");
                    builder.AddAttribute(116, "class", "shell-snackbar-title");
                    builder.AddContent(117, notification.Title);
                    builder.CloseElement();
                }

                builder.OpenElement(118, "div");
                builder.AddAttribute(119, "class", "shell-snackbar-msg");
                builder.AddContent(120, notification.Message);
                builder.CloseElement();
                // The same permission filter decides whether the action row appears and which
                // buttons it holds. A refused action still shows, but disabled, with its refusal
                // as the tooltip.
                if (notification.Actions.Any(PermittedNotificationAction))
                {
                    builder.OpenElement(121, "div");
                    builder.AddAttribute(122, "class", "shell-snackbar-actions");
                    foreach (var action in notification.Actions.Where(PermittedNotificationAction))
                    {
                        var refusal = NotificationActionRefusal(action);
                        builder.OpenElement(123, "button");
                        builder.AddAttribute(124, "type", "button");
                        builder.AddAttribute(125, "class", "ui-btn ui-btn-default shell-snackbar-action");
                        builder.AddAttribute(126, "disabled", refusal is not null);
                        builder.AddAttribute(127, "title", refusal);
                        builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InvokeNotificationAction(action)));
                        builder.AddContent(129, action.Label);
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.OpenElement(130, "button");
                builder.AddAttribute(131, "type", "button");
                builder.AddAttribute(132, "class", "shell-icon-btn shell-snackbar-dismiss");
                builder.AddAttribute(133, "title", L["Common_Dismiss"].Value);
                builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DismissNotification(notification)));
                builder.OpenComponent<Icon>(135);
                builder.AddComponentParameter(136, nameof(Icon.Glyph), DismissGlyph);
                builder.AddComponentParameter(137, nameof(Icon.Size), 13);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        // The drawer is left out in full screen even while _helpOpen stays true, so it reappears
        // when full screen ends.
        if (_helpOpen && !_fullScreen)
        {
            builder.OpenComponent<Help.HelpDrawer>(138);
            builder.AddComponentParameter(139, nameof(Help.HelpDrawer.Topic), HelpTopic);
            builder.AddComponentParameter(140, nameof(Help.HelpDrawer.OnClose), EventCallback.Factory.Create(this, CloseHelp));
            builder.AddComponentParameter(141, nameof(Help.HelpDrawer.OffersTour), TourOffered);
            builder.AddComponentParameter(142, nameof(Help.HelpDrawer.OnStartTour), EventCallback.Factory.Create(this, StartTourFromHelp));
            builder.CloseComponent();
        }

        builder.CloseElement();

        // Status bar.
        builder.OpenElement(143, "footer");
        builder.AddAttribute(144, "class", "shell-statusbar");
        // The license strip links to the account page when LicenseOpens holds, and otherwise it
        // renders as plain text with the free-mode tooltip.
        if (_showLicense && LicenseOpens)
        {
            builder.OpenElement(145, "button");
            builder.AddAttribute(146, "type", "button");
            builder.AddAttribute(147, "class", "shell-status-btn shell-license");
            builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToAccount));
            builder.AddAttribute(149, "title", LicenseOpensTitle);
            builder.AddMarkupContent(150, statusBrandMark);
            builder.OpenElement(151, "span");
            builder.AddAttribute(152, "class", "shell-status-text");
            builder.AddContent(153, _licenseText);
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_showLicense)
        {
            builder.OpenElement(154, "div");
            builder.AddAttribute(155, "class", "shell-license");
            builder.AddAttribute(156, "title", L["Status_FreeModeTooltip"].Value);
            builder.AddMarkupContent(157, statusBrandMark);
            builder.OpenElement(158, "span");
            builder.AddAttribute(159, "class", "shell-status-text");
            builder.AddContent(160, _licenseText);
            builder.CloseElement();
            builder.CloseElement();
        }

        // While stopped, the status text replaces the health, alarm, run and update indicators. It
        // links to the runtime's status route only when there is one and the device is not locked.
        if (RuntimeState.IsStopped)
        {
            var statusRoute = RuntimeState.StatusRoute;
            if (statusRoute is not null && !DeviceLocked)
            {
                builder.OpenElement(161, "button");
                builder.AddAttribute(162, "type", "button");
                builder.AddAttribute(163, "class", "shell-status-btn shell-status-lead");
                builder.AddAttribute(164, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateTo(statusRoute)));
                builder.OpenElement(165, "span");
                builder.AddAttribute(166, "class", "shell-status-text");
                builder.AddContent(167, RuntimeState.StatusText(L));
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(168, "span");
                builder.AddAttribute(169, "class", "shell-status-text");
                builder.AddContent(170, RuntimeState.StatusText(L));
                builder.CloseElement();
            }
        }
        else
        {
            // Health is a link only when HealthOpens. Otherwise the same icon and text render
            // inside a non-interactive div.
            if (HealthOpens)
            {
                builder.OpenElement(171, "button");
                builder.AddAttribute(172, "type", "button");
                builder.AddAttribute(173, "class", "shell-status-btn");
                builder.AddAttribute(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToHealth));
                builder.AddAttribute(175, "title", L["Status_HealthOpens"].Value);
                builder.OpenComponent<Icon>(176);
                builder.AddComponentParameter(177, nameof(Icon.Glyph), HealthGlyph);
                builder.AddComponentParameter(178, nameof(Icon.Size), 16);
                builder.AddComponentParameter(179, nameof(Icon.Color), HealthColor);
                builder.CloseComponent();
                builder.OpenElement(180, "span");
                builder.AddAttribute(181, "class", "shell-status-text");
                builder.AddContent(182, HealthText);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(183, "div");
                builder.AddAttribute(184, "class", "shell-status-still");
                builder.AddAttribute(185, "title", L["Status_Health"].Value);
                builder.OpenComponent<Icon>(186);
                builder.AddComponentParameter(187, nameof(Icon.Glyph), HealthGlyph);
                builder.AddComponentParameter(188, nameof(Icon.Size), 16);
                builder.AddComponentParameter(189, nameof(Icon.Color), HealthColor);
                builder.CloseComponent();
                builder.OpenElement(190, "span");
                builder.AddAttribute(191, "class", "shell-status-text");
                builder.AddContent(192, HealthText);
                builder.CloseElement();
                builder.CloseElement();
            }

            // The alarm summary is always announced to assistive technology.
            builder.OpenElement(193, "span");
            builder.AddAttribute(194, "class", "sr-only");
            builder.AddAttribute(195, "role", AlarmInterrupts ? "alert" : "status");
            builder.AddAttribute(196, "aria-live", AlarmInterrupts ? "assertive" : "polite");
            builder.AddAttribute(197, "aria-atomic", "true");
            builder.AddContent(198, _alarmSummary);
            builder.CloseElement();

            // On a locked device, alarms render without a link. Otherwise they link to the alarm
            // view of the events page.
            if (_hasAlarmActivity && DeviceLocked)
            {
                builder.OpenElement(199, "div");
                builder.AddAttribute(200, "class", "shell-status-still shell-alarm shell-alarm-" + AlarmSeverityClass);
                builder.AddAttribute(201, "title", L["Status_Alarms"].Value);
                builder.OpenComponent<Icon>(202);
                builder.AddComponentParameter(203, nameof(Icon.Glyph), AlarmGlyph);
                builder.AddComponentParameter(204, nameof(Icon.Size), 16);
                builder.AddComponentParameter(205, nameof(Icon.Color), AlarmSeverityColor);
                builder.CloseComponent();
                builder.OpenElement(206, "span");
                builder.AddAttribute(207, "class", "shell-status-text");
                builder.AddContent(208, _alarmSummary);
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (_hasAlarmActivity)
            {
                builder.OpenElement(209, "button");
                builder.AddAttribute(210, "type", "button");
                builder.AddAttribute(211, "class", "shell-status-btn shell-alarm shell-alarm-" + AlarmSeverityClass);
                builder.AddAttribute(212, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToAlarms));
                builder.AddAttribute(213, "title", L["Status_Alarms"].Value);
                builder.OpenComponent<Icon>(214);
                builder.AddComponentParameter(215, nameof(Icon.Glyph), AlarmGlyph);
                builder.AddComponentParameter(216, nameof(Icon.Size), 16);
                builder.AddComponentParameter(217, nameof(Icon.Color), AlarmSeverityColor);
                builder.CloseComponent();
                builder.OpenElement(218, "span");
                builder.AddAttribute(219, "class", "shell-status-text");
                builder.AddContent(220, _alarmSummary);
                builder.CloseElement();
                builder.CloseElement();
            }

            // The run indicator follows the same pattern as the alarms: a plain div on a locked
            // device, and otherwise a link to the process page. The held state adds a class.
            if (_runIndicator.IsVisible && DeviceLocked)
            {
                builder.OpenElement(221, "div");
                builder.AddAttribute(222, "class", "shell-status-still shell-recording " + (_runIndicator.HasHeld ? "held" : null));
                builder.AddAttribute(223, "title", L["Status_Recordings"].Value);
                builder.OpenComponent<Icon>(224);
                builder.AddComponentParameter(225, nameof(Icon.Glyph), RecordingGlyph);
                builder.AddComponentParameter(226, nameof(Icon.Size), 16);
                builder.AddComponentParameter(227, nameof(Icon.Color), _runIndicator.Color);
                builder.CloseComponent();
                builder.OpenElement(228, "span");
                builder.AddAttribute(229, "class", "shell-status-text");
                builder.AddContent(230, _runIndicator.Text(L));
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (_runIndicator.IsVisible)
            {
                builder.OpenElement(231, "button");
                builder.AddAttribute(232, "type", "button");
                builder.AddAttribute(233, "class", "shell-status-btn shell-recording " + (_runIndicator.HasHeld ? "held" : null));
                builder.AddAttribute(234, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToProcess));
                builder.AddAttribute(235, "title", L["Status_Recordings"].Value);
                builder.OpenComponent<Icon>(236);
                builder.AddComponentParameter(237, nameof(Icon.Glyph), RecordingGlyph);
                builder.AddComponentParameter(238, nameof(Icon.Size), 16);
                builder.AddComponentParameter(239, nameof(Icon.Color), _runIndicator.Color);
                builder.CloseComponent();
                builder.OpenElement(240, "span");
                builder.AddAttribute(241, "class", "shell-status-text");
                builder.AddContent(242, _runIndicator.Text(L));
                builder.CloseElement();
                builder.CloseElement();
            }

            // Read once into a local, because each read of UpdateMark builds a new value.
            var update = UpdateMark;
            if (update.IsVisible && !DeviceLocked)
            {
                builder.OpenElement(243, "button");
                builder.AddAttribute(244, "type", "button");
                builder.AddAttribute(245, "class", "shell-status-btn shell-update " + update.ImportanceClass);
                builder.AddAttribute(246, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToUpdates));
                builder.AddAttribute(247, "title", update.Title(L));
                builder.OpenComponent<Icon>(248);
                builder.AddComponentParameter(249, nameof(Icon.Glyph), UpdateGlyph);
                builder.AddComponentParameter(250, nameof(Icon.Size), 16);
                builder.AddComponentParameter(251, nameof(Icon.Color), update.Color);
                builder.CloseComponent();
                builder.OpenElement(252, "span");
                builder.AddAttribute(253, "class", "shell-status-text");
                builder.AddContent(254, update.Text(L));
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.OpenElement(255, "div");
        builder.AddAttribute(256, "class", "shell-status-feed");
        var feed = _feedService;
        // The feed renders only when there is a feed service with non-empty text. Errors add an
        // icon, an assertive live region and a dismiss button.
        if (feed is not null && feed.Text.Length > 0)
        {
            builder.OpenElement(257, "div");
            builder.AddAttribute(258, "class", "shell-feed " + (feed.IsError ? "error" : null));
            builder.AddAttribute(259, "role", feed.IsError ? "alert" : "status");
            builder.AddAttribute(260, "aria-live", feed.IsError ? "assertive" : "polite");
            builder.AddAttribute(261, "aria-atomic", "true");
            builder.AddAttribute(262, "title", feed.Text);
            if (feed.IsError)
            {
                builder.OpenComponent<Icon>(263);
                builder.AddComponentParameter(264, nameof(Icon.Glyph), FeedErrorGlyph);
                builder.AddComponentParameter(265, nameof(Icon.Size), 14);
                builder.AddComponentParameter(266, nameof(Icon.Color), "var(--color-critical)");
                builder.CloseComponent();
            }

            builder.OpenElement(267, "span");
            builder.AddAttribute(268, "class", "shell-feed-text");
            builder.AddContent(269, feed.Text);
            builder.CloseElement();
            // When the feed carries an offer, a button runs it through the feed service.
            if (feed.Offer is { } offer)
            {
                builder.OpenElement(270, "button");
                builder.AddAttribute(271, "type", "button");
                builder.AddAttribute(272, "class", "shell-feed-action");
                builder.AddAttribute(273, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunFeedOfferAsync));
                builder.AddContent(274, offer.Label);
                builder.CloseElement();
            }

            if (feed.IsError)
            {
                builder.OpenElement(275, "button");
                builder.AddAttribute(276, "type", "button");
                builder.AddAttribute(277, "class", "shell-icon-btn shell-feed-dismiss");
                builder.AddAttribute(278, "title", L["Common_Dismiss"].Value);
                builder.AddAttribute(279, "aria-label", L["Feed_DismissMessage"].Value);
                builder.AddAttribute(280, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissFeed));
                builder.OpenComponent<Icon>(281);
                builder.AddComponentParameter(282, nameof(Icon.Glyph), DismissGlyph);
                builder.AddComponentParameter(283, nameof(Icon.Size), 12);
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.OpenElement(284, "span");
        builder.AddAttribute(285, "class", "shell-clock");
        builder.AddAttribute(286, "title", L["Status_ClockTooltip"].Value);
        builder.AddContent(287, _clock);
        builder.CloseElement();
        builder.CloseElement();

        // Dialogs and overlays.
        if (_crashConsent is not null && _gate.IsLocal)
        {
            builder.OpenComponent<CrashConsentDialog>(288);
            builder.AddComponentParameter(289, nameof(CrashConsentDialog.Crash), _pendingCrash);
            builder.AddComponentParameter(290, nameof(CrashConsentDialog.StationReadOnly), RuntimeState.IsStopped);
            builder.AddComponentParameter(291, nameof(CrashConsentDialog.OnSubmit), EventCallback.Factory.Create<bool>(this, SubmitCrashAsync));
            builder.AddComponentParameter(292, nameof(CrashConsentDialog.OnDismiss), EventCallback.Factory.Create<bool>(this, DismissCrashAsync));
            builder.CloseComponent();
        }

        if (_gate.IsLocal)
        {
            builder.OpenComponent<ReportDialog>(293);
            builder.CloseComponent();
        }

        // A locked device has no visible chip action in the usual sense, so a separate sign-in
        // button opens the same user dialog.
        if (DeviceLocked)
        {
            builder.OpenElement(294, "button");
            builder.AddAttribute(295, "type", "button");
            builder.AddAttribute(296, "class", "shell-device-signin");
            builder.AddAttribute(297, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenUserDialog));
            builder.AddAttribute(298, "aria-label", CurrentSignedInName ?? L["Chip_SignIn"]);
            builder.OpenComponent<Icon>(299);
            builder.AddComponentParameter(300, nameof(Icon.Glyph), PersonGlyph);
            builder.AddComponentParameter(301, nameof(Icon.Size), 14);
            builder.CloseComponent();
            builder.OpenElement(302, "span");
            builder.AddContent(303, CurrentSignedInName ?? L["Chip_SignIn"]);
            builder.CloseElement();
            builder.CloseElement();
        }

        // The user dialog always renders, so OpenUserDialog has a captured reference after the
        // first render. It receives the sign-in and sign-out delegates.
        builder.OpenComponent<UserSwitchDialog>(304);
        builder.AddComponentParameter(305, nameof(UserSwitchDialog.Users), _identity.Candidates);
        builder.AddComponentParameter(306, nameof(UserSwitchDialog.CurrentUserName), CurrentSignedInName);
        builder.AddComponentParameter(307, nameof(UserSwitchDialog.SignIn), (Func<ChipUser, string, Task<string?>>)TrySignInAsync);
        builder.AddComponentParameter(308, nameof(UserSwitchDialog.SignOut), (Func<Task>)SignOutAsync);
        builder.AddComponentParameter(309, nameof(UserSwitchDialog.EmptyNote), _identity.CandidatesNote);
        builder.AddComponentReferenceCapture(310, dialog => _userDialog = (UserSwitchDialog)dialog);
        builder.CloseComponent();

        builder.OpenComponent<TourLayer>(311);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
