using System.Globalization;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Lab.Desktop.Application;
using Lab.Desktop.Application.Auth;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Legal;
using Lab.Desktop.Application.Mcp;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Notifications;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Application.Services.Demo;
using Lab.Desktop.Application.Services.Settings;
using Lab.Desktop.Application.Services.Update;
using Lab.Desktop.Application.Services.UserAssets;
using Lab.Desktop.Application.Services.Validation;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Application.Workers;
using Lab.Desktop.Database;
using Lab.Desktop.Database.History;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Events.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Account.Abstractions;
using Lab.Desktop.Domain.Features.Integrators.Abstractions;
using Lab.Desktop.Domain.Features.Licensing.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Domain.Features.StationDevices.Abstractions;
using Lab.Desktop.Domain.Features.Update.Abstractions;
using Lab.Desktop.Domain.Features.Update.Primitives;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Components.Diagnostics;
using Lab.Desktop.Domain.Repository;
using Lab.Desktop.Launcher.Core;
using R = Lab.Desktop.Application.Resources;
using Lab.Desktop.Launcher.Core.Charting;
using Lab.Desktop.Launcher.Resources;
using Lab.Desktop.Launcher.Themes;
using Lab.Desktop.Web;
using Lab.Desktop.Web.Hosting;
using Lab.Desktop.Web.Net;
using Lab.Desktop.Web.Resources;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.JSInterop;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Localization;
using Opc.Ua.Edge.Translator;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.ProtocolDrivers;
using Serilog;
using CoreStrings = Lab.Desktop.Application.Resources.SharedStrings;
using SettingsStrings = Lab.Desktop.Application.Resources.SettingsStrings;

namespace Lab.Desktop.Launcher;

public class App : Avalonia.Application
{
    private const string TrayArgument = "--tray";
    private readonly DemoProfilePolicy _demoProfile;

    /// <summary>
    /// Where this instance's runtime data lives: the demo profile's root when it owns the run, a test override, or
    /// the production root.
    /// </summary>
    private readonly string _instanceDataRoot;
    private readonly int? _declaredMcpPort;
    private readonly int? _declaredWebPort;
    private readonly int? _declaredOpcUaPort;
    private readonly int? _declaredModbusPort;
    private readonly int? _declaredMqttPort;

    /// <summary>Why the configured data root was refused, captured before the host that would have thrown it is built.</summary>
    private readonly Exception? _launchSettingsFailure;
    private readonly IHost _host;
    private Mutex? _singleInstanceMutex;
    private bool _ownsSingleInstanceMutex;
    private bool _gateSpansEverySession;
    private DataRootInUseMark? _dataRootInUse;
    private EventWaitHandle? _showSignal;
    private RegisteredWaitHandle? _showSignalSubscription;
    private MainWindow? _mainWindow;
    private TrayIconController? _tray;
    private LanAddressWatcher? _lanAddresses;
    private bool _exitInProgress;
    private bool _exitFlowActive;
    private bool _firstCloseNoticeOpen;
    private int _teardownStarted;
    private const string McpPortVariableName = "GANTERLAB_MCP_PORT";
    private const string WebPortVariableName = "GANTERLAB_WEB_PORT";
    private const string OpcUaPortVariableName = "GANTERLAB_OPCUA_PORT";
    private const string ModbusPortVariableName = "GANTERLAB_MODBUS_PORT";
    private const string MqttPortVariableName = "GANTERLAB_MQTT_PORT";
    private static readonly IListenPortProbe PortProbe = new LoopbackListenPortProbe();

    // Process-global handlers (AppDomain.CurrentDomain, TaskScheduler.UnobservedTaskException) cannot be removed at
    // shutdown; this latch keeps even a leaked handler set to one report per process (CrashConsent.md §3.11).
    private int _crashCaptured;

    private string SingleInstanceMutexName => SingleInstanceNames.MutexFor(_instanceDataRoot, _gateSpansEverySession);
    private string ShowSignalName => SingleInstanceNames.ShowSignalFor(_instanceDataRoot, _gateSpansEverySession);

    /// <summary>Completed once the embedded server has stopped and the dispatcher object is gone.</summary>
    private Task _teardown = Task.CompletedTask;

    /// <summary>Serializes agent-access reconciliation so overlapping settings events cannot race the HTTP host.</summary>
    private readonly SemaphoreSlim _mcpRestartLock = new(1, 1);

    /// <summary>Serializes host stop/start during a port or access change, so close and open never overlap.</summary>
    private readonly SemaphoreSlim _webRestartLock = new(1, 1);

    public App()
    {
        // Defaults assigned before the try, so a refused environment still leaves a usable profile
        // and root for the host builder below.
        _demoProfile = NoToolingProfile();
        _instanceDataRoot = OperatorDataRoot;
        try
        {
            _demoProfile = DemoProfilePolicy.FromEnvironment();
            _instanceDataRoot = ResolveInstanceDataRoot();
            // Ports named in the environment are one-off declarations: they are never written to settings, so the next
            // plain launch returns to the configured value (Setup.md §3.1). A malformed value is a startup failure rather
            // than a silent fall back to the configured port.
            _declaredMcpPort = ResolveDeclaredPort(McpPortVariableName);
            _declaredWebPort = ResolveDeclaredPort(WebPortVariableName);
            _declaredOpcUaPort = ResolveDeclaredPort(OpcUaPortVariableName);
            _declaredModbusPort = ResolveDeclaredPort(ModbusPortVariableName);
            _declaredMqttPort = ResolveDeclaredPort(MqttPortVariableName);
        }
        catch (Exception exception)
        {
            // The one place a start can be refused before app.log opens; reported through FailBeforeHostStart once
            // the framework is initialized.
            _launchSettingsFailure = exception;
        }

        // The host is built even when launch settings failed; the failure is reported later, after
        // framework initialization.
        _host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .ConfigureServices((context, services) => ConfigureServices(context, services, _demoProfile))
            .Build();
    }

    public IServiceProvider Services => _host.Services;

