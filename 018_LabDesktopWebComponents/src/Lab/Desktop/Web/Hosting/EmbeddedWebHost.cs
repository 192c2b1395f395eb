/*
 * Hosts the station's web dashboard as an ASP.NET Core app that serves Razor components in
 * interactive server mode over SignalR circuits. StartAsync works out the effective endpoints from
 * the LAN addresses and an optional TLS certificate, and binds Kestrel to them. It registers the
 * handed-over seams through ConfigureEndpointServices, then builds a middleware pipeline of error
 * page, LAN and authority checks, host-key and device-key cookies, compression, static files,
 * language, authorization and antiforgery. The fields _app and _certificate are set only after a
 * successful start, and StopAsync clears them before stopping and disposing on a background task.
 * The nested circuit handlers log circuit lifecycle, tag remote-device activity and route each
 * circuit's action feed.
 */
using System.Net;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Lab.Desktop.Application.Auth;
using Lab.Desktop.Application.Notifications;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Presentation.Dashboard;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Application.Services.Validation;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Feedback;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Services.LocalUsers;
using Lab.Desktop.Application.Services.Settings;
using Lab.Desktop.Application.Legal;
using Lab.Desktop.Application.Mcp;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Web.Components;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Runtime;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Help;
using Lab.Desktop.Web.Net;
using Lab.Desktop.Web.Rendering;
using Lab.Desktop.Web.Theme;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.ResponseCompression;
using Lab.Desktop.Domain.Repository;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Components.Diagnostics;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Events.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Account.Abstractions;
using Lab.Desktop.Domain.Features.Integrators.Abstractions;
using Lab.Desktop.Domain.Features.Feedback.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Licensing.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Domain.Features.StationDevices.Abstractions;
using Lab.Desktop.Domain.Features.Update.Abstractions;
using Lab.Desktop.Domain.Features.UserAssets.Abstractions;

namespace Lab.Desktop.Web.Hosting;

/// <summary>
/// The dashboard web server for the embedded station. Blazor Server + SignalR,
/// bound according to <see cref="WebHostOptions"/> (loopback always, LAN address optional).
/// Started on demand and stopped on close.
/// </summary>
public sealed partial class EmbeddedWebHost
{
    /// <summary>
    /// Required seams: ConfigureEndpointServices registers each of these as a singleton instance on
    /// every start, with no null check.
    /// </summary>
    private readonly ComponentCatalog _catalog;
    private readonly IDashboardService _dashboards;
    private readonly ILogicAddressSpace _addressSpace;
    private readonly ILogicRuntime _runtime;
    private readonly IExpressionEvaluator _evaluator;
    private readonly ILocalizationService _localization;
    private readonly IConnectionTypeAppearanceService _connectionTypes;
    private readonly ILocalUserSession _localUsers;
    private readonly ILocalUserService _localUserService;
    private readonly IAppPaths _appPaths;
    /// <summary>
    /// Optional seams: each stays null when it is not handed over, and ConfigureEndpointServices
    /// then skips its registration, so a page that injects it fails to resolve.
    /// </summary>
    private readonly IUserAssetService? _userAssets;
    private readonly IProcessService? _procedures;
    private readonly IProcessLabelService? _labels;
    private readonly IOccurrenceEpisodeReader? _occurrenceEpisodes;
    private readonly IProcessRunConsole? _runConsole;
    private readonly IReportTemplateService? _reportTemplates;
    private readonly RunTabularExportService? _tabularExports;
    private readonly RunGlabTransferService? _glabTransfer;
    private readonly ProcessWorkspaceState? _processWorkspace;
    private readonly ConnectorWorkspace? _connector;
    private readonly ModbusServerWorkspace? _modbusServer;
    private readonly IModbusServerService? _modbusServerService;
    private readonly StationBrokerWorkspace? _stationBroker;
    private readonly IStationBrokerService? _stationBrokerService;
    private readonly OpcUaServerWorkspace? _opcUaServer;
    private readonly MqttPublishWorkspace? _mqttPublish;
    private readonly ISerialPortCatalog? _serialPorts;
    private readonly ITagReferenceService? _tagReferences;
    private readonly IConfigurationRenameService? _configurationRenames;
    private readonly IEngineeringLockService? _engineeringLock;
    private readonly IStationMutationBoundary? _stationMutations;
    private readonly IConfigurationValidator? _validator;
    private readonly LogicWorkspaceState? _logic;
    private readonly IAccountService? _accountService;
    private readonly IStationIdentity? _stationIdentity;
    private readonly IDeveloperContactSettingsService? _developerContact;
    private readonly IStationBrandingService? _branding;
    private readonly IIntegratorProfileService? _integratorProfile;
    private readonly AccountOptions? _accountOptions;
    private readonly IMcpSettingsService? _mcpSettings;
    private readonly DashboardCatalogState? _dashboardCatalog;
    private readonly DashboardReadingHealthState? _readingHealth;
    /// <summary>
    /// Held as a Lazy so the window is not created here; Value is first read when a page resolves
    /// IShellWindow, through the factory registered in ConfigureEndpointServices.
    /// </summary>
    private readonly Lazy<IShellWindow>? _shellWindow;
    private readonly IUiDispatcher? _uiDispatcher;
    private readonly IConnectionHealthService? _health;
    private readonly IRuntimeLimiter? _limiter;
    private readonly INotificationService? _notifications;
    private readonly DesktopLegalOptions? _legalOptions;
    private readonly ActionFeed? _actionFeed;
    private readonly IStartupSettingsService? _startupSettings;
    private readonly IShellNavigator? _navigator;
    private readonly ICrashConsentService? _crashConsent;
    private readonly IGeneratedFileOpener? _fileOpener;
    /// <summary>
    /// Also lazy: the registered factory reads Value only on the first resolution of
    /// IUiAutomationService, and it throws if that value is null.
    /// </summary>
    private readonly Lazy<IUiAutomationService>? _uiAutomation;
    private readonly IThemeController? _theme;
    private readonly IAutostartManager? _autostart;
    private readonly IAppUpdateService? _appUpdates;
    private readonly IWebAccessSettingsService? _webAccessSettings;
    private readonly IBackupService? _backups;
    private readonly IFeedbackService? _feedback;
    /// <summary>
    /// Never null: the constructor creates a fresh form state when none is passed, so it is always
    /// registered.
    /// </summary>
    private readonly ReportFormState _reportForm;
    private readonly ICommunicationService? _communication;
    private readonly IDiagnosticLogService _diagnosticLogs;
    private readonly IEventJournalService? _eventJournal;
    private readonly IServerConfiguration? _serverConfiguration;
    private readonly IOpcUaClientTrustService? _opcUaClientTrust;
    private readonly IOpcUaServerTrustService? _opcUaServerTrust;
    private readonly IInboundEquipmentTrustService? _inboundEquipmentTrust;
    private readonly ITlsEquipmentTrustService? _tlsEquipmentTrust;
    private readonly IDatabaseTableService? _databaseTables;
    private readonly IStationFirewallManager? _stationFirewall;
    private readonly HostServiceScopes? _scopes;
    private readonly IStationDeviceService? _stationDevices;
    /// <summary>
    /// When this is null, registration creates a new ConnectedBrowsers on each start instead of
    /// sharing one instance across starts.
    /// </summary>
    private readonly ConnectedBrowsers? _connectedBrowsers;
    /// <summary>
    /// Non-null exactly while serving. It is assigned only after app.StartAsync succeeds and
    /// cleared at the start of StopAsync, and it drives IsRunning and both start and stop guards.
    /// </summary>
    private WebApplication? _app;
    /// <summary>
    /// TLS certificate bound by the running app; it is kept beside _app so StopAsync can dispose it
    /// after Kestrel has shut down.
    /// </summary>
    private X509Certificate2? _certificate;

