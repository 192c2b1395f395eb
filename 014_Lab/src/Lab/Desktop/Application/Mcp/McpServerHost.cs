/*
 * Builds and runs a local HTTP server that speaks the Model Context Protocol, and hands the
 * station's services to MCP tool classes through a private dependency-injection container. The
 * constructor only stores services. StartAsync copies each present service into a new slim
 * WebApplication as a singleton and registers tool classes according to McpSettings flags and
 * which optional services exist. It also wraps tool calls in a station-mutation filter and listens
 * on the loopback address. The running application lives in _app, which IsRunning, a repeated
 * StartAsync and StopAsync all check.
 */
using System.Text.Json;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Repository;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Feedback;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Account.Abstractions;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Events.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.StationDevices.Abstractions;
using Lab.Desktop.Domain.Features.UserAssets.Abstractions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// Hosts a loopback-only Model Context Protocol server exposing the station's tools.
/// </summary>
public sealed class McpServerHost
{
    /// <summary>
    /// Fields down to _scopeFactory are required and are registered in StartAsync without any
    /// check. The nullable fields below are optional; most are registered only when present, and
    /// the tools that need them are exposed only then.
    /// </summary>
    private readonly ICommunicationService _communication;
    private readonly IDiagnosticLogService _diagnosticLogs;
    private readonly IServerConfiguration _serverConfiguration;
    private readonly ILogicAddressSpace _addressSpace;
    private readonly IConnectorProvisioningService _provisioning;
    private readonly ILogicRuntime _logicRuntime;
    private readonly IVariableService _variableService;
    private readonly IActionService _actionService;
    private readonly ITriggerService _triggerService;
    private readonly IAlarmService _alarmService;
    private readonly ILogicFolderService _logicFolderService;
    private readonly IExpressionEvaluator _expressionEvaluator;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IUiAutomationService? _uiAutomation;
    private readonly IDashboardService? _dashboardService;
    private readonly ComponentCatalog? _componentCatalog;
    private readonly IBackupService? _backupService;
    private readonly IDeviceDiscoveryService? _discovery;
    private readonly IDriverAvailabilityService? _driverAvailability;
    private readonly IInstrumentInformationService? _instruments;
    private readonly INiDaqmxInformationService? _daqmx;
    private readonly IFileDeviceInformationService? _files;
    private readonly IDriverPrerequisiteService? _prerequisites;
    private readonly IModbusServerService? _modbusServer;
    private readonly IOpcUaServedListService? _opcUaList;
    private readonly IStationBrokerService? _stationBroker;
    private readonly IMqttPublicationService? _mqttPublication;
    private readonly IProcessService? _procedureService;
    private readonly IReportTemplateService? _reportTemplateService;
    private readonly ILocalUserService? _localUsers;
    private readonly ILocalizationService? _localization;
    private readonly IStartupSettingsService? _startupSettings;
    private readonly IUserAssetService? _userAssets;
    private readonly IThemeController? _themeController;
    private readonly IEventJournalService? _eventJournal;
    /// <summary>
    /// The configuration gate is registered as a service in its own right. It also serves as the
    /// fallback mutation boundary (see the constructor), which is possible because it is assignable
    /// to IStationMutationBoundary.
    /// </summary>
    private readonly ConfigurationMutationGate? _configurationMutations;
    /// <summary>
    /// Not registered in the container; it is used only by the call-tool filter in StartAsync,
    /// which runs every tool call outside the read-only policy through it.
    /// </summary>
    private readonly IStationMutationBoundary? _stationMutations;
    private readonly IConnectionHealthService? _connectionHealth;
    private readonly ConnectorWorkspace? _connectorWorkspace;
    private readonly IConfigurationRenameService? _renames;
    private readonly IHelpLibrary? _help;
    private readonly ReportFormState? _reportForm;
    private readonly IAccountService? _account;
    private readonly ILocalUserSession? _stationSession;
    private readonly IStationDeviceService? _stationDevices;
    private readonly ConnectedBrowsers? _connectedBrowsers;
    /// <summary>
    /// Non-null only between a successful StartAsync and the start of StopAsync; it is assigned
    /// only after the host has started.
    /// </summary>
    private WebApplication? _app;

    /// <summary>
    /// Holds 18181 until StartAsync replaces it with settings.Port. If the settings ask for port 0,
    /// it is replaced again with the port the server actually bound.
    /// </summary>
    public int Port { get; private set; } = 18181;