    private IStringLocalizer<Lab.Desktop.Launcher.Resources.ShellStrings> ShellText =>
        _host.Services.GetRequiredService<IStringLocalizer<Lab.Desktop.Launcher.Resources.ShellStrings>>();

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    internal static void ConfigureServices(
        HostBuilderContext context,
        IServiceCollection services,
        DemoProfilePolicy demoProfile)
    {
        services.AddSingleton(demoProfile);
        services.AddSingleton<IAppPaths, AppPaths>();
        services.AddSingleton(
            context.Configuration.GetSection("Legal").Get<DesktopLegalOptions>()
            ?? new DesktopLegalOptions());
        services.AddDesktopApplication();

        // Desktop-only adapters replace the application's inert defaults.
        services.Replace(ServiceDescriptor.Singleton<IRawPrinterService, WindowsRawPrinterService>());
        services.Replace(ServiceDescriptor.Singleton<IPdfPrinterService, WindowsPdfPrinterService>());
        // The connected Wi-Fi network is read only where the profile permits it.
        if (demoProfile.MayReadConnectedWiFi)
        {
            services.Replace(ServiceDescriptor.Singleton<ICurrentWiFiNetwork, WindowsCurrentWiFiNetwork>());
        }

        services.AddDesktopDatabase();
        services.AddDesktopHistoryDatabase();
        services.AddDesktopWeb();

        // No backend runs until agent access is turned on (§11.1).
        services.AddSingleton(provider => new HostServiceScopes(provider.GetRequiredService<IServiceScopeFactory>()));
        services.AddSingleton<IProtocolDriver, SimulatedProtocolDriver>();
        services.AddSingleton<IUiDispatcher, AvaloniaUiDispatcher>();
        services.AddSingleton<ActionFeed>();
        services.AddSingleton<IActionFeed>(sp => new ActionFeedRouter(sp.GetRequiredService<ActionFeed>()));
        services.AddSingleton<IShellNavigator, ShellNavigator>();
        services.AddSingleton<ICrashConsentService, CrashConsentService>();
        services.AddSingleton<IGeneratedFileOpener, GeneratedFileOpener>();
        services.AddSingleton<IThemeController, AppThemeController>();
        services.AddSingleton<WindowPlacementService>();
        services.AddSingleton<IUiAutomationService, UiAutomationService>();
        services.AddSingleton(sp => new Lazy<IUiAutomationService>(() => sp.GetRequiredService<IUiAutomationService>()));
        services.AddSingleton<IShellWebView>(sp => sp.GetRequiredService<MainWindow>());
        services.AddSingleton<IShellChartBridge>(sp => sp.GetRequiredService<IShellWebView>());
        services.Replace(ServiceDescriptor.Singleton<IChartImageRenderer, ShellChartImageRenderer>());
        services.AddSingleton<SampleContent>();
        services.AddSingleton<DemoSeeder>();
        services.AddSingleton<IAutostartManager, AutostartManager>();
        services.Replace(ServiceDescriptor.Singleton<IStationFirewallManager, WindowsStationFirewallManager>());

        services.AddSingleton(context.Configuration.GetSection("Account").Get<AccountOptions>() ?? new AccountOptions());
        services.AddSingleton<IAccountTokenStore, DpapiAccountTokenStore>();
        services.AddSingleton<IStationIdentity, FileStationIdentity>();
        // Under the demo profile the account session stays off the network.
        if (demoProfile.IsEnabled)
        {
            services.Replace(ServiceDescriptor.Singleton<IAccountService, DemoAccountSession>());
        }

        services.AddSingleton(
            context.Configuration.GetSection("Update").Get<AppUpdateOptions>() ?? new AppUpdateOptions());
        services.AddSingleton<IAppUpdateService, VelopackAppUpdateService>();

        // Latest-values subscriptions resume with no renderer participation, so the state that feeds them is
        // singleton by shape (WebApp.md §4, Process.md §2.1).
        services.AddSingleton<Lab.Desktop.Application.Presentation.Dashboard.DashboardCatalogState>();
        // "When was this reading last heard" depends on who else is looking, so the ages and the one-second sweep
        // that keeps them current live below the bridge, not on it (DataQuality.md §6.2, §11).
        services.AddSingleton<Lab.Desktop.Application.Presentation.Dashboard.DashboardReadingHealthState>();
        services.AddSingleton<Lab.Desktop.Application.Presentation.Process.ProcessWorkspaceState>();
        services.AddSingleton<Lab.Desktop.Application.Presentation.Logic.LogicWorkspaceState>();
        services.AddSingleton<Lab.Desktop.Application.Presentation.Connector.ConnectorWorkspace>();
        services.AddSingleton<Lab.Desktop.Application.Presentation.Connector.ModbusServerWorkspace>();
        services.AddSingleton<Lab.Desktop.Application.Presentation.Connector.StationBrokerWorkspace>();
        services.AddSingleton<Lab.Desktop.Application.Presentation.Connector.OpcUaServerWorkspace>();
        services.AddSingleton<Lab.Desktop.Application.Presentation.Connector.MqttPublishWorkspace>();
        services.AddSingleton<ShellViewModel>();
        services.AddSingleton<MainWindow>();
        services.AddSingleton(sp => new Lazy<IShellWindow?>(
            () => sp.GetService<MainWindow>(), LazyThreadSafetyMode.PublicationOnly));
    }

    /// <summary>
    /// async void is the framework override. Exceptions are caught below, because a throw escaping
    /// here would go to the dispatcher's unhandled-exception handler.
    /// </summary>
    public override async void OnFrameworkInitializationCompleted()
    {
        // Composition root for desktop lifetime.
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            base.OnFrameworkInitializationCompleted();
            return;
        }

        // The app decides when it ends: closing the window hides it to the tray instead.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

        base.OnFrameworkInitializationCompleted();

        // Reported only now, because the failure notice needs an initialized framework.
        if (_launchSettingsFailure is { } launchSettingsFailure)
        {
            FailBeforeHostStart(desktop, StartupFailure.LaunchSettingsRefused(launchSettingsFailure));
            return;
        }

        // The gate is opened before anything is written to the data root. A copy that loses it is
        // shut down without starting the host.
        _singleInstanceMutex = OpenSingleInstanceGate(out _ownsSingleInstanceMutex);
        if (!_ownsSingleInstanceMutex)
        {
            SignalExistingInstance();
            ShutdownBeforeHostStart(desktop, exitCode: 0);
            return;
        }

        // The label is recorded only once this process holds the gate: a shut second copy would otherwise unstamp the
        // run it politely declined.
        try
        {
            // Runs only after the gate is owned. If it fails the start is refused, and the gate is
            // released in ShutdownBeforeHostStart.
            _demoProfile.EstablishOwnership();
        }
        catch (Exception ownership)
        {
            FailBeforeHostStart(desktop, StartupFailure.ToolingProfileNotClaimed(ownership));
            return;
        }

        // A second check beside the mutex: a copy over the same data root is turned away even when
        // the named gate did not stop it.
        _dataRootInUse = DataRootInUseMark.TryTake(_instanceDataRoot);
        if (_dataRootInUse is null)
        {
            SignalExistingInstance();
            ShutdownBeforeHostStart(desktop, exitCode: 0);
            return;
        }

        try
        {
            // The log starts before the host, so every later failure has a journal to land in.
            _host.Services.GetRequiredService<DesktopLogRuntime>().Start();
        }
        catch (Exception exception)
        {
            // A start without its local log fails fast instead of running with local history silently absent
            // (Diagnostics.md §5.4).
            FailBeforeHostStart(desktop, StartupFailure.JournalNotOpened(exception, TryResolveLogsDirectory()));
            return;
        }

        if (!_demoProfile.IsEnabled)
        {
#pragma warning disable IL3000 // Velopack owns deployment layout for the installed executable.
            Program.SetupToastNotifierForInstalledApp();
#pragma warning restore IL3000
        }

        // Subscribed only after the gate is owned, so the OS shutdown handler always has something
        // to tear down.
        desktop.ShutdownRequested += OnShutdownRequested;
        WireCrashCapture();

        try
        {
            _showSignal = new EventWaitHandle(
                initialState: false,
                mode: EventResetMode.AutoReset,
                name: ShowSignalName);
            // The callback runs on a pool thread, so the window is shown through the UI
            // dispatcher. executeOnlyOnce is false, so every later launch can signal again.
            _showSignalSubscription = ThreadPool.RegisterWaitForSingleObject(
                _showSignal,
                (_, _) => Dispatcher.UIThread.Post(ShowMainWindow),
                state: null,
                millisecondsTimeOutInterval: Timeout.Infinite,
                executeOnlyOnce: false);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException
                                          or WaitHandleCannotBeOpenedException
                                          or PlatformNotSupportedException)
        {
            // This launch still owns the mutex, so closing the duplicate remains correct even when the
            // named event cannot be used to ask the original window to come forward.
            AppLog.For(LogSource.App).Warning(
                exception,
                "A later launch over this data root cannot ask this window to come forward; it will still be turned away.");
        }

        // A null Args array counts as no arguments. The tray flag is matched without regard to
        // case.
        var startHidden = (desktop.Args ?? Array.Empty<string>()).Any(a =>
            string.Equals(a, TrayArgument, StringComparison.OrdinalIgnoreCase));

        // A fresh profile never restores a window that existed only in a previous setup's database.
        if (_demoProfile.IsEnabled)
        {
            try
            {
                // Runs before RunStartupAsync, so no service reads the stale state.
                _demoProfile.DiscardPersistedState(_host.Services.GetRequiredService<IAppPaths>());
            }
            catch (Exception exception)
            {
                AppLog.For(LogSource.App).Error(exception, "The demo profile could not be returned to factory.");
                FailBeforeHostStart(desktop, StartupFailure.ToolingProfileNotReset(exception));
                return;
            }
        }