    /// <summary>The installed web assets, beside the executable.</summary>
    internal static string StaticRoot => Path.Combine(AppContext.BaseDirectory, "web-root");

    /// <summary>
    /// One throttle per host object, registered as the same singleton instance on every start, so
    /// recorded sign-in attempts carry over a stop and restart of this host.
    /// </summary>
    private readonly LocalSignInThrottle _signInAttempts = new();

    /// <summary>
    /// Replaced on each StartAsync by the effective options after endpoint resolution, so readers
    /// see what was actually bound; before the first start it holds defaults.
    /// </summary>
    public WebHostOptions Options { get; private set; } = new();

    /// <summary>
    /// The key the shell webview presents on loopback to be recognised as the host; drawn
    /// afresh on every start.
    /// </summary>
    public string HostKey { get; private set; } = HostKeySource.ForStart(false);

    /// <summary>Everything past the diagnostic log is an optional seam: a seam that is absent is not registered, and the pages that inject it fail to render (see the startup resolution sweep).</summary>
    public EmbeddedWebHost(ComponentCatalog catalog, IDashboardService dashboards, ILogicAddressSpace addressSpace,
        ILogicRuntime runtime, IExpressionEvaluator evaluator, ILocalizationService localization,
        IConnectionTypeAppearanceService connectionTypes, ILocalUserSession localUsers,
        ILocalUserService localUserService, IAppPaths appPaths,
        IDiagnosticLogService diagnosticLogs,
        IUserAssetService? userAssets = null, IProcessService? procedures = null,
        IProcessLabelService? labels = null, IOccurrenceEpisodeReader? occurrenceEpisodes = null,
        IProcessRunConsole? runConsole = null, IReportTemplateService? reportTemplates = null,
        RunTabularExportService? tabularExports = null, RunGlabTransferService? glabTransfer = null,
        ProcessWorkspaceState? processWorkspace = null, ConnectorWorkspace? connector = null,
        ModbusServerWorkspace? modbusServer = null, IModbusServerService? modbusServerService = null,
        OpcUaServerWorkspace? opcUaServer = null, ISerialPortCatalog? serialPorts = null,
        ITagReferenceService? tagReferences = null, IConfigurationRenameService? configurationRenames = null,
        IConfigurationValidator? validator = null, LogicWorkspaceState? logic = null,
        IAccountService? accountService = null, IStationIdentity? stationIdentity = null,
        IDeveloperContactSettingsService? developerContact = null,
        IStationBrandingService? branding = null, IIntegratorProfileService? integratorProfile = null,
        IMcpSettingsService? mcpSettings = null,
        DashboardCatalogState? dashboardCatalog = null, DashboardReadingHealthState? readingHealth = null,
        Lazy<IShellWindow>? shellWindow = null, IUiDispatcher? uiDispatcher = null,
        IConnectionHealthService? health = null, IRuntimeLimiter? limiter = null,
        INotificationService? notifications = null, ActionFeed? actionFeed = null,
        IStartupSettingsService? startupSettings = null, IShellNavigator? navigator = null,
        ICrashConsentService? crashConsent = null, IGeneratedFileOpener? fileOpener = null,
        Lazy<IUiAutomationService>? uiAutomation = null, IThemeController? theme = null,
        IAutostartManager? autostart = null, IAppUpdateService? appUpdates = null,
        IWebAccessSettingsService? webAccessSettings = null,
        IBackupService? backups = null, IFeedbackService? feedback = null,
        ICommunicationService? communication = null, IEventJournalService? eventJournal = null,
        IServerConfiguration? serverConfiguration = null, HostServiceScopes? scopes = null,
        IEngineeringLockService? engineeringLock = null, IStationMutationBoundary? stationMutations = null,
        IOpcUaClientTrustService? opcUaClientTrust = null, IOpcUaServerTrustService? opcUaServerTrust = null,
        IInboundEquipmentTrustService? inboundEquipmentTrust = null,
        ITlsEquipmentTrustService? tlsEquipmentTrust = null, IStationFirewallManager? stationFirewall = null,
        DesktopLegalOptions? legalOptions = null, AccountOptions? accountOptions = null,
        ReportFormState? reportForm = null, IStationDeviceService? stationDevices = null,
        ConnectedBrowsers? connectedBrowsers = null, StationBrokerWorkspace? stationBroker = null,
        IStationBrokerService? stationBrokerService = null, MqttPublishWorkspace? mqttPublish = null,
        IDatabaseTableService? databaseTables = null)
    {
        // Stores each seam as given. Only the report form gets a default here; legal options and
        // connected browsers get theirs at registration time.
        _mqttPublish = mqttPublish;
        _databaseTables = databaseTables;
        _stationDevices = stationDevices;
        _connectedBrowsers = connectedBrowsers;
        _stationBroker = stationBroker;
        _stationBrokerService = stationBrokerService;
        _catalog = catalog;
        _dashboards = dashboards;
        _addressSpace = addressSpace;
        _runtime = runtime;
        _evaluator = evaluator;
        _localization = localization;
        _connectionTypes = connectionTypes;
        _localUsers = localUsers;
        _localUserService = localUserService;
        _appPaths = appPaths;
        _diagnosticLogs = diagnosticLogs;
        _userAssets = userAssets;
        _procedures = procedures;
        _labels = labels;
        _occurrenceEpisodes = occurrenceEpisodes;
        _runConsole = runConsole;
        _reportTemplates = reportTemplates;
        _tabularExports = tabularExports;
        _glabTransfer = glabTransfer;
        _processWorkspace = processWorkspace;
        _connector = connector;
        _modbusServer = modbusServer;
        _modbusServerService = modbusServerService;
        _opcUaServer = opcUaServer;
        _serialPorts = serialPorts;
        _tagReferences = tagReferences;
        _stationMutations = stationMutations;
        _configurationRenames = configurationRenames;
        _validator = validator;
        _logic = logic;
        _accountService = accountService;
        _stationIdentity = stationIdentity;
        _developerContact = developerContact;
        _branding = branding;
        _integratorProfile = integratorProfile;
        _mcpSettings = mcpSettings;
        _dashboardCatalog = dashboardCatalog;
        _readingHealth = readingHealth;
        _shellWindow = shellWindow;
        _uiDispatcher = uiDispatcher;
        _health = health;
        _limiter = limiter;
        _notifications = notifications;
        _actionFeed = actionFeed;
        _startupSettings = startupSettings;
        _navigator = navigator;
        _crashConsent = crashConsent;
        _fileOpener = fileOpener;
        _uiAutomation = uiAutomation;
        _theme = theme;
        _autostart = autostart;
        _appUpdates = appUpdates;
        _webAccessSettings = webAccessSettings;
        _backups = backups;
        _feedback = feedback;
        _communication = communication;
        _eventJournal = eventJournal;
        _serverConfiguration = serverConfiguration;
        _opcUaClientTrust = opcUaClientTrust;
        _opcUaServerTrust = opcUaServerTrust;
        _inboundEquipmentTrust = inboundEquipmentTrust;
        _tlsEquipmentTrust = tlsEquipmentTrust;
        _stationFirewall = stationFirewall;
        _scopes = scopes;
        _engineeringLock = engineeringLock;
        _legalOptions = legalOptions;
        _accountOptions = accountOptions;
        _reportForm = reportForm ?? new();
    }