    /// <summary>
    /// Stores the services and does nothing else: no validation, no startup. Every parameter after
    /// scopeFactory defaults to null and turns off the registrations and tools that depend on it.
    /// </summary>
    public McpServerHost(ICommunicationService communication,
                         IDiagnosticLogService diagnosticLogs,
                         IServerConfiguration serverConfiguration,
                         ILogicAddressSpace addressSpace,
                         IConnectorProvisioningService provisioning,
                         ILogicRuntime logicRuntime,
                         IVariableService variableService,
                         IActionService actionService,
                         ITriggerService triggerService,
                         IAlarmService alarmService,
                         ILogicFolderService logicFolderService,
                         IExpressionEvaluator expressionEvaluator,
                         IServiceScopeFactory scopeFactory,
                         IUiAutomationService? uiAutomation = null,
                         IDashboardService? dashboardService = null,
                         IBackupService? backupService = null,
                         IDeviceDiscoveryService? discovery = null,
                         IProcessService? procedureService = null,
                         ILocalizationService? localization = null,
                         IStartupSettingsService? startupSettings = null,
                         IUserAssetService? userAssets = null,
                         IReportTemplateService? reportTemplateService = null,
                         ILocalUserService? localUsers = null,
                         IEventJournalService? eventJournal = null,
                         ConfigurationMutationGate? configurationMutations = null,
                         IConnectionHealthService? connectionHealth = null,
                         IStationMutationBoundary? stationMutations = null,
                         ComponentCatalog? componentCatalog = null,
                         IConfigurationRenameService? renames = null,
                         IDriverAvailabilityService? driverAvailability = null,
                         IThemeController? themeController = null,
                         IHelpLibrary? help = null,
                         IInstrumentInformationService? instruments = null,
                         INiDaqmxInformationService? daqmx = null,
                         IModbusServerService? modbusServer = null,
                         IFileDeviceInformationService? files = null,
                         ReportFormState? reportForm = null,
                         IAccountService? account = null,
                         ILocalUserSession? stationSession = null,
                         IStationDeviceService? stationDevices = null,
                         ConnectedBrowsers? connectedBrowsers = null,
                         IOpcUaServedListService? opcUaList = null,
                         IStationBrokerService? stationBroker = null,
                         IMqttPublicationService? mqttPublication = null,
                         ConnectorWorkspace? connectorWorkspace = null,
                         IDriverPrerequisiteService? prerequisites = null)
    {
        _connectorWorkspace = connectorWorkspace;
        _prerequisites = prerequisites;
        _opcUaList = opcUaList;
        _stationBroker = stationBroker;
        _mqttPublication = mqttPublication;
        _stationDevices = stationDevices;
        _connectedBrowsers = connectedBrowsers;
        _reportForm = reportForm;
        _account = account;
        _stationSession = stationSession;
        _files = files;
        _instruments = instruments;
        _daqmx = daqmx;
        _modbusServer = modbusServer;
        _communication = communication;
        _diagnosticLogs = diagnosticLogs;
        _serverConfiguration = serverConfiguration;
        _addressSpace = addressSpace;
        _provisioning = provisioning;
        _logicRuntime = logicRuntime;
        _variableService = variableService;
        _actionService = actionService;
        _triggerService = triggerService;
        _alarmService = alarmService;
        _logicFolderService = logicFolderService;
        _expressionEvaluator = expressionEvaluator;
        _scopeFactory = scopeFactory;
        _uiAutomation = uiAutomation;
        _dashboardService = dashboardService;
        _backupService = backupService;
        _discovery = discovery;
        _driverAvailability = driverAvailability;
        _procedureService = procedureService;
        _reportTemplateService = reportTemplateService;
        _localUsers = localUsers;
        _localization = localization;
        _startupSettings = startupSettings;
        _userAssets = userAssets;
        _themeController = themeController;
        _eventJournal = eventJournal;
        _configurationMutations = configurationMutations;
        // When no separate boundary is supplied, the configuration gate acts as the boundary, so
        // the call-tool filter is still installed. If both are null, no filter is added and tool
        // calls run without the read-only check.
        _stationMutations = stationMutations ?? configurationMutations;
        _connectionHealth = connectionHealth;
        _componentCatalog = componentCatalog;
        _renames = renames;
        _help = help;
    }

    /// <summary>
    /// True from a successful StartAsync until StopAsync begins.
    /// </summary>
    public bool IsRunning => _app is not null;

    /// <summary>
    /// Built from the current Port, so before StartAsync it shows the default port. The "/mcp" path
    /// matches the MapMcp call in StartAsync.
    /// </summary>
    public string Endpoint => $"http://127.0.0.1:{Port}/mcp";