        try
        {
            // Every failure inside the sequence goes to FailStartupAsync, which tears down
            // whatever had started.
            await RunStartupAsync(desktop, startHidden);
        }
        catch (Exception exception)
        {
            await FailStartupAsync(exception);
        }
    }

    private async Task RunStartupAsync(
        IClassicDesktopStyleApplicationLifetime desktop,
        bool startHidden)
    {
        await _host.StartAsync();
        await _host.Services.MigrateHistoryIndexDatabaseAsync();

        // A pending configuration restore is applied only when no Process run can still resume; a failed check
        // counts as a resumable run.
        var hasResumableRun = true;
        try
        {
            await using var restoreCheckScope = _host.Services.CreateAsyncScope();
            var interrupted = await restoreCheckScope.ServiceProvider
                .GetRequiredService<IDaqSessionRepository>()
                .GetResumableAsync();
            hasResumableRun = interrupted.Count > 0;
        }
        catch (Exception exception)
        {
            AppLog.For(LogSource.App).Warning(
                exception,
                "Could not inspect resumable Process runs; pending configuration restore will remain deferred.");
        }

        // Runs before the events and config databases migrate, so the restored files are the ones
        // that migrate.
        var restoreResult = Lab.Desktop.Database.Maintenance.ConfigBackupService.ApplyPendingRestore(
            _host.Services.GetRequiredService<IAppPaths>(), hasResumableRun);
        if (restoreResult is not null)
        {
            if (restoreResult.Error is not null || restoreResult.Warning is not null)
            {
                AppLog.For(LogSource.App).Warning(
                    "Pending configuration restore of '{Backup}': {Outcome}",
                    restoreResult.BackupFileName, restoreResult.Error ?? restoreResult.Warning);
            }
            else
            {
                AppLog.For(LogSource.App).Information(
                    "Pending configuration restore of '{Backup}': applied",
                    restoreResult.BackupFileName);
            }
        }

        await _host.Services.MigrateEventsDatabaseAsync();
        await _host.Services.MigrateConfigDatabaseAsync();

        var localization =
            _host.Services.GetRequiredService<Lab.Desktop.Domain.Features.Settings.Abstractions.ILocalizationService>();
        await localization.InitializeAsync();
        await SystemImageSeeder.SeedSystemImagesAsync(_host.Services);
        var startupSettings = _host.Services.GetRequiredService<IStartupSettingsService>();
        await startupSettings.InitializeAsync();

        // The supported terms are committed before the rest of the runtime reads them.
        if (!await _demoProfile.EnsureLegalCommissioningAsync(
                DesktopLegalVersions.IsAcknowledged(startupSettings.Settings),
                () => LegalAcceptanceDialog.ShowAsync(
                    _host.Services.GetRequiredService<DesktopLegalOptions>(),
                    ShellText,
                    _host.Services.GetRequiredService<IStringLocalizer<SettingsStrings>>(),
                    DesktopLegalVersions.UpdatesSince(startupSettings.Settings)),
                () => startupSettings.UpdateAsync(
                    null,
                    null,
                    null,
                    null,
                    null,
                    "2026-10-11",
                    "2026-09-28",
                    DateTimeOffset.UtcNow)))
        {
            desktop.Shutdown(0);
            return;
        }

        var alarmAnnunciator = _host.Services.GetRequiredService<AlarmAnnunciator>();
        var logicWords = _host.Services.GetRequiredService<IStringLocalizer<R.LogicStrings>>();
        var sharedWords = _host.Services.GetRequiredService<IStringLocalizer<CoreStrings>>();
        var clientTrustAnnunciator = _host.Services.GetRequiredService<OpcUaClientTrustAnnunciator>();
        var equipmentTrustAnnunciator = _host.Services.GetRequiredService<OpcUaServerTrustAnnunciator>();
        var stopInterlockAnnunciator = _host.Services.GetRequiredService<StopInterlockAnnunciator>();
        // The journal observes every runtime this pass starts: create it first so each start writes its own row
        // (Events.md §14).
        _ = _host.Services.GetRequiredService<IEventJournalService>();
        await _host.Services.GetRequiredService<IRuntimeLogicLifecycle>().StartRuntimeAsync();
        await _host.Services.GetRequiredService<IConnectionTypeAppearanceService>().InitializeAsync();
        Lab.Desktop.Launcher.Themes.ThemeManager.SaveCallback = t =>
            localization.UpdateAsync(theme: t);
        Lab.Desktop.Launcher.Themes.ThemeManager.Initialize(localization.Settings.Theme);
        // Before the first window exists, so its start page is never styled from the bundled default.
        MainWindow.ConfigureEngine(
            ThemeManager.Current,
            _host.Services.GetRequiredService<IAppPaths>(),
            // The operator's chosen interface language outranks the launch's environment override.
            InterfaceLanguages.Effective(localization.Settings.InterfaceLanguage, InterfaceLanguages.Override));

        var serverConfiguration = _host.Services.GetRequiredService<IServerConfiguration>();
        await serverConfiguration.LoadAsync();
        await _host.Services.GetRequiredService<IOpcUaClientTrustService>().InitializeAsync();
        await _host.Services.GetRequiredService<IOpcUaServerTrustService>().InitializeAsync();
        // The trust lists are loaded before any driver can connect.
        await _host.Services.GetRequiredService<IInboundEquipmentTrustService>().InitializeAsync();
        await _host.Services.GetRequiredService<ITlsEquipmentTrustService>().InitializeAsync();
        if (_declaredOpcUaPort is { } declaredOpcUaPort)
        {
            serverConfiguration.DeclarePort(declaredOpcUaPort);
        }
        if (_demoProfile.IsEnabled)
        {
            // The demo profile always brings the OPC UA server up; every other launch keeps the operator's choice.
            await serverConfiguration.SetEnabledAsync(true);
        }

        // The reload event may have fired before the first page subscribed: read the settings once now.
        var mcpSettings = _host.Services.GetRequiredService<IMcpSettingsService>();
        await mcpSettings.InitializeAsync();
        // The demo profile begins with agent access on. A declared port is applied for this launch only (Setup.md
        // §3.1); under a real install the remaining agent-access choices stay the operator's own persisted ones.
        if (_demoProfile.IsEnabled)
        {
            await mcpSettings.UpdateAsync(
                true,
                null,
                null,
                null,
                null,
                null,
                true,
                null,
                null,
                null,
                true,
                null,
                true,
                true);
        }
        if (_declaredMcpPort is { } declaredPort)
        {
            mcpSettings.DeclarePort(declaredPort);
        }

        var developerContact = _host.Services.GetRequiredService<IDeveloperContactSettingsService>();
        await developerContact.InitializeAsync();
        var branding = _host.Services.GetRequiredService<Lab.Desktop.Domain.Features.Settings.Abstractions.IStationBrandingService>();
        await branding.InitializeAsync();
        // A configured integrator's profile is refreshed in the background; a failure there is not fatal.
        if (!string.IsNullOrWhiteSpace(developerContact.Settings.IntegratorId))
        {
            var integratorProfile = _host.Services.GetRequiredService<IIntegratorProfileService>();
            // Fire-and-forget: a fault becomes an unobserved exception, which the handler in
            // WireCrashCapture logs.
            _ = Task.Run(() => integratorProfile.RefreshAsync());
        }

        var webAccessSettings = _host.Services.GetRequiredService<IWebAccessSettingsService>();
        await webAccessSettings.InitializeAsync();
        if (_declaredWebPort is { } declaredWebPort)
        {
            webAccessSettings.DeclarePort(declaredWebPort);
        }

        var modbusServer = _host.Services.GetRequiredService<IModbusServerService>();
        await modbusServer.LoadAsync();
        if (_declaredModbusPort is { } declaredModbusPort)
        {
            // One launch only: the declared port is attempted once and then left, so a later reconciliation
            // cannot fight with whatever nearby service actually holds it.
            await modbusServer.DeclarePortAsync(declaredModbusPort);
        }
        var stationBroker = _host.Services.GetRequiredService<IStationBrokerService>();
        await stationBroker.LoadAsync();
        if (_declaredMqttPort is { } declaredMqttPort)
        {
            await stationBroker.DeclarePortAsync(declaredMqttPort);
        }
        // OPC UA served list (Models/ServedLists.md §5): from disk before the serving lifecycle starts below, so
        // the endpoint takes its first address space from it.
        await _host.Services.GetRequiredService<IOpcUaServedListService>().LoadAsync();
        await _host.Services.GetRequiredService<IMqttPublicationService>().LoadAsync();
        await _host.Services.GetRequiredService<Lab.Desktop.Domain.Features.LocalUsers.Abstractions.ILocalUserService>().InitializeAsync();
        await _host.Services.GetRequiredService<IStationDeviceService>().InitializeAsync();

        _mainWindow = _host.Services.GetRequiredService<MainWindow>();
        desktop.MainWindow = _mainWindow;
        _mainWindow.Closing += OnMainWindowClosing;
        _mainWindow.ShellHostRetry = RetryWebHostAsync;
        var shell = _host.Services.GetRequiredService<ShellViewModel>();
        var navigator = _host.Services.GetRequiredService<IShellNavigator>();

        alarmAnnunciator.NavigateToAlarms = () => navigator.Navigate("/events?view=alarms");
        stopInterlockAnnunciator.NavigateToProcess = () => navigator.Navigate("/process");
        clientTrustAnnunciator.NavigateToClientAccess = fingerprint =>
            navigator.Navigate(ClientAccessNavigation.Route(fingerprint));
        equipmentTrustAnnunciator.NavigateToEquipmentAccess = route => navigator.Navigate(route);

        _tray = new TrayIconController(
            _host.Services.GetRequiredService<IConnectionHealthService>(),
            ShellText,
            _host.Services.GetRequiredService<IStringLocalizer<Lab.Desktop.Web.Resources.ShellStrings>>(),
            hasRunningAcquisition: HasRunningAcquisitionAsync,
            openRequested: ShowMainWindow,
            exitRequested: () => ExitAsync(),
            notifications: Program.ToastNotifier);

        ApplyShellBrand(branding);
        // Changed may fire off the UI thread; the brand is applied through the dispatcher.
        branding.Changed += (_, _) => Dispatcher.UIThread.Post(() => ApplyShellBrand(branding));

        // Installed in BOTH launch modes and before any threshold event can arrive: a run resumed while the window is
        // closed may already be over the limit.
        _host.Services.GetRequiredService<SystemNotificationBridge>().AnnounceToSystem =
            (title, message) => Dispatcher.UIThread.Post(() =>
            {
                var windowVisible = _mainWindow?.IsVisible == true;
                var windowMinimized = _mainWindow?.WindowState == WindowState.Minimized;
                // Here the bridge decides delivery. The two handlers below drop the notice
                // themselves when the window is visible and not minimized.
                if (SystemNotificationBridge.ShouldDeliver(windowVisible, windowMinimized))
                {
                    _tray?.ShowWarning(title, message);
                }
            });

        // The alarm's activation (Events.md §7.7). Installed after the tray exists and before the runtimes start,
        // so a run resumed while the window is closed still reaches the tray when its threshold is already crossed.
        alarmAnnunciator.AnnounceToSystem = alarm => Dispatcher.UIThread.Post(() =>
        {
            var windowVisible = _mainWindow?.IsVisible == true;
            var windowMinimized = _mainWindow?.WindowState == WindowState.Minimized;
            if (windowVisible && !windowMinimized)
            {
                return;
            }
            _tray?.ShowAlarm(
                alarm.Name,
                AlarmAnnunciator.ActivationMessage(alarm, logicWords, sharedWords),
                alarm.Priority);
        });

        clientTrustAnnunciator.RestoreCurrentState();
        equipmentTrustAnnunciator.RestoreCurrentState();

        // Motion stopped by a unit's stop interlock is announced while the window is hidden or minimized
        // (SafetyStop.md §15).
        stopInterlockAnnunciator.AnnounceToSystem = (model, unit, status) => Dispatcher.UIThread.Post(() =>
        {
            var windowVisible = _mainWindow?.IsVisible == true;
            var windowMinimized = _mainWindow?.WindowState == WindowState.Minimized;
            if (windowVisible && !windowMinimized)
            {
                return;
            }
            _tray?.ShowStopInterlock(
                stopInterlockAnnunciator.ActivationTitle(model, unit),
                stopInterlockAnnunciator.ActivationMessage(status));
        });

        if (Program.ToastNotifierFailure is { } toastFailure)
        {
            AppLog.For(LogSource.App).Warning(
                toastFailure,
                "OS toast backend unavailable: alerts while the window is hidden or minimized degrade to in-window only");
        }

        // The boot repair either landed or it did not, and either way the operator hears about it once — applied
        // matters because data is overwritten, but "deferred" still matters because the pending restore stays
        // pending and says so.
        if (restoreResult is not null)
        {
            var notifications = _host.Services.GetRequiredService<INotificationService>();
            var appWords = ShellText;
            var backupWords = _host.Services.GetRequiredService<IStringLocalizer<SettingsStrings>>();
            var contactWords = _host.Services.GetRequiredService<IStringLocalizer<Lab.Desktop.Web.Resources.SettingsStrings>>();
            if (restoreResult.Applied)
            {
                notifications.Show(new Notification
                {
                    Severity = NotificationSeverity.Info,
                    Title = appWords["Boot_RestoredTitle"],
                    Message = appWords["Boot_RestoredMessage", restoreResult.BackupFileName, restoreResult.PreRestoreSnapshot ?? string.Empty]
                });
                var warning = PendingRestoreText.Warning(restoreResult, backupWords);
                if (warning is not null)
                {
                    notifications.Show(new Notification
                    {
                        Severity = NotificationSeverity.Warning,
                        Title = appWords["Boot_RestoredWithWarningTitle"],
                        Message = warning
                    });
                }
            }
            else if (restoreResult.Deferred)
            {
                notifications.Show(new Notification
                {
                    Severity = NotificationSeverity.Info,
                    Title = appWords["Boot_RestoreDeferredTitle"],
                    Message = appWords["Boot_RestoreDeferredMessage"]
                });
            }
            else
            {
                var detail = PendingRestoreText.Failure(restoreResult, backupWords, contactWords);
                notifications.Show(new Notification
                {
                    Severity = NotificationSeverity.Warning,
                    Title = appWords["Boot_RestoreFailedTitle"],
                    Message = appWords["Boot_RestoreFailedMessage", restoreResult.BackupFileName, detail]
                });
                if (startHidden)
                {
                    _tray?.ShowWarning(appWords["Boot_RestoreFailedTitle"], detail);
                }
            }
        }

        var communicationLifecycle = _host.Services.GetRequiredService<IRuntimeCommunicationLifecycle>();
        var serverStartNotice = _host.Services.GetRequiredService<OpcUaServerStartNotice>();
        serverStartNotice.NavigateToServer = () => navigator.Navigate("/connector?server=opcua");
        Exception? serverStartFailure;
        try
        {
            await communicationLifecycle.StartRuntimeAsync();
            // The bind failure is recorded, never thrown: a configured-but-unbound server is a report,
            // not a dead station.
            serverStartFailure = _host.Services.GetRequiredService<ICommunicationService>().ServerStartFailure;
        }
        catch (Exception exception)
        {
            // Starting can stay partial after this point. Shutdown still runs the full stop path so any
            // services that did start are drained before host disposal (BOOTUP.md §12).
            serverStartFailure = exception;
        }
        if (serverStartFailure is not null)
        {
            var serverStartNotification = serverStartNotice.Report(serverStartFailure);
            if (startHidden)
            {
                _tray?.ShowWarning(serverStartNotification.Title ?? string.Empty, serverStartNotification.Message);
            }
        }

        await _host.Services.GetRequiredService<IConnectionHealthService>().StartAsync();
        await _host.Services.GetRequiredService<IConfigurationValidator>().StartAsync();
        await _host.Services.GetRequiredService<LiveSeriesWorker>().StartAsync();
        await _host.Services.GetRequiredService<Lab.Desktop.Application.Presentation.Dashboard.DashboardReadingHealthState>().StartAsync();
        // The demo profile seeds its sample content before any run resumes.
        if (_demoProfile.IsEnabled)
        {
            try
            {
                await _host.Services.GetRequiredService<DemoSeeder>().SeedAsync(DemoSeedMode.Blank);
            }
            catch (Exception exception)
            {
                AppLog.For(LogSource.App).Error(exception, "Demo seeding failed.");
            }
        }

        // A DAQ whose process exited while nothing watched must not survive the boot as Running with no
        // producer (DAQ.md).
        await _host.Services.GetRequiredService<IRuntimeProcessLifecycle>().ResumeRunningAsync();
        stopInterlockAnnunciator.RestoreCurrentState();
        // Deferred index work begins, then the selected page's data loads (BOOTUP.md §4.3).
        _host.Services.GetRequiredService<HistoryIndexBackfillWorker>().Start();
        await shell.LoadPageDataAsync();

        // Ingress listeners open only after every consumer they mirror has loaded: connecting first would hand
        // the mirror an unwarmed model and report every data point as an error until the data arrived.
        await _host.Services.GetRequiredService<IRuntimeModbusServerLifecycle>().StartRuntimeAsync();
        await _host.Services.GetRequiredService<IRuntimeStationBrokerLifecycle>().StartRuntimeAsync();
        // Outbound publication owns no listener, so it starts last.
        await _host.Services.GetRequiredService<IRuntimeMqttPublicationLifecycle>().StartRuntimeAsync();

        mcpSettings.Changed += (_, _) => _ = ApplyMcpSettingsAsync();
        // The handler is attached before the first apply, so a change made during startup is not
        // missed; the lock serializes the two.
        await ApplyMcpSettingsAsync();

        webAccessSettings.Changed += (_, _) => _ = ApplyWebAccessSettingsAsync();
        await ApplyWebAccessSettingsAsync();

        _lanAddresses = new LanAddressWatcher(
            () => webAccessSettings.Settings.RemoteEnabled,
            () => _host.Services.GetRequiredService<EmbeddedWebHost>().Options.LanAddresses,
            ApplyWebAccessSettingsAsync);
        _lanAddresses.Start();

        var account = _host.Services.GetRequiredService<IAccountService>();
        // Started on the pool; the update check below awaits this same task.
        var restoreAccount = Task.Run(() => account.RestoreAsync());

        var updates = _host.Services.GetRequiredService<IAppUpdateService>();
        // Account restoration owns the access token until it has either renewed it or closed the current
        // session. The update check follows that outcome instead of racing it.
        _ = Task.Run(async () =>
        {
            try
            {
                // RestoreAsync owns the recovery policy. Awaiting its task still sequences the first update check
                // after the session decision without leaking startup diagnostics as unobserved faults.
                await restoreAccount;
            }
            catch (Exception exception)
            {
                AppLog.For(LogSource.App).Warning(
                    exception,
                    "The account session restore ended abnormally before the first update check.");
            }
            await updates.CheckAsync();
        });
        // Updates are checked again every four hours.
        var updateCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(4) };
        // Each tick runs the check on the pool so the UI thread is not held. The timer is never
        // stopped; Environment.Exit ends it.
        updateCheckTimer.Tick += (_, _) => _ = Task.Run(() => updates.CheckAsync());
        updateCheckTimer.Start();

        var runtimeLimiter = _host.Services.GetRequiredService<IRuntimeLimiter>();
        runtimeLimiter.Start();

        if (!startHidden)
        {
            _mainWindow.Show();
        }
        else
        {
            // The task is not awaited. A hidden start only warms the web view and shows no window.
            _host.Services.GetRequiredService<IShellWebView>().EnsureReadyAsync();
        }

        // A crash report left by a previous run is sent or offered now.
        HandlePendingCrashAsync(startHidden);
    }

    /// <summary>The per-user production data root.</summary>
    private static string OperatorDataRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuadaTro");

    /// <summary>
    /// Data-root selection for a launch (Setup §3.1): the demo profile's root when it owns the run, otherwise a
    /// test override when one is set, otherwise the production root.
    /// </summary>
    private string ResolveInstanceDataRoot()
    {
#pragma warning disable IL3000 // Paths are BCL operations on a per-user appdata root, not reflection or embedded resources.
        if (_demoProfile.IsEnabled)
        {
            return _demoProfile.DataRoot!;
        }

        if (DataRootOverride.Resolve() is { } testRoot)
        {
            return testRoot;
        }

        return OperatorDataRoot;
#pragma warning restore IL3000
    }

    /// <summary>The production profile without tooling, over the production data root.</summary>
    private static DemoProfilePolicy NoToolingProfile()
    {
#pragma warning disable IL3000 // Paths are BCL operations on a per-user appdata root, not reflection or embedded resources.
        return DemoProfilePolicy.Evaluate(null, null, OperatorDataRoot);
#pragma warning restore IL3000
    }

    /// <summary>
    /// A declared, one-off port. Typos fail loudly rather than falling back to the configured port.
    /// </summary>
    private static int? ResolveDeclaredPort(string variable)
    {
        var raw = Environment.GetEnvironmentVariable(variable);
        // An unset or empty variable means no declaration; the configured port applies.
        if (raw is null or { Length: 0 })
        {
            return null;
        }

        // The range is 1024–65535 inclusive. For example "8080" is accepted, while "80", "70000"
        // or "80a" throw, and the run is refused.
        if (!int.TryParse(raw, CultureInfo.InvariantCulture, out var port) || port is < 1024 or > 65535)
        {
            throw new InvalidOperationException(
                $"{variable} must be a port between 1024 and 65535.");
        }

        return port;
    }

    private void WireCrashCapture()
    {
        // A UI-thread throw lands here first. The report is captured, the handler is marked handled, and the visible
        // session continues.
        Dispatcher.UIThread.UnhandledException += (_, args) =>
        {
            CaptureCrash(args.Exception, context: "Dispatcher");
            // Marking the exception handled keeps the dispatcher running, so one UI fault does not
            // end the session.
            args.Handled = true;
        };

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception exception)
            {
                CaptureCrash(exception, context: "AppDomain");
            }
        };

        // A faulted task nobody waited on is not a process crash: it is observed and logged.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            // Observed first, so a later throw below cannot leave the fault unobserved.
            args.SetObserved();
            if (IsBenignBackgroundNoise(args.Exception))
            {
                return;
            }
            try
            {
                AppLog.For(LogSource.App).Error(
                    args.Exception,
                    "A background task failed with nobody waiting on its result.");
            }
            catch (Exception loggingException)
            {
                // A logger failure must not become the fault this handler exists to absorb.
                _ = loggingException;
            }
        };
    }

    // Known shutdown races: a disconnected circuit or the OPC UA stack's own shutdown race (UnobservedFaultNoise.cs).
    // A mixed fault stays reportable.
    private static bool IsBenignBackgroundNoise(System.AggregateException exception) =>
        IsCircuitTeardownNoise(exception) || UnobservedFaultNoise.IsOpcUaShutdownRace(exception);

    private static bool IsCircuitTeardownNoise(AggregateException exception) =>
        exception.Flatten().InnerExceptions.All(e => e is JSDisconnectedException);

    /// <summary>
    /// Captures a diagnostic report for a crash, if this session has not already captured one. The capture runs
    /// synchronously on the calling thread.
    /// </summary>
    private void CaptureCrash(Exception exception, string context)
    {
        // Exchange returns the old value, so exactly one caller across all threads sees 0 and
        // captures a report.
        if (Interlocked.Exchange(ref _crashCaptured, 1) != 0)
        {
            // A further throw after the first report is not captured, but still written to the log.
            try
            {
                AppLog.For(LogSource.App).Error(
                    exception, "A further {Context} crash was not captured for reporting: this session already holds one.", context);
            }
            catch (Exception loggingException)
            {
                _ = loggingException;
            }
            return;
        }

        try
        {
            // The capture is blocked on synchronously, because a crash handler may be the last
            // code the process runs.
            _host.Services.GetRequiredService<IErrorReporter>().CaptureAsync(exception, context).GetAwaiter().GetResult();
        }
        catch (Exception captureException)
        {
            // A capture failure must not escape the handler: tearing down the visible session helps nobody.
            _ = captureException;
        }
    }

    /// <summary>The pending-crash fork (CrashConsent.md §3.5 / §7), run once at the end of startup.</summary>
    private async Task HandlePendingCrashAsync(bool startHidden)
    {
        try
        {
            var pending = _host.Services.GetRequiredService<IErrorReporter>().TryLoadPending();
            if (pending is null)
            {
                return;
            }

            if (_host.Services.GetRequiredService<IStartupSettingsService>().Settings.AutoSendCrashReports)
            {
                await _host.Services.GetRequiredService<ICrashConsentService>().AutoSendAsync(pending);
                return;
            }

            // Asking is a window affair by invariant (CrashConsent.md §3.12): nobody hears a dialog outside the app.
            if (startHidden || _mainWindow is null)
            {
                return;
            }

            _host.Services.GetRequiredService<ICrashConsentService>().Publish(pending);
        }
        catch (Exception exception)
        {
            AppLog.For(LogSource.App).Error(exception, "Handling the pending crash report failed.");
        }
    }

    private async Task ApplyMcpSettingsAsync()
    {
        var mcpHost = _host.Services.GetRequiredService<McpServerHost>();
        var settings = _host.Services.GetRequiredService<IMcpSettingsService>().Settings;
        // The settings were read before the lock, so a queued call may apply values read earlier.
        // The next Changed event applies the newer ones.
        await _mcpRestartLock.WaitAsync().ConfigureAwait(true);
        try
        {
            // Always stopped first, so a port change restarts the host and a disable leaves it
            // stopped.
            await mcpHost.StopAsync().ConfigureAwait(true);
            if (settings.Enabled)
            {
                await mcpHost.StartAsync(settings).ConfigureAwait(true);
            }
        }
        catch (Exception exception)
        {
            _host.Services.GetRequiredService<INotificationService>().Show(new Notification
            {
                Severity = NotificationSeverity.Warning,
                Title = ShellText["Boot_AgentFailedTitle"],
                Message = exception.Message
            });
        }
        finally
        {
            _mcpRestartLock.Release();
        }
    }

    /// <summary>
    /// Applies reachability, port and access mode in one step: the host is stopped and started again with the
    /// current options, and the firewall rule follows the options the host actually took.
    /// </summary>
    private async Task ApplyWebAccessSettingsAsync()
    {
        var options = CurrentWebHostOptions();
        var webHost = _host.Services.GetRequiredService<EmbeddedWebHost>();

        await _webRestartLock.WaitAsync().ConfigureAwait(true);
        try
        {
            var clock = Stopwatch.StartNew();

            // The rule is retired before the listener moves.
            await Lab.Desktop.Launcher.Core.DashboardFirewallRule.ApplyAsync(
                remoteEnabled: false,
                port: options.Port);
            var ruleRemoved = clock.Elapsed;

            await webHost.StopAsync();
            var stopped = clock.Elapsed;
            await webHost.StartAsync(options);
            var started = clock.Elapsed;

            // Follows webHost.Options, the options the host actually took, which can differ from
            // those requested.
            await Lab.Desktop.Launcher.Core.DashboardFirewallRule.ApplyAsync(
                webHost.Options.RemoteEnabled,
                webHost.Options.Port);

            AppLog.For(LogSource.Dashboard).Information(
                "Web dashboard restarted in {Total} ms: firewall rule removed {Removed} ms, stopped {Stopped} ms, started {Started} ms, firewall rule applied {Applied} ms",
                (int)clock.Elapsed.TotalMilliseconds,
                (int)ruleRemoved.TotalMilliseconds,
                (int)(stopped - ruleRemoved).TotalMilliseconds,
                (int)(started - stopped).TotalMilliseconds,
                (int)(clock.Elapsed - started).TotalMilliseconds);

            if (webHost.Options.RemoteAccessError is { } remoteAccessError)
            {
                _host.Services.GetRequiredService<INotificationService>().Show(new Notification
                {
                    Severity = NotificationSeverity.Warning,
                    Title = ShellText["Boot_RemoteDashboardUnavailableTitle"],
                    Message = _host.Services
                        .GetRequiredService<IStringLocalizer<SettingsStrings>>()[remoteAccessError]
                });
            }

            if (_mainWindow is { } window)
            {
                Dispatcher.UIThread.Post(window.ReloadShell);
            }
        }
        catch (Exception exception)
        {
            // The failure path closes the rule on the requested port. This call can throw, and
            // then nothing below it runs; the finally still releases the lock.
            await Lab.Desktop.Launcher.Core.DashboardFirewallRule.ApplyAsync(
                remoteEnabled: false,
                port: options.Port);
            AppLog.For(LogSource.Dashboard).Error(exception, "Web dashboard could not start on port {Port}", options.Port);

            _mainWindow?.ReportShellHostUnavailable(options.Port, exception.Message);

            _host.Services.GetRequiredService<INotificationService>().Show(new Notification
            {
                Severity = NotificationSeverity.Warning,
                Title = ShellText["Boot_WebDashboardFailedTitle"],
                Message = exception.Message,
                Scope = NotificationScope.Station
            });
        }
        finally
        {
            _webRestartLock.Release();
        }
    }

    private WebHostOptions CurrentWebHostOptions()
    {
        var settings = _host.Services.GetRequiredService<IWebAccessSettingsService>().Settings;
        return new WebHostOptions
        {
            Port = settings.EffectiveWebPort,
            RemoteEnabled = settings.RemoteEnabled,
            UseTls = settings.RequireTls,
            PublishedHostNames = HostNameDeclaration.Parse(settings.DeclaredHostNames)
        };
    }

    /// <summary>
    /// Tries to bring the web dashboard up without a program start (Shell.md §10): the recovery offered by the
    /// window's unavailable page. A running host is never stopped here.
    /// </summary>
    private async Task<bool> RetryWebHostAsync()
    {
        var webHost = _host.Services.GetRequiredService<EmbeddedWebHost>();
        if (webHost.IsRunning)
        {
            return true;
        }

        var options = CurrentWebHostOptions();
        // A busy port ends the attempt before the lock is taken, so no host start is tried where
        // it cannot bind.
        if (!PortProbe.IsFree(options.Port))
        {
            return false;
        }

        await _webRestartLock.WaitAsync().ConfigureAwait(true);
        try
        {
            // Checked again under the lock, because another restart may have brought the host up
            // while this one waited.
            if (webHost.IsRunning)
            {
                return true;
            }

            await webHost.StartAsync(options);
            await Lab.Desktop.Launcher.Core.DashboardFirewallRule.ApplyAsync(
                webHost.Options.RemoteEnabled,
                webHost.Options.Port);
            AppLog.For(LogSource.Dashboard).Information("Web dashboard started on port {Port} after an earlier failure.", webHost.Options.Port);
            return true;
        }
        catch (Exception exception)
        {
            // Still unavailable — the parked page stays, and the next attempt may well be the one that fits.
            AppLog.For(LogSource.Dashboard).Debug(exception, "The web dashboard still could not start.");
            return false;
        }
        finally
        {
            _webRestartLock.Release();
        }
    }

    /// <summary>
    /// The machine-wide gate, falling back to the session-scoped one ONLY for the namespace's own
    /// access refusal. No other failure weakens the gate.
    /// </summary>
    private Mutex OpenSingleInstanceGate(out bool owned)
    {
        // Set before the name is read, because SingleInstanceMutexName depends on it.
        _gateSpansEverySession = true;
        try
        {
            // initiallyOwned is true, so owned reports whether this call created the mutex and now
            // holds it.
            return new Mutex(true, SingleInstanceMutexName, out owned);
        }
        catch (UnauthorizedAccessException)
        {
            _gateSpansEverySession = false;
            // Reached only when the machine-wide name is refused. _gateSpansEverySession is
            // cleared first, so both the mutex and the show-signal names switch to the session
            // scope.
            return new Mutex(true, SingleInstanceMutexName, out owned);
        }
    }

    /// <summary>
    /// Signals the instance already running over this data root to bring its window forward.
    /// </summary>
    private void SignalExistingInstance()
    {
        try
        {
            // Dispose comes at the end of the using scope. A missing event is not an error: the
            // first copy may be past its event setup, or still before it.
            using var event_ = EventWaitHandle.OpenExisting(ShowSignalName);
            event_.Set();
        }
        catch (Exception exception)
            when (exception is WaitHandleCannotBeOpenedException or UnauthorizedAccessException
                  or PlatformNotSupportedException)
        {
            // The mutex remains the authoritative single-instance answer. A second instance can finish
            // closing even if its only attempt to bring the first instance forward lost this event race.
        }
    }

    /// <summary>
    /// Releases the single-instance gate (only when this process owns it), disposes the host, and asks the lifetime
    /// to shut down with the given exit code.
    /// </summary>
    private void ShutdownBeforeHostStart(
        IClassicDesktopStyleApplicationLifetime desktop,
        int exitCode)
    {
        if (_ownsSingleInstanceMutex)
        {
            try
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not hold
                // the mutex.
                _singleInstanceMutex?.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Host startup failed before the mutex was acquired or after another teardown path
                // had already released it.
            }
            _ownsSingleInstanceMutex = false;
        }

        _singleInstanceMutex?.Dispose();
        _singleInstanceMutex = null;
        _dataRootInUse?.Dispose();
        _dataRootInUse = null;
        _host.Dispose();
        // Posted so the shutdown runs on the message loop, after the current handler returns.
        Dispatcher.UIThread.Post(() => desktop.Shutdown(exitCode));
    }

    /// <summary>
    /// Surfaces a refused start and leaves (PILLAR-APP §20). The notice waits for the message loop.
    /// </summary>
    private void FailBeforeHostStart(
        IClassicDesktopStyleApplicationLifetime desktop,
        StartupFailure failure)
    {
        // The console line is written FIRST and unconditionally, so the reason can still be read if the notice
        // never appears.
        Console.Error.WriteLine(failure.ConsoleLine);
        Dispatcher.UIThread.Post(() => ShowThenShutdownAsync(desktop, failure));
    }

    private async Task ShowThenShutdownAsync(
        IClassicDesktopStyleApplicationLifetime desktop,
        StartupFailure failure)
    {
        await ShowStartupFailureAsync(failure);
        ShutdownBeforeHostStart(desktop, exitCode: 1);
    }

    /// <summary>
    /// The start did not finish (a migration, a sibling runtime, a service start): the reason is logged, the
    /// operator sees one notice, and the app leaves through the same teardown a close uses (PILLAR-APP §20).
    /// </summary>
    private async Task FailStartupAsync(Exception error)
    {
        // The first capture wins, so a crash that came just before this leaves no startup report.
        CaptureCrash(error, "Startup");
        try
        {
            AppLog.For(LogSource.App).Fatal(error, "Startup did not finish; the app is closing.");
        }
        catch
        {
        }

        var failure = StartupFailure.BootDidNotFinish(error, TryResolveLogsDirectory());
        Console.Error.WriteLine(failure.ConsoleLine);
        await ShowStartupFailureAsync(failure);
        try
        {
            await TeardownAsync();
            await _host.Services.GetRequiredService<DesktopLogRuntime>().StopAsync();
        }
        catch (Exception teardownException)
        {
            Console.Error.WriteLine($"Shutdown after the failed start was incomplete: {teardownException.Message}");
        }

        // A start that failed mid-way leaves runtimes in an unknown state; the process must not run on beneath a
        // dialog that has just closed (PILLAR-APP §20).
        Environment.Exit(1);
    }

    /// <summary>
    /// Shows the failure notice; the console line is written by the caller first and always, so a notice that
    /// fails to appear never takes the only other copy of the reason with it (PILLAR-APP §20).
    /// </summary>
    private static async Task ShowStartupFailureAsync(StartupFailure failure)
    {
        try
        {
            await StartupFailureDialog.ShowAsync(failure);
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine($"The failure notice could not be shown: {exception.Message}");
        }
    }

    /// <summary>The DI paths service may itself be what failed to construct; do not throw while reporting that.</summary>
    private string? TryResolveLogsDirectory()
    {
        try
        {
            return _host.Services.GetRequiredService<IAppPaths>().LogsDirectory;
        }
        catch
        {
            return null;
        }
    }

    private void ShowMainWindow()
    {
        if (_mainWindow is null || _exitInProgress)
        {
            return;
        }

        _mainWindow.Show();

        if (_mainWindow.WindowState == WindowState.Minimized)
        {
            _mainWindow.WindowState = WindowState.Normal;
        }

        _mainWindow.Activate();
    }

    /// <summary>Shell name, icon and tray tooltip from the active brand (BRAND.md).</summary>
    private void ApplyShellBrand(
        Lab.Desktop.Domain.Features.Settings.Abstractions.IStationBrandingService branding)
    {
        if (_exitInProgress)
        {
            return;
        }

        var brand = Lab.Desktop.Application.Shell.ShellBrand.Of(branding);
        if (_mainWindow is not null)
        {
            _mainWindow.Title = brand.Name;
            _mainWindow.Icon = NativeBrandIcon.ForWindow(brand.Icon);
        }

        _tray?.ApplyBrand(brand);
    }

    private void OnMainWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_exitInProgress)
        {
            return;
        }

        // Cancelled on every close except during exit. Hiding, the notice and the exit flow then
        // decide what happens next.
        e.Cancel = true;

        // A close while the exit flow or the notice is active is swallowed, so the flows do not
        // stack.
        if (_exitFlowActive || _firstCloseNoticeOpen)
        {
            return;
        }

        // The window's decision: hide unless the operator opted out of the tray.
        var startupSettings = _host.Services.GetRequiredService<IStartupSettingsService>();
        if (startupSettings.Settings.CloseToTray)
        {
            // The first close states where the app lives and offers the real exit, once per install (Shell.md §11).
            // Flagged before the save task can run, so a second close cannot stack a second pass.
            if (FirstCloseNotice.ShouldShow(startupSettings.Settings))
            {
                _ = AnswerFirstCloseNoticeAsync(startupSettings);
            }
            else
            {
                _mainWindow?.Hide();
            }
        }
        else
        {
            _ = ExitAsync();
        }
    }

    /// <summary>
    /// Shows the first-close notice, records that it was answered, then hides the window or exits as chosen.
    /// A notice that cannot be shown just hides the window.
    /// </summary>
    private async Task AnswerFirstCloseNoticeAsync(IStartupSettingsService startupSettings)
    {
        // Set before the first await, so a second close sees it and does nothing.
        _firstCloseNoticeOpen = true;
        bool exitNow;
        try
        {
            exitNow = await FirstCloseNoticeDialog.ShowAsync(ShellText);
        }
        catch (Exception exception)
        {
            AppLog.For(LogSource.App).Warning(
                exception, "The first-close notice could not be shown; the window hides without it.");
            _firstCloseNoticeOpen = false;
            if (!_exitInProgress && !_exitFlowActive)
            {
                _mainWindow?.Hide();
            }
            return;
        }
        _firstCloseNoticeOpen = false;

        try
        {
            await startupSettings.UpdateAsync(trayHintShown: true);
        }
        catch (Exception exception)
        {
            AppLog.For(LogSource.App).Warning(
                exception, "The answered first-close notice could not be recorded; it shows again on the next close.");
        }

        // Checked again after the awaits, since an exit may have begun while the dialog was open.
        if (_exitInProgress || _exitFlowActive)
        {
            return;
        }

        if (exitNow)
        {
            await ExitAsync();
        }
        else
        {
            _mainWindow?.Hide();
        }
    }

    /// <summary>
    /// Whether any Process run is still resumable, that is, still recording.
    /// </summary>
    private async Task<bool> HasRunningAcquisitionAsync()
    {
        await using var scope = _host.Services.CreateAsyncScope();
        var sessions = scope.ServiceProvider.GetRequiredService<IDaqSessionRepository>();
        var resumable = await sessions.GetResumableAsync();
        return resumable.Count > 0;
    }

    /// <summary>
    /// Restarts into a downloaded update, unless a run is still recording: then the restart is deferred with a
    /// notice.
    /// </summary>
    internal async Task RequestUpdateRestartAsync()
    {
        if (await HasRunningAcquisitionAsync())
        {
            _host.Services.GetRequiredService<INotificationService>().Show(new Notification
            {
                Severity = NotificationSeverity.Info,
                Title = ShellText["Update_DeferredTitle"],
                Message = ShellText["Update_DeferredMessage"]
            });
            return;
        }

        var update = _host.Services.GetRequiredService<IAppUpdateService>();
        if (!update.StageExitUpdate(restart: true))
        {
            _host.Services.GetRequiredService<IActionFeed>().Report(ShellText["Update_NotScheduled"], true);
            return;
        }

        // The update was already staged, so ExitAsync does not stage it again.
        await ExitAsync(restartAfterUpdate: true, updateAlreadyStaged: true);
    }

    private async Task ExitAsync(bool restartAfterUpdate = false, bool updateAlreadyStaged = false)
    {
        if (_exitInProgress || _exitFlowActive)
        {
            return;
        }

        // Set before the confirmation await, so a repeated exit request returns at once.
        _exitFlowActive = true;
        try
        {
            // Exiting ends a running acquisition, so a window that may be behind the tray comes forward to ask
            // first (Shell.md §12).
            if (!restartAfterUpdate && await HasRunningAcquisitionAsync())
            {
                _mainWindow?.Show();
                if (_mainWindow?.WindowState == WindowState.Minimized)
                {
                    _mainWindow.WindowState = WindowState.Normal;
                }

                if (!await ExitConfirmationDialog.ShowAsync(ShellText))
                {
                    return;
                }
            }

            // From here ExitAsync does not come back: Environment.Exit ends the process. The
            // finally below matters only for a declined confirmation or a throw.
            _exitInProgress = true;
            _tray?.Dispose();
            _tray = null;

            if (_mainWindow is not null)
            {
                _host.Services.GetRequiredService<WindowPlacementService>().Save(_mainWindow);
                // The web surface is released before teardown stops the web host it is bound to.
                _mainWindow.ReleaseWebSurface();
                _mainWindow.Hide();
            }

            await TeardownAsync();
            if (!updateAlreadyStaged)
            {
                // Staged after teardown, while the host still resolves services, and before the
                // log stops.
                _host.Services.GetRequiredService<IAppUpdateService>().StageExitUpdate(restartAfterUpdate);
            }
            await _host.Services.GetRequiredService<DesktopLogRuntime>().StopAsync();

            Environment.Exit(0);
        }
        finally
        {
            if (!_exitInProgress)
            {
                // The icon is restored only when the exit was abandoned before teardown began.
                _tray?.RestoreIcon();
            }

            _exitFlowActive = false;
        }
    }

    /// <summary>
    /// Runs the shutdown sequence at most once and returns the same task to every caller: the exit path and the
    /// OS shutdown handler share it.
    /// </summary>
    private Task TeardownAsync()
    {
        // Interlocked.Exchange makes only the first caller start the sequence. The exit path and
        // the shutdown handler, on different threads, then await one shared task.
        if (Interlocked.Exchange(ref _teardownStarted, 1) == 0)
        {
            // _teardown is assigned after the latch flips. A caller that races in between can
            // still get the earlier completed task.
            _teardown = TeardownCoreAsync();
        }

        return _teardown;
    }

    private async Task TeardownCoreAsync()
    {
        // The network watcher goes first: an address change mid-teardown must not restart the listener being stopped.
        _lanAddresses?.Dispose();
        _lanAddresses = null;

        // Ordered heaviest-dependents first (BOOTUP.md §12). Each stops with a backstop: an external driver can
        // refuse to return, and the app must still be able to leave.
        await StopBoundedAsync(() => _host.Services.GetRequiredService<IRuntimeLimiter>().StopAsync(), TimeSpan.FromSeconds(2), "runtime limiter");
        await StopBoundedAsync(() => _host.Services.GetRequiredService<EmbeddedWebHost>().StopAsync(), TimeSpan.FromSeconds(2), "web dashboard");
        await StopBoundedAsync(() => _host.Services.GetRequiredService<LiveSeriesWorker>().StopAsync(), TimeSpan.FromSeconds(2), "live-series collector");
        await StopBoundedAsync(() => _host.Services.GetRequiredService<Lab.Desktop.Application.Presentation.Dashboard.DashboardReadingHealthState>().StopAsync(), TimeSpan.FromSeconds(2), "reading-health sweep");
        await StopBoundedAsync(() => _host.Services.GetRequiredService<McpServerHost>().StopAsync(), TimeSpan.FromSeconds(2), "agent access (MCP)");
        await StopBoundedAsync(() => _host.Services.GetRequiredService<IRuntimeMqttPublicationLifecycle>().StopRuntimeAsync(), TimeSpan.FromSeconds(2), "MQTT publication");
        await StopBoundedAsync(() => _host.Services.GetRequiredService<Lab.Desktop.Domain.Components.Communication.Abstractions.IRuntimeModbusServerLifecycle>().StopRuntimeAsync(), TimeSpan.FromSeconds(2), "Modbus server");
        await StopBoundedAsync(() => _host.Services.GetRequiredService<Lab.Desktop.Domain.Components.Communication.Abstractions.IRuntimeStationBrokerLifecycle>().StopRuntimeAsync(), TimeSpan.FromSeconds(2), "MQTT broker");
        await StopBoundedAsync(() => _host.Services.GetRequiredService<IConnectionHealthService>().StopAsync(), TimeSpan.FromSeconds(2), "connection-health monitor");
        await StopBoundedAsync(() => _host.Services.GetRequiredService<IConfigurationValidator>().StopAsync(), TimeSpan.FromSeconds(2), "configuration validator");
        // The process runtime gets five seconds, against two for most others.
        await StopBoundedAsync(() => _host.Services.GetRequiredService<IRuntimeProcessLifecycle>().StopRuntimeAsync(), TimeSpan.FromSeconds(5), "process runtime");
        await StopBoundedAsync(() => _host.Services.GetRequiredService<Lab.Desktop.Domain.Components.Communication.Abstractions.IRuntimeCommunicationLifecycle>().StopRuntimeAsync(), TimeSpan.FromSeconds(2), "embedded server");
        await StopBoundedAsync(() => _host.Services.GetRequiredService<IRuntimeLogicLifecycle>().StopRuntimeAsync(), TimeSpan.FromSeconds(2), "logic runtime");
        // The journal stops after every runtime it observes, so their stop rows can still be
        // written.
        await StopBoundedAsync(() => _host.Services.GetRequiredService<IEventJournalService>().StopAsync(), TimeSpan.FromSeconds(5), "operational event journal");
        // The generic host stops last, after every component that resolves services from it.
        await StopBoundedAsync(() => _host.StopAsync(), TimeSpan.FromSeconds(5), "host");
    }

    /// <summary>
    /// Races one stop against its backstop. A refusal ends the stop and is recorded rather than propagated: the
    /// remaining components still run their own stops.
    /// </summary>
    private static async Task StopBoundedAsync(Func<Task> stop, TimeSpan timeout, string label)
    {
        Task task;
        try
        {
            // The callback itself can throw synchronously before returning a task; still surface one error.
            task = stop();
        }
        catch (Exception exception)
        {
            AppLog.For(LogSource.App).Error(exception, "Teardown: starting the {Label} stop failed.", label);
            return;
        }
        // When the backstop wins, the stop task goes on running unawaited. Each stop therefore
        // waits at most its timeout, and the next component still gets its turn.
        if (await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false) != task)
        {
            AppLog.For(LogSource.App).Warning(
                "Teardown: {Label} did not stop within {Seconds}s; continuing.", label, timeout.TotalSeconds);
            return;
        }

        try
        {
            // Reached only once the task has completed; awaiting it here brings its fault to the
            // surface so it can be logged.
            await task.ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            AppLog.For(LogSource.App).Error(exception, "Teardown: stopping the {Label} failed.", label);
        }
    }

    private void OnShutdownRequested(object? sender, ShutdownRequestedEventArgs e)
    {
        // If the UI exits from another application lifetime path, prevent the shell from intercepting every close as a hide.
        _exitInProgress = true;

        // A copy that does not own the gate started nothing, so its host can be disposed at once.
        var releaseGateAfterTeardown = !_ownsSingleInstanceMutex;
        _tray?.Dispose();
        _tray = null;

        // Covers the OS shutdown path, which never reaches ExitAsync's teardown. A bounded wait: the OS grants only a
        // short grace before killing a signalled process. A teardown that outlasts the grace is left unwaited for, and
        // the host is then not disposed beneath it.
        if (_ownsSingleInstanceMutex)
        {
            var drained = false;
            try
            {
                // Teardown runs on the thread pool and is waited on here, on the UI thread; its
                // awaits must not need the UI thread to finish. After four seconds the wait gives
                // up: the OS shutdown grace is short and this handler has to return.
                drained = Task.Run(TeardownAsync).Wait(TimeSpan.FromSeconds(4));
                if (!drained)
                {
                    AppLog.For(LogSource.App, "Desktop shutdown").Warning(
                        "OS shutdown grace expired while producers were still stopping; flushing the diagnostic root before process exit.");
                }
            }
            catch
            {
                // A faulted teardown is not one the operator can act on mid-shutdown — the rest still runs.
            }

            if (drained)
            {
                try
                {
                    // The host is disposed only when both the teardown and the log stop finished
                    // in time. A teardown that is still running keeps its container, so no stop
                    // works against disposed services.
                    releaseGateAfterTeardown = Task
                        .Run(() => _host.Services.GetRequiredService<DesktopLogRuntime>().StopAsync())
                        .Wait(TimeSpan.FromSeconds(1));
                }
                catch
                {
                    // Teardown already ran and cannot be repeated.
                }
            }
        }

        // Unregistered before dispose, so no wait callback fires on a disposed handle.
        _showSignalSubscription?.Unregister(null);
        _showSignal?.Dispose();

        if (_ownsSingleInstanceMutex)
        {
            try
            {
                _singleInstanceMutex?.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Already released by another teardown path.
            }
        }
        _singleInstanceMutex?.Dispose();
        _dataRootInUse?.Dispose();
        _dataRootInUse = null;

        // Past the grace window the remaining work is the OS's to kill; disposing the container then would only race it.
        if (releaseGateAfterTeardown)
        {
            _host.Dispose();
        }
    }
}
