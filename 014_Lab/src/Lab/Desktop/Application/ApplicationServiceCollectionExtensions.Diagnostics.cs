/*
 * Wires the desktop application's services into a Microsoft dependency-injection container through
 * a single extension method, AddDesktopApplication, which must run before the provider is built.
 * Nearly every entry is a singleton, so each type gets one instance for the provider's lifetime,
 * created lazily the first time it is resolved. Where one class serves several roles, the concrete
 * class is registered first and each interface is added as a factory that resolves that class, so
 * every interface shares one object and its state. A few services are built by explicit factories
 * instead of constructor injection, and the framework's logging and localization registrations are
 * added alongside.
 */
using Admission;
using App.Mqtt;
using App.Validation;
using Communication;
using EdgeRuntime.Serving.OpcUaServedList;
using Lab.Desktop.Application.Auth;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.PublicEquipment;
using Lab.Desktop.Application.EdgeRuntime.Serving;
using Lab.Desktop.Application.Licensing;
using Lab.Desktop.Application.Mcp;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Notifications;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Presentation.Feedback;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Application.Services.Dashboard;
using Lab.Desktop.Application.Services.Integrators;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Services.Settings;
using Lab.Desktop.Application.Services.UserAssets;
using Lab.Desktop.Application.Services.Validation;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Application.Workers;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Diagnostics;
using Lab.Desktop.Domain.Features.Account.Abstractions;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Events.Abstractions;
using Lab.Desktop.Domain.Features.Feedback.Abstractions;
using Lab.Desktop.Domain.Features.Integrators.Abstractions;
using Lab.Desktop.Domain.Features.Licensing.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.StationDevices.Abstractions;
using Lab.Desktop.Domain.Features.UserAssets.Abstractions;
using Lab.Desktop.Domain.Repository;
using LogicRuntime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using ModbusServing;
using ProcessRuntime;
using Reporting;
using RuntimeGate;
using ComponentCatalog = Lab.Desktop.Application.Presentation.Dashboard.Canvas.ComponentCatalog;