    /// <summary>
    /// Builds, configures and starts the host. Settings are read only here, so changing the port or
    /// the tool set takes a StopAsync followed by another StartAsync.
    /// </summary>
    public async Task StartAsync(McpSettings settings, CancellationToken cancellationToken = default)
    {
        // A call while the server is already running returns at once and ignores the new settings.
        if (_app is not null) return;

        // Set before the Kestrel configuration below, which reads Port when it binds.
        Port = settings.Port;
        var builder = WebApplication.CreateSlimBuilder();
        // Removes the default logging providers, so the web host writes no log output of its own;
        // start and stop are logged through AppLog instead.
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options => options.Listen(System.Net.IPAddress.Loopback, Port));
        builder.Services.AddLocalization();
        // Existing instances are registered, so tools built by this container share the
        // application's objects. The container does not dispose instances it was handed, so
        // stopping the server leaves these services alive.
        builder.Services.AddSingleton(_communication);
        builder.Services.AddSingleton(_diagnosticLogs);
        builder.Services.AddSingleton(_serverConfiguration);
        builder.Services.AddSingleton(_addressSpace);
        builder.Services.AddSingleton(_provisioning);
        builder.Services.AddSingleton(_logicRuntime);
        builder.Services.AddSingleton(_variableService);
        builder.Services.AddSingleton(_actionService);
        builder.Services.AddSingleton(_triggerService);
        builder.Services.AddSingleton(_alarmService);
        builder.Services.AddSingleton(_logicFolderService);
        builder.Services.AddSingleton(_expressionEvaluator);
        // Optional services are added only when present; the tool registrations further down use
        // the same null checks, so every registered tool's dependencies can be resolved.
        if (_renames is not null)
            builder.Services.AddSingleton(_renames);
        if (_connectionHealth is not null)
            builder.Services.AddSingleton(_connectionHealth);
        if (_connectorWorkspace is not null)
            builder.Services.AddSingleton(_connectorWorkspace);
        if (_configurationMutations is not null)
            builder.Services.AddSingleton(_configurationMutations);
        if (_uiAutomation is not null) builder.Services.AddSingleton(_uiAutomation);
        // ComponentCatalog is registered only alongside the dashboard service. If the dashboard
        // service is present but no catalog was passed in, this container constructs its own
        // catalog.
        if (_dashboardService is not null)
        {
            builder.Services.AddSingleton(_dashboardService);
            if (_componentCatalog is not null) builder.Services.AddSingleton(_componentCatalog);
            else builder.Services.AddSingleton<ComponentCatalog>();
        }
        if (_localUsers is not null)
            builder.Services.AddSingleton(_localUsers);
        // Both services are registered together or not at all, matching the condition for
        // StationDeviceTools and StationDeviceConfigTools.
        if (_stationDevices is not null && _connectedBrowsers is not null)
        {
            builder.Services.AddSingleton(_stationDevices);
            builder.Services.AddSingleton(_connectedBrowsers);
        }
        if (_backupService is not null) builder.Services.AddSingleton(_backupService);
        if (_discovery is not null) builder.Services.AddSingleton(_discovery);
        if (_driverAvailability is not null) builder.Services.AddSingleton(_driverAvailability);
        if (_instruments is not null) builder.Services.AddSingleton(_instruments);
        if (_daqmx is not null) builder.Services.AddSingleton(_daqmx);
        if (_prerequisites is not null) builder.Services.AddSingleton(_prerequisites);
        if (_files is not null) builder.Services.AddSingleton(_files);
        if (_modbusServer is not null) builder.Services.AddSingleton(_modbusServer);
        if (_opcUaList is not null) builder.Services.AddSingleton(_opcUaList);
        if (_stationBroker is not null) builder.Services.AddSingleton(_stationBroker);
        if (_mqttPublication is not null) builder.Services.AddSingleton(_mqttPublication);
        if (_procedureService is not null) builder.Services.AddSingleton(_procedureService);
        if (_reportTemplateService is not null) builder.Services.AddSingleton(_reportTemplateService);
        if (_localization is not null) builder.Services.AddSingleton(_localization);
        if (_startupSettings is not null) builder.Services.AddSingleton(_startupSettings);
        if (_userAssets is not null) builder.Services.AddSingleton(_userAssets);
        if (_themeController is not null) builder.Services.AddSingleton(_themeController);
        if (_eventJournal is not null) builder.Services.AddSingleton(_eventJournal);
        if (_help is not null) builder.Services.AddSingleton(_help);
        if (_reportForm is not null) builder.Services.AddSingleton(_reportForm);
        if (_account is not null) builder.Services.AddSingleton(_account);
        if (_stationSession is not null) builder.Services.AddSingleton(_stationSession);
        // The host's scope factory is wrapped in its own type, so it does not clash with the
        // IServiceScopeFactory this container supplies for itself.
        builder.Services.AddSingleton(new HostServiceScopes(_scopeFactory));