    /// <summary>
    /// Follows _app, so it turns false as soon as StopAsync begins, before listening has actually
    /// ended.
    /// </summary>
    public bool IsRunning => _app is not null;

    /// <summary>
    /// Read from Options, so before the first start this reports the default options' URL, not a
    /// bound one.
    /// </summary>
    public string LoopbackUrl => Options.LoopbackUrl;

    /// <summary>
    /// Empty while stopped. A public demo reports every address; otherwise only the loopback URL is
    /// reported, even when remote access added LAN endpoints.
    /// </summary>
    public string ListeningOn => IsRunning
        ? (Options.PublicDemo
            ? $"every address, both IPv4 and IPv6, on port {Options.Port}"
            : Options.LoopbackUrl)
        : string.Empty;

    /// <summary>
    /// How long unfinished requests may keep the process alive after it is asked to stop,
    /// instead of Kestrel's usual 30-second drain.
    /// </summary>
    internal static readonly TimeSpan ShutdownDrain = TimeSpan.FromSeconds(2);

    /// <summary>Runs posted actions inline; the circuit feeds fall back to it when the host hands over no UI dispatcher.</summary>
    private sealed class InlineUiDispatcher : IUiDispatcher
    {
        /// <summary>
        /// Runs the action synchronously on the caller's thread, with no marshalling to any UI
        /// thread.
        /// </summary>
        public void Post(Action action) => action();
    }

    /// <summary>Drains every unfinished request within the grace window once the host is asked to stop.</summary>
    internal static void ConfigureShutdownDrain(IServiceCollection services)
        => services.Configure<HostOptions>(host => host.ShutdownTimeout = ShutdownDrain);