namespace Lab.Desktop.Application
{
    /// <summary>
    /// Static so that its method can act as an extension on IServiceCollection.
    /// </summary>
    public static class ApplicationServiceCollectionExtensions
    {
        /// <summary>
        /// Order of the Add calls does not affect resolution, because the container builds
        /// instances only on first request. A factory may therefore depend on a service added
        /// further down, such as IServerPortProbe. If the same service type were added twice, the
        /// later entry would win for a single resolve.
        /// </summary>
        public static IServiceCollection AddDesktopApplication(this IServiceCollection services)
        {
            // The interface entry below resolves this concrete singleton, so asking for either
            // DiagnosticLogService or IDiagnosticLogService yields the same instance. A separate
            // AddSingleton<IDiagnosticLogService, DiagnosticLogService> would create a second,
            // independent object.
            services.AddSingleton<DiagnosticLogService>();
            // Register as interface so Managers and Services can resolve it
            services.AddSingleton<IDiagnosticLogService>(resolver => resolver.GetRequiredService<DiagnosticLogService>());
            services.AddSingleton<DesktopLogRuntime>();
            // The dispatcher is reachable both by its class and, through forwarding, as
            // IPublicEquipmentPort, with one dispatcher behind both names.
            services.AddSingleton<PublicEquipmentDispatcher>();
            services.AddSingleton<IPublicEquipmentPort>(resolver => resolver.GetRequiredService<PublicEquipmentDispatcher>());
            services.AddSingleton<OpcUaServedSetBridge>();
            services.AddSingleton<OpcUaServedListService>();
            services.AddSingleton<IOpcUaServedListService>(resolver => resolver.GetRequiredService<OpcUaServedListService>());
            services.AddSingleton<ConnectorWorker>();
            // Direct interface-to-implementation entries like this one expose a single role.
            // OpcUaServerConfig is not registered on its own here, so injecting the class type
            // itself would fail to resolve.
            services.AddSingleton<IServerConfiguration, OpcUaServerConfig>();
            services.AddSingleton<IStationFirewallManager, UnsupportedStationFirewallManager>();
            // CommunicationService backs three interfaces: general use, the runtime lifecycle and
            // runtime writes. All three forward to this one instance, so lifecycle calls and write
            // calls act on the same object and its state.
            services.AddSingleton<CommunicationService>();
            services.AddSingleton<ICommunicationService>(resolver => resolver.GetRequiredService<CommunicationService>());
            services.AddSingleton<IRuntimeCommunicationLifecycle>(resolver => resolver.GetRequiredService<CommunicationService>());
            services.AddSingleton<IRuntimeCommunicationWrite>(resolver => resolver.GetRequiredService<CommunicationService>());
            services.AddSingleton<IConnectionHealthService, ConnectionHealthMonitor>();
            // ConfigurationMutationGate answers as both IStationMutationBoundary and
            // IEngineeringLockService. Because both resolve the same singleton, any state it holds
            // is seen through either interface.
            services.AddSingleton<ConfigurationMutationGate>();
            services.AddSingleton<IStationMutationBoundary>(resolver => resolver.GetRequiredService<ConfigurationMutationGate>());
            services.AddSingleton<IEngineeringLockService>(resolver => resolver.GetRequiredService<ConfigurationMutationGate>());
            // Each trust service in this group follows the concrete-then-forwarded-interface
            // pattern, giving one shared instance per pair.
            services.AddSingleton<OpcUaClientTrustService>();
            services.AddSingleton<IOpcUaClientTrustService>(resolver => resolver.GetRequiredService<OpcUaClientTrustService>());
            services.AddSingleton<OpcUaServerTrustService>();
            services.AddSingleton<IOpcUaServerTrustService>(resolver => resolver.GetRequiredService<OpcUaServerTrustService>());
            services.AddSingleton<InboundEquipmentTrustService>();
            services.AddSingleton<IInboundEquipmentTrustService>(resolver => resolver.GetRequiredService<InboundEquipmentTrustService>());
            services.AddSingleton<TlsEquipmentTrustService>();
            services.AddSingleton<ITlsEquipmentTrustService>(resolver => resolver.GetRequiredService<TlsEquipmentTrustService>());
            services.AddSingleton<PortReservationService>();
            services.AddSingleton<IConnectorProvisioningService, ConnectorProvisioningService>();
            services.AddSingleton<IDeviceDiscoveryService, DeviceDiscoveryService>();
            services.AddSingleton<IDriverAvailabilityService, DriverAvailabilityService>();
            services.AddSingleton<IPointWritabilityService, PointWritability>();
            services.AddSingleton<IInstrumentInformationService, InstrumentInformationAdapter>();
            services.AddSingleton<INiDaqmxInformationService, DaqmxInformationAdapter>();
            services.AddSingleton<IFileDeviceInformationService, FileDeviceInformationService>();
            services.AddSingleton<IDeviceIdentityService, DeviceIdentityService>();
            services.AddSingleton<IEquipmentSettingService, EquipmentSettingService>();
            services.AddSingleton<IDriverPrerequisiteService, DriverPrerequisiteService>();
            services.AddSingleton<IDatabaseTableService, DatabaseTableService>();
            services.AddSingleton<IMatterPairingService, MatterPairingService>();
            services.AddSingleton<ICurrentWiFiNetwork, UnavailableCurrentWiFiNetwork>();
            services.AddSingleton<ISerialPortCatalog, SystemSerialPortCatalog>();
            services.AddSingleton<ITagReferenceService, TagReferenceService>();
            services.AddSingleton<ReferenceRewriter>();
            services.AddSingleton<IConfigurationRenameService, ConfigurationRenameService>();
            services.AddSingleton<IDeclaredFolderService, DeclaredFolderService>();
            services.AddSingleton<ILogicAddressSpace, LogicAddressSpace>();
            services.AddSingleton<ISourceLockRegistry, SourceLockRegistry>();
            services.AddSingleton<IExpressionEvaluator, ScriptExpressionEvaluator>();
            services.AddSingleton<ActionScriptRunner>();
            // LogicRuntimeHost is the single object behind seven interfaces, from ILogicRuntime
            // through ILogicAlarmRegistry. Calls made through any of them, whether to register
            // variables, folders or alarms or to funnel writes, reach the same host instance.
            services.AddSingleton<LogicRuntimeHost>();
            services.AddSingleton<ILogicRuntime>(resolver => resolver.GetRequiredService<LogicRuntimeHost>());
            services.AddSingleton<IRuntimeLogicLifecycle>(resolver => resolver.GetRequiredService<LogicRuntimeHost>());
            services.AddSingleton<IProcessLogicWriteSink>(resolver => resolver.GetRequiredService<LogicRuntimeHost>());
            services.AddSingleton<ILogicWriteFunnel>(resolver => resolver.GetRequiredService<LogicRuntimeHost>());
            services.AddSingleton<ILogicVariableRegistry>(resolver => resolver.GetRequiredService<LogicRuntimeHost>());
            services.AddSingleton<ILogicFolderRegistry>(resolver => resolver.GetRequiredService<LogicRuntimeHost>());
            services.AddSingleton<ILogicAlarmRegistry>(resolver => resolver.GetRequiredService<LogicRuntimeHost>());
            services.AddSingleton<IVariableService, VariableService>();
            services.AddSingleton<IActionService, ActionService>();
            services.AddSingleton<ITriggerService, TriggerService>();
            services.AddSingleton<IAlarmService, AlarmService>();
            services.AddSingleton<ILogicFolderService, LogicFolderService>();
            services.AddSingleton<IEventJournalService, EventJournalService>();
            services.AddSingleton<IDashboardService, DashboardService>();
            services.AddSingleton<IUnitHomeFilingService, UnitHomeFilingService>();
            services.AddSingleton<IConnectionTypeAppearanceService, ConnectionTypeAppearanceStore>();
            // The collector is shared with consumers of ILiveSeriesSource through forwarding, so
            // both names see one set of collected series.
            services.AddSingleton<LiveSeriesCollector>();
            services.AddSingleton<ILiveSeriesSource>(resolver => resolver.GetRequiredService<LiveSeriesCollector>());
            // Worker classes such as LiveSeriesWorker, ConnectorWorker and DataAcquisitionWorker
            // are plain singletons, not AddHostedService registrations. Registering them here does
            // not start them; they are constructed only when something resolves them.
            services.AddSingleton<LiveSeriesWorker>();
            // ComponentCatalog is the alias declared in the usings for
            // Presentation.Dashboard.Canvas.ComponentCatalog, so this registration is for that
            // type only.
            services.AddSingleton<ComponentCatalog>();
            services.AddSingleton<IUserAssetService, UserAssetService>();
            services.AddSingleton<IConfigurationValidator, ConfigurationValidator>();
            services.AddSingleton<McpServerHost>();
            services.AddSingleton<IMcpSettingsService, McpSettingsService>();
            services.AddSingleton<IDeveloperContactSettingsService, DeveloperContactSettingsService>();
            services.AddSingleton<IStationBrandingService, StationBrandingService>();
            // Built by a factory that resolves its three dependencies explicitly.
            // GetRequiredService throws InvalidOperationException on the first resolve if
            // AccountOptions, IDeveloperContactSettingsService or IAppPaths is not registered in
            // the container.
            services.AddSingleton<IIntegratorProfileService>(resolver => new IntegratorProfileService(
                resolver.GetRequiredService<AccountOptions>(),
                resolver.GetRequiredService<IDeveloperContactSettingsService>(),
                resolver.GetRequiredService<IAppPaths>()));
            services.AddSingleton<IWebAccessSettingsService, WebAccessSettingsService>();
            services.AddSingleton<ILocalUserService, LocalUserService>();
            services.AddSingleton<ILocalUserSession, LocalUserSession>();
            services.AddSingleton<IStationDeviceService, StationDeviceService>();
            services.AddSingleton<ConnectedBrowsers>();
            services.AddSingleton<DataAcquisitionWorker>();
            services.AddSingleton<ProcessLabelService>();
            services.AddSingleton<IProcessLabelService>(resolver => resolver.GetRequiredService<ProcessLabelService>());
            // ProcessService is shared as IProcessService, IRuntimeProcessLifecycle and
            // IOccurrenceEpisodeReader. Readers of occurrence episodes therefore get the same
            // instance that the runtime lifecycle drives.
            services.AddSingleton<ProcessService>();
            services.AddSingleton<IProcessService>(resolver => resolver.GetRequiredService<ProcessService>());
            services.AddSingleton<IRuntimeProcessLifecycle>(resolver => resolver.GetRequiredService<ProcessService>());
            services.AddSingleton<IOccurrenceEpisodeReader>(resolver => resolver.GetRequiredService<ProcessService>());
            services.AddSingleton<IRawPrinterService, UnavailableRawPrinterService>();
            services.AddSingleton<IPdfPrinterService, UnavailablePdfPrinterService>();
            services.AddSingleton<IReportTemplateService, ReportTemplateService>();
            services.AddSingleton<IProcessRunConsole, ProcessRunConsole>();
            services.AddSingleton<ReportComposer>();
            services.AddSingleton<RunExportFileNameService>();
            services.AddSingleton<RunTabularExportService>();
            services.AddSingleton<RunGlabTransferService>();
            services.AddSingleton<HistoryIndexBackfillWorker>();
            services.AddSingleton<IChartImageRenderer, NullChartImageRenderer>();
            services.AddSingleton<UnitHomeViewBuilder>();
            services.AddSingleton<ILocalizationService, LocalizationService>();
            // AddLogging and AddLocalization supply the framework's ILogger<T> and
            // IStringLocalizer<T> registrations. The FeedbackSender factory below resolves
            // IStringLocalizer<AccountStrings>, which relies on AddLocalization having been
            // called.
            services.AddLogging();
            services.AddLocalization();
            services.AddSingleton<IStartupSettingsService, StartupSettingsService>();
            services.AddSingleton<INotificationService, NotificationService>();
            services.AddSingleton<SystemNotificationBridge>();
            services.AddSingleton<OpcUaClientTrustAnnunciator>();
            services.AddSingleton<OpcUaServerTrustAnnunciator>();
            services.AddSingleton<OpcUaServerStartNotice>();
            services.AddSingleton<ModbusServerDiagnostics>();
            services.AddSingleton<IModbusGateway, ModbusServedPointAdapter>();
            // ModbusServerService is exposed as IModbusServerService and
            // IRuntimeModbusServerLifecycle through forwarding, so both roles share one server
            // service.
            services.AddSingleton<ModbusTcpServer>();
            services.AddSingleton<ModbusServerService>();
            services.AddSingleton<IModbusServerService>(resolver => resolver.GetRequiredService<ModbusServerService>());
            services.AddSingleton<IRuntimeModbusServerLifecycle>(resolver => resolver.GetRequiredService<ModbusServerService>());
            services.AddSingleton<BrokerLog>();
            // Built by hand rather than by constructor selection. BrokerLog is required, while
            // IServerPortProbe is fetched with GetService, which returns null instead of throwing
            // when nothing is registered. With the registration further down, the probe resolves
            // to ServerPortProbe. The last two constructor arguments are the literals null and
            // 100, fixed here.
            services.AddSingleton<StationBrokerHost>(resolver =>
                new StationBrokerHost(
                    resolver.GetRequiredService<BrokerLog>(),
                    resolver.GetService<IServerPortProbe>(),
                    null,
                    100));
            // StationBrokerService is forwarded to IStationBrokerService and
            // IRuntimeStationBrokerLifecycle, giving one broker service for both roles.
            services.AddSingleton<StationBrokerService>();
            services.AddSingleton<IStationBrokerService>(resolver => resolver.GetRequiredService<StationBrokerService>());
            services.AddSingleton<IRuntimeStationBrokerLifecycle>(resolver => resolver.GetRequiredService<StationBrokerService>());
            // The publication service is reachable by class and as IMqttPublicationService, and
            // both resolve to the same instance.
            services.AddSingleton<MqttPublicationService>();
            services.AddSingleton<IMqttPublicationService>(resolver => resolver.GetRequiredService<MqttPublicationService>());
            services.AddSingleton<MqttPublicationLogger>();
            services.AddSingleton<MqttWriteService>();
            services.AddSingleton<IMqttPublishSource, MqttTransportProvider>();
            // MqttLifecycleHost is reachable both by class and as
            // IRuntimeMqttPublicationLifecycle, sharing one instance.
            services.AddSingleton<MqttLifecycleHost>();
            services.AddSingleton<IRuntimeMqttPublicationLifecycle>(resolver => resolver.GetRequiredService<MqttLifecycleHost>());
            // These are two separate probe roles: IListenPortProbe maps to LoopbackListenPortProbe
            // and IServerPortProbe maps to ServerPortProbe. The second is the one the
            // StationBrokerHost factory above picks up.
            services.AddSingleton<IListenPortProbe, LoopbackListenPortProbe>();
            services.AddSingleton<IServerPortProbe, ServerPortProbe>();
            services.AddSingleton<AlarmAnnunciator>();
            services.AddSingleton<StopInterlockAnnunciator>();
            services.AddSingleton<IAccountService, OidcAccountService>();
            services.AddSingleton<ILicenseService, LicenseService>();
            services.AddSingleton<ILicenseRenewal, RuntimeLifecycleGate>();
            services.AddSingleton<IRuntimeLimiter, LicenseRuntimeLimiter>();
            services.AddSingleton<IErrorReporter, CrashReporter>();
            // FeedbackSender is created by a factory and exposed only as IFeedbackService. The
            // factory resolves IAccountService, which maps to OidcAccountService above, along with
            // the localizer for AccountStrings.
            services.AddSingleton<IFeedbackService>(resolver => new FeedbackSender(
                resolver.GetRequiredService<Auth.AccountOptions>(),
                resolver.GetRequiredService<IAccountService>(),
                resolver.GetRequiredService<IStringLocalizer<AccountStrings>>()));
            services.AddSingleton<ReportFormState>();
            services.AddSingleton<ILogicReferenceService, LogicUsageFinder>();
            // Returning the same collection lets the caller chain further Add calls.
            return services;
        }
    }
}