        // Returns the MCP builder used below to attach the request filter and the tool classes;
        // the server is served over the HTTP transport.
        var mcp = builder.Services.AddMcpServer(options =>
        {
            options.ServerInfo = new()
            {
                Name = "FentatiaLab",
                Title = "Fentatia Lab",
                Version = typeof(McpServerHost).Assembly.GetName().Version?.ToString(3) ?? "0.0.0"
            };
            // Null when none of the instruction fragments apply.
            options.ServerInstructions = ServerInstructions(settings);
        }).WithHttpTransport();
        // The filter exists only when a mutation boundary is available; without one every tool
        // call goes straight to its handler.
        if (_stationMutations is not null)
        {
            mcp.WithRequestFilters(filters =>
            {
                // Runs around every tool call before the tool's own handler.
                filters.AddCallToolFilter(next => async (request, cancellationToken) =>
                {
                    // Tools that the read-only policy allows while the runtime is stopped skip the
                    // boundary. The tool name, which may be null, is passed to the policy
                    // unchanged.
                    if (McpReadOnlyToolPolicy.IsAllowedWhileRuntimeStopped(request.Params?.Name))
                        return await next(request, cancellationToken).ConfigureAwait(false);

                    try
                    {
                        // Every other call runs inside the boundary, which may refuse with
                        // StationReadOnlyException. Only that exception is caught here; any other
                        // exception propagates to the MCP pipeline.
                        return await _stationMutations.RunStationMutationAsync(
                            async () => await next(request, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
                    }
                    catch (StationReadOnlyException)
                    {
                        // The refusal becomes an ordinary tool result whose single text block
                        // holds the serialized error. The client reads the explanation instead of
                        // receiving a transport fault.
                        var error = McpToolSupport.Error("Runtime stopped", "Restart the complete runtime to make changes.");
                        return new ModelContextProtocol.Protocol.CallToolResult
                        {
                            Content =
                            [
                                new ModelContextProtocol.Protocol.TextContentBlock
                                {
                                    Text = JsonSerializer.Serialize(error)
                                }
                            ]
                        };
                    }
                });
            });
        }
        // Help tools depend only on the help library, not on any settings flag.
        if (_help is not null)
            mcp.WithTools<HelpTools>();
        // The read flag always adds the connector and server tools. Protocol-specific tools are
        // added only when their service is present.
        if (settings.ConnectorReadEnabled)
        {
            mcp.WithTools<ConnectorTools>();
            mcp.WithTools<ServerTools>();
            if (_modbusServer is not null)
                mcp.WithTools<ModbusServerTools>();
            if (_stationBroker is not null)
                mcp.WithTools<StationBrokerTools>();
            if (_mqttPublication is not null)
                mcp.WithTools<MqttPublishTools>();
            if (_stationDevices is not null && _connectedBrowsers is not null)
                mcp.WithTools<StationDeviceTools>();
        }
        // Mirrors the read block for configuration tools, with ServerListTools added only when the
        // OPC UA served-list service exists.
        if (settings.ConnectorConfigureEnabled)
        {
            mcp.WithTools<ConnectorConfigTools>();
            mcp.WithTools<ServerConfigTools>();
            if (_opcUaList is not null)
            {
                mcp.WithTools<ServerListTools>();
            }
            if (_modbusServer is not null)
                mcp.WithTools<ModbusServerConfigTools>();
            if (_stationBroker is not null)
                mcp.WithTools<StationBrokerConfigTools>();
            if (_mqttPublication is not null)
                mcp.WithTools<MqttPublishConfigTools>();
            if (_stationDevices is not null && _connectedBrowsers is not null)
                mcp.WithTools<StationDeviceConfigTools>();
        }
        if (settings.LogicReadEnabled)
            mcp.WithTools<LogicTools>();
        if (settings.LogicConfigureEnabled)
            mcp.WithTools<LogicConfigTools>();
        if (settings.LogicOperateEnabled)
            mcp.WithTools<LogicOperateTools>();
        // Operating the server needs both the flag and the discovery service.
        if (settings.ServerOperateEnabled && _discovery is not null)
            mcp.WithTools<ServerOperateTools>();
        if (settings.LogsReadEnabled)
        {
            mcp.WithTools<LogsTools>();
            if (_eventJournal is not null)
                mcp.WithTools<EventHistoryTools>();
        }
        // Process reading and sampling need both the process service and the report template
        // service. Configuring processes, below, needs only the process service.
        if (settings.ProcessReadEnabled && _procedureService is not null && _reportTemplateService is not null)
        {
            mcp.WithTools<ProcessReadTools>();
            mcp.WithTools<ProcessSampleTools>();
        }
        if (settings.ProcessOperateEnabled && _procedureService is not null && _reportTemplateService is not null)
            mcp.WithTools<ProcessOperateTools>();
        if (settings.ProcessConfigureEnabled && _procedureService is not null)
            mcp.WithTools<ProcessConfigTools>();
        // Settings tools are added only when all four settings-related services are present.
        if (settings.SettingsManageEnabled && _localization is not null && _startupSettings is not null && _userAssets is not null && _themeController is not null)
            mcp.WithTools<SettingsTools>();
        if (settings.UiAutomateEnabled && _uiAutomation is not null)
            mcp.WithTools<UiTools>();
        if (settings.DashboardConfigureEnabled && _dashboardService is not null)
            mcp.WithTools<DashboardConfigTools>();
        if (settings.BackupManageEnabled && _backupService is not null)
            mcp.WithTools<BackupTools>();
        if (settings.BackupRestoreEnabled && _backupService is not null)
            mcp.WithTools<BackupRestoreTools>();
        if (_reportForm is not null && settings.ReportsDraftEnabled)
            mcp.WithTools<ReportTools>();

        // Building freezes the service registrations, so all services and tools must be added
        // above.
        var app = builder.Build();
        // Added before MapMcp, so this middleware sees each request ahead of the MCP endpoint.
        app.UseMiddleware<McpLocalRequestMiddleware>();
        app.MapMcp("/mcp");

        try
        {
            // If starting fails, for example because the port is taken, the app is disposed and
            // the exception rethrown. _app stays null, so a later StartAsync can try again.
            await app.StartAsync(cancellationToken);
        }
        catch
        {
            await app.DisposeAsync();
            throw;
        }

        if (Port == 0)
        {
            var bound = app.Urls.FirstOrDefault();
            if (bound is not null) Port = new Uri(bound).Port;
        }
        // Assigned only after a successful start, so IsRunning never reports a host that failed to
        // start.
        _app = app;
        // Logs the final Endpoint, which reflects the port resolved just above.
        AppLog.For(LogSource.Agent).Information("MCP server listening on {Endpoint}", Endpoint);
    }

    /// <summary>
    /// Collects up to three instruction sentences and joins them with single spaces, or returns
    /// null when none apply. With help present and backups enabled, the result is two sentences.
    /// </summary>
    internal string? ServerInstructions(McpSettings settings)
    {
        var fragments = new List<string>(3);
        // Uses the same condition under which HelpTools is registered in StartAsync, so the
        // instruction only appears when help tools are exposed.
        if (_help is not null)
            fragments.Add("For a question about how Fentatia Lab works (a page, a field, a button, a setting, how to set something up), read the app's own documentation for this version with help_search and help_read before answering, and name buttons and fields as it does; do not invent steps it does not describe.");
        // Uses the same condition as the BackupTools registration, so the advice to back up first
        // is given only when backups can be created.
        if (settings.BackupManageEnabled && _backupService is not null)
            fragments.Add("Before making configuration changes (device/tag, logic, dashboard upserts or deletes), create a configuration backup with backup_create so the operator can roll back.");
        // Uses the same condition as the ReportTools registration in StartAsync.
        if (settings.ReportsDraftEnabled && _reportForm is not null)
            fragments.Add("When the person needs a driver Fentatia Lab does not have, when a call fails in a way that looks like a defect of the program rather than of its input, or when the person asks for an improvement, offer to write it up for Fentatia with report_draft: it opens the report form at the station already filled in, and nothing is sent until the person reads it and presses Send.");
        return fragments.Count == 0 ? null : string.Join(" ", fragments);
    }

    /// <summary>
    /// Does nothing when the server is not running, so repeated calls are harmless.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (_app is null) return;
        var app = _app;
        // _app is cleared before stopping, so IsRunning turns false at once and a second StopAsync
        // returns immediately, even if stopping throws.
        _app = null;
        try
        {
            await app.StopAsync(cancellationToken);
        }
        finally
        {
            // Disposal runs even when StopAsync throws or is cancelled, so the listening port is
            // released either way.
            await app.DisposeAsync();
        }
        // Reached only when stopping completes without an exception.
        AppLog.For(LogSource.Agent).Information("MCP server stopped");
    }
}