    /// <summary>
    /// Builds, configures and starts a new WebApplication. On failure it disposes what it built and
    /// rethrows, leaving the host stopped and ready for another attempt.
    /// </summary>
    public async Task StartAsync(WebHostOptions options, CancellationToken cancellationToken = default)
    {
        // While running, a second call keeps the current endpoints and ignores the new options;
        // new options only take effect after StopAsync.
        if (_app is not null)
        {
            return; // already serving on the current endpoints
        }

        // A new key is drawn before services are registered, so the HostCircuitKey singleton and
        // the cookie middleware below both see this start's key.
        HostKey = HostKeySource.ForStart(options.PublicDemo);
        // Only a warning: the start goes on with the key drawn above.
        if (HostKeySource.DeclaredKeyIgnored(options.PublicDemo))
            AppLog.For(LogSource.Web).Warning(
                "Web host ignores {Variable:l}: it is taken only in a profile whose data root {DataRootVariable:l} moved, never for a published demonstration, and only as 32 to 128 ASCII letters, digits, '-' or '_'; this start holds a random host key",
                HostKeySource.VariableName, DataRootOverride.Variable);

        // Slim builder, so only the pieces registered explicitly below are added to the default
        // setup.
        var builder = WebApplication.CreateSlimBuilder();
        // Framework logging is routed only through the Serilog bridge, which the host does not
        // dispose, and below Warning it is dropped.
        builder.Logging.ClearProviders();
        builder.Logging.AddSerilog(new LiveSerilogBridge(), dispose: false);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // Caps the graceful shutdown so StopAsync returns within about the drain window, even if
        // requests are still open.
        ConfigureShutdownDrain(builder.Services);

        // LAN addresses are gathered only when remote access is on outside a public demo;
        // otherwise the list is empty, which also rules out a certificate below.
        IReadOnlyList<IPAddress> lanAddresses = options is null || !options.RemoteEnabled || options.PublicDemo
            ? Array.Empty<IPAddress>() : LanAddresses.GetAllLanAddresses();
        // A certificate is sought only when TLS is asked for and there is at least one LAN
        // address; a null result tells ResolveEffectiveOptions that TLS cannot be served.
        X509Certificate2? certificate = options.UseTls && lanAddresses.Count > 0
            ? HostCertificate.TryLoadOrCreate(_appPaths, lanAddresses) : null;
        // One validate-then-adopt step: a host that could not serve over TLS adopts the
        // effective endpoints, so every reader sees exactly what the host publishes.
        options = EndpointPlan.ResolveEffectiveOptions(options, lanAddresses, certificate is not null);
        // Published before the pipeline is built, so a start that fails later still leaves Options
        // showing the attempted endpoints while IsRunning stays false.
        Options = options;

        // A refused remote access is logged but does not stop the start; serving goes on with
        // whatever endpoints the effective options keep.
        if (options.RemoteAccessError is not null)
        {
            AppLog.For(LogSource.Web).Warning(
                "Remote access was not started: {RemoteAccessRefusal}", options.RemoteAccessError);
        }

        // Each planned endpoint pairs an address with whether it uses TLS; all of them share
        // options.Port.
        var plan = EndpointPlan.Build(options, lanAddresses);

        // Each endpoint of the plan becomes one Kestrel listener on the same port, for example
        // loopback over HTTP plus each LAN address over HTTPS.
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            foreach (var endpoint in plan)
            {
                kestrel.Listen(endpoint.Address, options.Port, listen =>
                {
                    if (endpoint.UseTls)
                    {
                        // A TLS endpoint without a certificate raises an error instead of quietly
                        // binding plain HTTP where TLS was planned.
                        listen.UseHttps(certificate ?? throw new InvalidOperationException(
                            "A TLS endpoint cannot be configured without a certificate."));
                    }
                });
            }
        });

        // Scripts and SVG trend sheets are compressed along with the default types.
        builder.Services.AddResponseCompression(compression => compression.MimeTypes =
            [.. ResponseCompressionDefaults.MimeTypes, "text/javascript", "image/svg+xml"]);

        // Called with the effective options, so the WebHostOptions singleton that pages resolve
        // matches Options.
        ConfigureEndpointServices(builder.Services, options);

        // After Build the service collection is fixed, so every registration has to happen in
        // ConfigureEndpointServices above.
        var app = builder.Build();

        // First in the pipeline, so a failure in any later middleware or page ends up here. It
        // logs the error and answers with a plain-text notice.
        app.UseExceptionHandler(errorApp => errorApp.Run(context =>
        {
            // The exception may be absent from the feature, so failure can be null; the log call
            // and the reply both allow for that.
            var failure = context.Features.Get<IExceptionHandlerFeature>()?.Error;
            AppLog.For(LogSource.Web).Error(failure, "Web page '{Path}' failed to render", context.Request.Path);
            // The exception message is added only for a loopback client outside a public demo; a
            // LAN browser or any demo visitor sees just the generic sentence.
            var disclose = !options.PublicDemo
                           && context.Connection.RemoteIpAddress is { } address && IPAddress.IsLoopback(address);
            context.Response.ContentType = "text/plain; charset=utf-8";
            return context.Response.WriteAsync(
                "This page failed to load. See the Events page." +
                (disclose && failure is not null ? "\n\n" + failure.Message : string.Empty));
        }));

        // A missing service turns every page that injects it into a failed render, and the
        // CLR names the missing type nowhere: without this sweep the only evidence is an
        // unexplained error page on the one device that tripped over it.
        await using (var probe = app.Services.CreateAsyncScope())
        {
            // Each unresolvable service is logged by type name, but the start goes on: the
            // affected pages still fail, only now with a logged cause.
            foreach (var failed in InjectedServiceSweep.Unresolvable(probe.ServiceProvider))
                AppLog.For(LogSource.Web).Error(failed.Failure,
                    "Web host cannot resolve {Service}: every page injecting it fails to render. " +
                    "The host serving these pages must register that seam.",
                    failed.Service.Name);
        }

        // Page requests answered without a body (an unknown route, or a cached reference to one that disappeared) are re-executed on the 404 page;
        // only HTML-accepting requests, so asset probes are never rewritten.
        app.UseWhen(
            context => context.Request.Headers.Accept.ToString().Contains("text/html", StringComparison.OrdinalIgnoreCase),
            branch => branch.UseStatusCodePagesWithReExecute("/not-found", null, true));

        // Loopback stays open to every web endpoint; LAN clients pass the LAN-only check.
        if (options.RemoteEnabled)
        {
            // Added only when remote access is on, and it runs ahead of the authority check, the
            // host-key cookie and everything after it.
            app.UseMiddleware<LanOnlyMiddleware>();
        }

        // The published authorities are computed either way, but the check is added only when
        // HostAuthorities.Enforced says so.
        var authorities = HostAuthorities.Published(options);
        if (HostAuthorities.Enforced(options))
        {
            // The authority list is handed to the middleware's constructor as an extra argument
            // beside its injected services.
            app.UseMiddleware<RequestAuthorityMiddleware>(authorities);
            AppLog.For(LogSource.Web).Information("Web host answers {Authorities:l}", HostAuthorities.Describe(authorities));
        }
        else
        {
            // When authorities are not enforced, requests are served whatever host name they used.
            AppLog.For(LogSource.Web).Information(
                "Web host answers any address it is asked by: this published demonstration declared no domain");
        }

        // Captures this start's key in a local, so the middleware compares against the key drawn
        // for this app instance.
        var hostKey = HostKey;
        // Inline middleware that only adds cookies and never rejects: a request with no key or a
        // wrong key passes on unchanged.
        app.Use((context, next) =>
        {
            // Only a loopback caller can exchange the key; a null remote address, as with some
            // in-process servers, is treated as not loopback.
            var remote = context.Connection.RemoteIpAddress;
            if (remote is not null && IPAddress.IsLoopback(remote))
            {
                // Only the first value of the query parameter is compared, with an exact ordinal
                // match, so differences in case do not match.
                var presented = context.Request.Query["fentatiaHostKey"];
                if (presented.Count > 0 && string.Equals(presented[0], hostKey, StringComparison.Ordinal))
                {
                    // HttpOnly and SameSite Strict keep the cookie away from page scripts and
                    // cross-site requests; with no expiry set it is a session cookie.
                    var cookie = new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Strict, Path = "/" };
                    context.Response.Cookies.Append("fentatia-host-key", hostKey, cookie);
                    // Only the shell webview receives the flag.
                    if (ShellClientMarks.ReadsHostShell(context.Request))
                        context.Response.Cookies.Append("fentatia-host-shell", "1", cookie);
                    // The host's own operating-system theme rides along when the client reported one.
                    var scheme = ShellClientMarks.ReadsOsTheme(context.Request);
                    // A null scheme means the request reported no OS theme, and no theme cookie is
                    // written.
                    if (scheme is not null) context.Response.Cookies.Append("fentatia-os-theme", scheme, cookie);
                }
            }
            // Always continues the pipeline, whether or not a key was presented or matched.
            return next(context);
        });

        // The key exchange turns a presented device key into the same-origin cookie before
        // routing runs.
        var stationDevices = _stationDevices;
        // The device key exchange runs only when a station-device seam was handed over; the local
        // capture keeps the closure off the field.
        if (stationDevices is not null)
        {
            app.Use((context, next) => DeviceKeyExchange.InvokeAsync(context, () => next(context), stationDevices, options));
        }

        // Placed after the access checks and before static files, so only requests that get past
        // those checks reach here, and static assets are compressed as well.
        app.UseResponseCompression();

        // The installed web root; if it is missing, pages still render, but without their styles,
        // scripts or chart engine.
        var webRoot = StaticRoot;
        if (Directory.Exists(webRoot))
        {
            // Cache headers come from CacheRule per request: a query v that equals the current
            // AssetStamp gets a one-year immutable cache, and anything else gets no-cache.
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(webRoot),
                OnPrepareResponse = context => context.Context.Response.Headers.CacheControl = CacheRule(context.Context.Request),
            });
        }
        else
        {
            // Logged as an error, but the start goes on without these files.
            AppLog.For(LogSource.Web, "Web host").Error(
                "The interface files are missing from this installation ({Path}), so pages are served without their stylesheet, scripts and chart engine. " +
                "Reinstall Fentatia Lab; the station itself keeps running.", webRoot);
        }

        // Created up front because PhysicalFileProvider throws when its root directory does not
        // exist.
        Directory.CreateDirectory(_appPaths.AssetsRoot);
        // Imported configuration images live under the data root, which is not part of web-root: they are mounted
        // explicitly and served uncached, so a re-import under an unchanged name shows the new picture on the next reload.
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(_appPaths.AssetsRoot),
            RequestPath = "/asset-files",
            OnPrepareResponse = context => context.Context.Response.Headers.CacheControl = "no-cache",
        });

        // Placed after the static file handlers, so a request for an existing asset is answered
        // before the visitor language is applied.
        VisitorLanguage.UseVisitorLanguage(app, options);

        // Authorization comes before antiforgery, the order ASP.NET Core expects for component
        // endpoints.
        app.UseAuthorization();
        app.UseAntiforgery();

        // AllowAnonymous keeps the component endpoint open at the routing level; sign-in state
        // reaches components through the authentication state provider registered below.
        app.MapRazorComponents<Lab.Desktop.Web.Components.App>()
            .AddInteractiveServerRenderMode()
            .AllowAnonymous();

        // On a failed start, the app and certificate built here are disposed, and the original
        // exception is rethrown with its stack trace; _app stays null.
        try
        {
            await app.StartAsync(cancellationToken);
        }
        catch (Exception failure)
        {
            await app.DisposeAsync();
            certificate?.Dispose();
            ExceptionDispatchInfo.Capture(failure).Throw();
        }

        // Assigned only after a successful start, which is what makes IsRunning and StopAsync act
        // on a live app.
        _app = app;
        _certificate = certificate;
        // One summary line per start: the published demo, LAN with its scheme and address count,
        // or loopback only.
        if (options.PublicDemo)
            AppLog.For(LogSource.Web).Information(
                "Web dashboard listening on http://0.0.0.0:{Port} (published demo, no LAN allowlist)", options.Port);
        else if (options.RemoteEnabled)
            AppLog.For(LogSource.Web).Information(
                "Web dashboard listening on http://127.0.0.1:{Port} + {Scheme} on {LanCount} LAN address(es)",
                options.Port, options.Scheme, lanAddresses.Count);
        else
            AppLog.For(LogSource.Web).Information(
                "Web dashboard listening on http://127.0.0.1:{Port} (loopback only)", options.Port);
    }

    /// <summary>Stamped assets are cached for good; everything else is revalidated.</summary>
    private static string CacheRule(HttpRequest request)
        => request.Query["v"] == AssetStamp.Value ? "public,max-age=31536000,immutable" : "no-cache";

    /// <summary>Registers the component catalog, the services the pages resolve, and the interactive server components. Extracted from StartAsync so the resolution sweep reads exactly this registration.</summary>
    internal void ConfigureEndpointServices(IServiceCollection container, WebHostOptions options)
    {
        // Adds visitor-language services first; the help bundle registration below depends on the
        // FollowsTheReader choice for the same options.
        VisitorLanguage.AddVisitorLanguage(container, options);

        container.AddLocalization();
        // Registered as instances, so every circuit and request shares the objects the host handed
        // over.
        container.AddSingleton(_catalog);
        container.AddSingleton(_dashboards);
        container.AddSingleton(_addressSpace);
        container.AddSingleton(_runtime);
        container.AddSingleton(_evaluator);
        container.AddSingleton(_localization);
        container.AddSingleton(_connectionTypes);
        container.AddSingleton(_localUsers);
        container.AddSingleton(_localUserService);
        container.AddSingleton(_appPaths);
        container.AddSingleton(_diagnosticLogs);
        // Registered even when the host handed over none, so the legal pages always resolve.
        container.AddSingleton(_legalOptions ?? new());
        // The effective options, so pages read the same endpoints the host published.
        container.AddSingleton(options);
        // Each optional seam is registered only when present; a missing one leaves injection of
        // that type unresolvable, which the startup sweep logs.
        if (_uiDispatcher is not null) container.AddSingleton(_uiDispatcher);
        if (_userAssets is not null) container.AddSingleton(_userAssets);
        if (_procedures is not null) container.AddSingleton(_procedures);
        if (_labels is not null) container.AddSingleton(_labels);
        if (_occurrenceEpisodes is not null) container.AddSingleton(_occurrenceEpisodes);
        if (_runConsole is not null) container.AddSingleton(_runConsole);
        if (_reportTemplates is not null) container.AddSingleton(_reportTemplates);
        if (_tabularExports is not null) container.AddSingleton(_tabularExports);
        if (_glabTransfer is not null) container.AddSingleton(_glabTransfer);
        // The per-circuit unit binding state is registered only along with the shared process
        // workspace.
        if (_processWorkspace is not null)
        {
            container.AddSingleton(_processWorkspace);
            container.AddScoped<ProcessUnitBindingState>();
        }
        if (_theme is not null) container.AddSingleton(_theme);
        if (_autostart is not null) container.AddSingleton(_autostart);
        if (_webAccessSettings is not null) container.AddSingleton(_webAccessSettings);
        if (_backups is not null) container.AddSingleton(_backups);
        if (_feedback is not null) container.AddSingleton(_feedback);
        // Always registered, because the constructor ensured a form state.
        container.AddSingleton(_reportForm);
        if (_communication is not null) container.AddSingleton(_communication);
        if (_eventJournal is not null) container.AddSingleton(_eventJournal);
        if (_serverConfiguration is not null) container.AddSingleton(_serverConfiguration);
        if (_opcUaClientTrust is not null) container.AddSingleton(_opcUaClientTrust);
        if (_opcUaServerTrust is not null) container.AddSingleton(_opcUaServerTrust);
        if (_inboundEquipmentTrust is not null) container.AddSingleton(_inboundEquipmentTrust);
        if (_tlsEquipmentTrust is not null) container.AddSingleton(_tlsEquipmentTrust);
        if (_databaseTables is not null) container.AddSingleton(_databaseTables);
        if (_stationFirewall is not null) container.AddSingleton(_stationFirewall);
        if (_scopes is not null) container.AddSingleton(_scopes);
        if (_connector is not null) container.AddSingleton(_connector);
        if (_modbusServer is not null) container.AddSingleton(_modbusServer);
        if (_modbusServerService is not null) container.AddSingleton(_modbusServerService);
        if (_stationBroker is not null) container.AddSingleton(_stationBroker);
        if (_stationBrokerService is not null) container.AddSingleton(_stationBrokerService);
        if (_opcUaServer is not null) container.AddSingleton(_opcUaServer);
        if (_mqttPublish is not null) container.AddSingleton(_mqttPublish);
        if (_serialPorts is not null) container.AddSingleton(_serialPorts);
        if (_tagReferences is not null) container.AddSingleton(_tagReferences);
        if (_configurationRenames is not null) container.AddSingleton(_configurationRenames);
        if (_engineeringLock is not null) container.AddSingleton(_engineeringLock);
        if (_validator is not null) container.AddSingleton(_validator);
        if (_logic is not null) container.AddSingleton(_logic);
        if (_accountService is not null) container.AddSingleton(_accountService);
        if (_stationIdentity is not null) container.AddSingleton(_stationIdentity);
        if (_developerContact is not null) container.AddSingleton(_developerContact);
        if (_branding is not null) container.AddSingleton(_branding);
        if (_integratorProfile is not null) container.AddSingleton(_integratorProfile);
        if (_accountOptions is not null) container.AddSingleton(_accountOptions);
        if (_mcpSettings is not null) container.AddSingleton(_mcpSettings);
        if (_dashboardCatalog is not null) container.AddSingleton(_dashboardCatalog);
        if (_readingHealth is not null) container.AddSingleton(_readingHealth);
        var shellWindow = _shellWindow;
        if (shellWindow is not null)
        {
            // The factory reads the lazy handle on the first resolution and wraps it, so the
            // container creates and owns only the forwarding wrapper; a null Value throws at that
            // point.
            container.AddSingleton<IShellWindow>(_ => new ForwardedShellWindow(shellWindow.Value ?? throw new InvalidOperationException(
                "This host handed over a shell-window handle with nothing behind it. Every host that serves pages " +
                "registers the seam, one with no native window included.")));
        }
        // Connection health and runtime limiter follow the same rule: registered only when handed
        // over.
        if (_health is not null) container.AddSingleton(_health);
        if (_limiter is not null) container.AddSingleton(_limiter);
        // The circuit-scoped barrier around the one seam every output component already takes.
        if (_stationMutations is { } stationMutations)
        {
            // The shared runtime state gets the raw seam, while pages resolving
            // IStationMutationBoundary get a per-circuit wrapper that also carries that circuit's
            // device context and localizer; the raw seam itself is not registered.
            container.AddSingleton(new StationRuntimeState(stationMutations));
            container.AddScoped<IStationMutationBoundary>(services => new CircuitMutationBoundary(
                stationMutations,
                services.GetRequiredService<StationDeviceContext>(),
                services.GetRequiredService<Microsoft.Extensions.Localization.IStringLocalizer<UsersStrings>>()));
        }
        // Registered only when present, the same seam the device key exchange middleware uses.
        if (_stationDevices is not null) container.AddSingleton(_stationDevices);
        // Always registered, with a fresh instance for this start when none was handed over.
        container.AddSingleton(_connectedBrowsers ?? new ConnectedBrowsers());
        if (_notifications is not null) container.AddSingleton(_notifications);
        // The host circuit takes the station's feed while it holds the lease; every other circuit gets a feed of its own.
        var stationFeed = _actionFeed;
        // Circuit feeds post through the host's UI dispatcher when there is one, and otherwise run
        // inline on the caller's thread.
        IUiDispatcher feedDispatcher = _uiDispatcher ?? new InlineUiDispatcher();
        // One ownership record per app, one lease per circuit; CircuitFeed gives the station feed
        // to a host circuit only when its lease can be taken.
        container.AddSingleton<StationFeedOwnership>();
        container.AddScoped<StationFeedLease>();
        container.AddScoped<ActionFeed>(services => CircuitFeed(stationFeed,
            services.GetRequiredService<CircuitOrigin>().IsHost, feedDispatcher,
            services.GetRequiredService<StationFeedLease>()));
        // Aliases the interface to the same scoped feed, so a circuit sees a single feed whichever
        // type it injects.
        container.AddScoped<IActionFeed>(services => services.GetRequiredService<ActionFeed>());
        // Four circuit handlers per circuit: feed scope entry, lease connection reports, lifecycle
        // logging and remote-device tagging.
        container.AddScoped<CircuitHandler>(services => new ActionFeedCircuitHandler(services.GetRequiredService<ActionFeed>()));
        container.AddScoped<CircuitHandler>(services => new StationFeedLeaseHandler(services.GetRequiredService<StationFeedLease>()));
        container.AddScoped<CircuitHandler>(services => new CircuitJournalHandler(services.GetRequiredService<CircuitOrigin>()));
        container.AddScoped<CircuitHandler>(services => new RemoteDeviceJournalHandler(services.GetRequiredService<StationDeviceContext>()));
        // The remaining optional shell-side seams follow the same register-when-present rule.
        if (_startupSettings is not null) container.AddSingleton(_startupSettings);
        if (_appUpdates is not null) container.AddSingleton(_appUpdates);
        if (_navigator is not null) container.AddSingleton(_navigator);
        if (_crashConsent is not null) container.AddSingleton(_crashConsent);
        if (_fileOpener is not null) container.AddSingleton(_fileOpener);
        var uiAutomation = _uiAutomation;
        if (uiAutomation is not null)
        {
            // The UI automation service is resolved from the lazy handle on first use, and a null
            // Value throws instead of registering a null service.
            container.AddSingleton<IUiAutomationService>(_ => uiAutomation.Value ?? throw new InvalidOperationException(
                "This host handed over a UI-automation handle with nothing behind it. Every host that serves pages " +
                "registers the seam, one with no shell window included."));
        }
        // Port probes and the catalog provider are created by the container, so their dependencies
        // must themselves be registered here.
        container.AddSingleton<IListenPortProbe, LoopbackListenPortProbe>();
        container.AddSingleton<IServerPortProbe, ServerPortProbe>();
        container.AddSingleton<DashboardCatalogProvider>();
        container.AddSingleton(_signInAttempts);
        container.AddScoped<StationDeviceContext>();
        container.AddScoped<WebCommandGate>();
        container.AddScoped<CircuitIdentity>();
        container.AddHttpContextAccessor();
        // Built from this start's HostKey, since HostKey was redrawn before this method ran;
        // calling it earlier would pair circuits with the previous key.
        container.AddSingleton(new HostCircuitKey(HostKey));
        container.AddScoped<CircuitOrigin>();
        container.AddScoped<ShellClientMarks>();
        container.AddScoped<CircuitLayoutState>();
        container.AddScoped<CircuitTheme>();
        // Each circuit gets the help bundle matching the language it presents with, cached
        // per culture so every circuit of a language shares one bundle.
        if (VisitorLanguage.FollowsTheReader(options))
        {
            // Created once per start and shared by every circuit. Culture names are compared
            // case-insensitively, so "de-DE" and "de-de" share one bundle.
            var bundles = new System.Collections.Concurrent.ConcurrentDictionary<string, HelpBundle>(StringComparer.OrdinalIgnoreCase);
            container.AddScoped(services =>
            {
                var reader = services.GetRequiredService<ReadersLanguage>();
                // GetOrAdd may run the factory more than once when two circuits of a new culture
                // race, but only one bundle is stored and returned afterwards.
                return bundles.GetOrAdd(reader.Culture.Name, _ => reader.Read(() => HelpBundle.ForInstallation(StaticRoot)));
            });
        }
        else
        {
            // With a fixed language, one bundle is loaded lazily on first resolution and shared by
            // every circuit.
            container.AddSingleton(_ => HelpBundle.ForInstallation(StaticRoot));
        }
        // Help context, tour, popup registry and rendered theme are per circuit, so one browser's
        // state does not leak into another's.
        container.AddScoped<HelpContextState>();
        container.AddScoped<TourWalk>();
        container.AddScoped<PopupRegistry>();
        container.AddScoped<IRenderedTheme, RenderedTheme>();

        // The cascading authentication state feeds components from the scoped provider registered
        // next, one per circuit.
        container.AddCascadingAuthenticationState();
        container.AddScoped<AuthenticationStateProvider, WebAuthenticationStateProvider>();
        // Authorization policies depend on whether this start is a visitor showcase.
        WebAuthorization.AddWebAuthorization(container, options.IsVisitorShowcase);
        container.AddScoped<CircuitActivity>();
        // The same scoped CircuitActivity instance is exposed as a circuit handler, so its
        // lifecycle callbacks and page injections share state.
        container.AddScoped<CircuitHandler>(provider => provider.GetRequiredService<CircuitActivity>());

        // Same-document navigations from component code are notified instead of thrown as a NavigationException.
        AppContext.SetSwitch("Microsoft.AspNetCore.Components.Endpoints.NavigationManager.DisableThrowNavigationException", true);

        // Registers Razor components with interactive server circuits; the circuit options below
        // depend on the effective options.
        container.AddRazorComponents()
            .AddInteractiveServerComponents(circuit =>
            {
                // Detailed component exceptions name internal types, so only a solely local
                // operator gets them.
                circuit.DetailedErrors = !options.ServesRemoteClients;
                // A demonstration is often watched from a tablet: a backgrounded tab then
                // resumes its session instead of losing it.
                if (options.PublicDemo)
                {
                    // Demo only: up to 20 disconnected circuits are kept for one minute, and at
                    // most 5 render batches may wait for acknowledgement before rendering pauses.
                    circuit.DisconnectedCircuitMaxRetained = 20;
                    circuit.DisconnectedCircuitRetentionPeriod = TimeSpan.FromMinutes(1);
                    circuit.MaxBufferedUnacknowledgedRenderBatches = 5;
                }
            });
    }

    /// <summary>The station's one feed for the host circuit that holds the lease; otherwise a private feed, so the station's record never collects another circuit's moves.</summary>
    internal static ActionFeed CircuitFeed(ActionFeed? station, bool isHostCircuit, IUiDispatcher dispatcher, StationFeedLease lease)
        => !isHostCircuit || station is null || !lease.TryTake() ? new ActionFeed(dispatcher) : station;

    /// <summary>Returns once listening has actually stopped.</summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Stopping a host that is not running does nothing, so calling StopAsync twice is
        // harmless.
        if (_app is null)
        {
            return;
        }

        // Clear the fields first so a second StopAsync call can't grab the same reference and
        // double-stop, and a later StartAsync can run immediately.
        var app = _app;
        // Local copies keep the stop working on this app instance after the fields are cleared.
        var certificate = _certificate;
        _app = null;
        _certificate = null;

        // Stopping and disposing run on a background thread, off the caller's frame.
        await StopAndDisposeAsync(app, certificate, cancellationToken);
    }

    /// <summary>
    /// Task.Run moves the stop and dispose work onto the thread pool; the returned task finishes
    /// when both are done.
    /// </summary>
    internal static Task StopAndDisposeAsync(WebApplication app, X509Certificate2? certificate, CancellationToken cancellationToken) =>
        Task.Run(() => StopAndDisposeHereAsync(app, certificate, cancellationToken));

    /// <summary>
    /// Stops the app, disposes it and its certificate whether or not the stop succeeded, and then
    /// logs the timings.
    /// </summary>
    private static async Task StopAndDisposeHereAsync(WebApplication app, X509Certificate2? certificate, CancellationToken cancellationToken)
    {
        // Times the whole teardown, so stop and dispose durations can be reported separately.
        var clock = Stopwatch.StartNew();
        TimeSpan stopped;
        try
        {
            // A cancelled or failing stop still falls through to dispose; its exception then
            // propagates, and the timing log is skipped.
            await app.StopAsync(cancellationToken);
        }
        finally
        {
            // Marks the end of the stop phase; dispose time is the difference from the final
            // total.
            stopped = clock.Elapsed;
            await app.DisposeAsync();
            certificate?.Dispose(); // released only once Kestrel and every TLS connection over it are gone
        }
        // For example, a 1500 ms teardown with a 1200 ms stop reports total 1500, stop 1200 and
        // dispose 300.
        AppLog.For(LogSource.Web).Information(
            "Web dashboard stopped in {Total} ms (host stop {Stop} ms, dispose {Dispose} ms)",
            (int)clock.Elapsed.TotalMilliseconds, (int)stopped.TotalMilliseconds, (int)(clock.Elapsed - stopped).TotalMilliseconds);
    }

    /// <summary>Enters the circuit's action feed for every inbound activity of that circuit.</summary>
    private sealed class ActionFeedCircuitHandler : CircuitHandler, IDisposable
    {
        /// <summary>
        /// One feed scope per circuit, built on the circuit's scoped ActionFeed.
        /// </summary>
        private readonly ActionFeedScope _connection;

        public ActionFeedCircuitHandler(ActionFeed feed)
        {
            // The scope wraps the same ActionFeed instance that this circuit's pages receive.
            _connection = new ActionFeedScope(feed);
        }

        public override Func<CircuitInboundActivityContext, Task> CreateInboundActivityHandler(Func<CircuitInboundActivityContext, Task> next)
            => async context =>
            {
                // Enters the feed scope before each inbound activity carries on down the handler
                // chain.
                _connection.Enter();
                await next(context);
            };

        /// <summary>
        /// The container disposes this scoped handler with the circuit, which disposes the feed
        /// scope.
        /// </summary>
        public void Dispose() => _connection.Dispose();
    }

    /// <summary>Reports the circuit's connection state to its station feed lease.</summary>
    private sealed class StationFeedLeaseHandler : CircuitHandler
    {
        /// <summary>
        /// The lease is this circuit's scoped StationFeedLease, the same instance CircuitFeed
        /// consulted.
        /// </summary>
        private readonly StationFeedLease _lease;

        public StationFeedLeaseHandler(StationFeedLease lease)
        {
            _lease = lease;
        }

        public override Task OnConnectionDownAsync(Circuit circuit, CancellationToken cancellationToken)
        {
            // A dropped connection is reported to the lease as down.
            _lease.ReportConnection(false);
            return Task.CompletedTask;
        }

        public override Task OnConnectionUpAsync(Circuit circuit, CancellationToken cancellationToken)
        {
            // A restored or first connection is reported to the lease as up.
            _lease.ReportConnection(true);
            return Task.CompletedTask;
        }
    }

    /// <summary>Writes each circuit's lifecycle into the log; the shell webview losing its connection is a warning.</summary>
    private sealed class CircuitJournalHandler : CircuitHandler
    {
        /// <summary>
        /// Tells the shell webview's circuit apart from browser circuits, for the log text and the
        /// warning level.
        /// </summary>
        private readonly CircuitOrigin _origin;
        /// <summary>
        /// Per circuit, because the handler is scoped; it makes a reconnect logged only after a
        /// logged loss.
        /// </summary>
        private bool _wasDown;

        public CircuitJournalHandler(CircuitOrigin origin)
        {
            _origin = origin;
        }

        public override Task OnCircuitOpenedAsync(Circuit circuit, CancellationToken cancellationToken)
        {
            // Each open and close is logged at information level.
            Journal(circuit, "opened");
            return Task.CompletedTask;
        }

        public override Task OnConnectionDownAsync(Circuit circuit, CancellationToken cancellationToken)
        {
            _wasDown = true;
            // Only a lost connection on the host circuit is logged as a warning; a browser losing
            // its connection is information.
            Journal(circuit, "lost its connection", _origin.IsHost);
            return Task.CompletedTask;
        }

        public override Task OnConnectionUpAsync(Circuit circuit, CancellationToken cancellationToken)
        {
            // A connection-up event with no earlier loss, such as the first connect, writes
            // nothing.
            if (_wasDown)
            {
                _wasDown = false;
                Journal(circuit, "got its connection back");
            }
            return Task.CompletedTask;
        }

        public override Task OnCircuitClosedAsync(Circuit circuit, CancellationToken cancellationToken)
        {
            Journal(circuit, "closed");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Picks the log level from news and writes one line with the short circuit ID, its origin
        /// and the transition text.
        /// </summary>
        private void Journal(Circuit circuit, string transition, bool news = false)
        {
            var log = AppLog.For(LogSource.Web, "Web circuit");
            if (news)
            {
                log.Warning("Web circuit {Circuit} ({Origin:l}) {Transition:l}", Abbreviate(circuit), Origin(), transition);
                return;
            }
            log.Information("Web circuit {Circuit} ({Origin:l}) {Transition:l}", Abbreviate(circuit), Origin(), transition);
        }

        private string Origin() => _origin.IsHost ? "the shell webview" : "a browser";

        /// <summary>
        /// Long IDs are cut to their first 8 characters, for example a 22-character ID logs only
        /// its first eight; shorter IDs appear whole.
        /// </summary>
        private static string Abbreviate(Circuit circuit)
            => circuit.Id.Length > 8 ? circuit.Id.Substring(0, 8) : circuit.Id;
    }

    /// <summary>Tags every inbound activity of a known remote device with that device's name in the journal.</summary>
    private sealed class RemoteDeviceJournalHandler : CircuitHandler
    {
        /// <summary>
        /// This circuit's scoped device context, the same one the mutation boundary receives.
        /// </summary>
        private readonly StationDeviceContext _device;

        public RemoteDeviceJournalHandler(StationDeviceContext device)
        {
            _device = device;
        }

        public override Func<CircuitInboundActivityContext, Task> CreateInboundActivityHandler(Func<CircuitInboundActivityContext, Task> next)
            => async context =>
            {
                // Read on every activity, so a name set after the circuit opened is picked up from
                // then on.
                var name = _device.Name;
                if (name is not null)
                {
                    // The journal scope surrounds the rest of the chain and is left when the
                    // activity completes or throws.
                    using (RemoteDeviceJournal.Enter(name))
                    {
                        await next(context);
                    }
                    return;
                }
                // Activity with no known device name passes through untagged.
                await next(context);
            };
    }

    /// <summary>Forwards the shell-window seam to the window the host handed over.</summary>
    private sealed class ForwardedShellWindow : IShellWindow
    {
        /// <summary>
        /// The window the lazy handle produced; the wrapper only forwards to it.
        /// </summary>
        private readonly IShellWindow _inner;

        public ForwardedShellWindow(IShellWindow inner)
        {
            _inner = inner;
        }

        public void SetFullScreen(bool active) => _inner.SetFullScreen(active);
    }
}
