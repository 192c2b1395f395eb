/*
 * Maps the desktop app's configuration model to a database through Entity Framework Core. One
 * context exposes a typed set per entity, covering communication links, tags, process and recipe
 * definitions, logic, dashboards, settings, assets and local users. Connection details arrive
 * through the options given to the constructor, either from the host's registration or from the
 * design-time factory, because the context never configures a provider itself. Column, key and
 * relationship rules are not written here but are gathered from configuration classes in this
 * assembly when the model is first built.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Configuration.Definitions;
using Lab.Desktop.Domain.Features.LocalUsers;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.StationDevices;
using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.UserAssets;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database;

/// <summary>
/// Each instance tracks the entities it loads until it is disposed, and their changes reach the
/// database only when SaveChanges is called on that same instance.
/// </summary>
public sealed class ConfigDbContext : DbContext
{
    /// <summary>
    /// The options carry the provider and connection string, and without them no database can be
    /// reached, since this class has no OnConfiguring override to fall back on.
    /// </summary>
    public ConfigDbContext(DbContextOptions<ConfigDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every read, which in EF Core returns the set the
    /// context already keeps for that type, so repeated reads are cheap and share the same change
    /// tracking.
    /// </summary>
    public DbSet<Device> Devices => Set<Device>();
    public DbSet<SerialLine> SerialLines => Set<SerialLine>();
    public DbSet<MatterNetwork> MatterNetworks => Set<MatterNetwork>();
    public DbSet<MqttBroker> MqttBrokers => Set<MqttBroker>();
    public DbSet<ModbusServer> ModbusServers => Set<ModbusServer>();
    public DbSet<ModbusMapEntry> ModbusMapEntries => Set<ModbusMapEntry>();
    public DbSet<StationBroker> StationBrokers => Set<StationBroker>();
    public DbSet<OpcUaServedEntry> OpcUaServedEntries => Set<OpcUaServedEntry>();
    public DbSet<MqttPublishEntry> MqttPublishEntries => Set<MqttPublishEntry>();
    public DbSet<Tag> Tags => Set<Tag>();
    public DbSet<DeviceCommand> DeviceCommands => Set<DeviceCommand>();
    public DbSet<ProcessModel> ProcessModels => Set<ProcessModel>();
    public DbSet<ProcessChannel> ProcessChannels => Set<ProcessChannel>();
    public DbSet<Unit> Units => Set<Unit>();
    public DbSet<UnitAutomation> UnitAutomations => Set<UnitAutomation>();
    public DbSet<UnitAutomationCommandSource> UnitAutomationCommandSources => Set<UnitAutomationCommandSource>();
    public DbSet<UnitAutomationProcedureSelection> UnitAutomationProcedureSelections => Set<UnitAutomationProcedureSelection>();
    public DbSet<UnitAutomationMetadataMapping> UnitAutomationMetadataMappings => Set<UnitAutomationMetadataMapping>();
    public DbSet<UnitAutomationReturnMapping> UnitAutomationReturnMappings => Set<UnitAutomationReturnMapping>();
    public DbSet<StopInterlockLatch> StopInterlockLatches => Set<StopInterlockLatch>();
    public DbSet<ChannelBinding> ChannelBindings => Set<ChannelBinding>();
    public DbSet<QuantityIndicator> QuantityIndicators => Set<QuantityIndicator>();
    public DbSet<QuantityIndicatorSource> QuantityIndicatorSources => Set<QuantityIndicatorSource>();
    public DbSet<Procedure> Procedures => Set<Procedure>();
    public DbSet<Recipe> Recipes => Set<Recipe>();
    public DbSet<RecipeSetpoint> RecipeSetpoints => Set<RecipeSetpoint>();
    public DbSet<RecipeSegment> RecipeSegments => Set<RecipeSegment>();
    public DbSet<RecipeSegmentTarget> RecipeSegmentTargets => Set<RecipeSegmentTarget>();
    /// <summary>
    /// Property names need not match the entity names, as here and in the following sets. EF Core's
    /// convention names a table after its set property, so renaming one of these properties changes
    /// the default table name unless a configuration class sets it with ToTable.
    /// </summary>
    public DbSet<EvaluationDefinition> Evaluations => Set<EvaluationDefinition>();
    public DbSet<EvaluationCriterion> EvaluationCriteria => Set<EvaluationCriterion>();
    public DbSet<OccurrenceDefinition> Occurrences => Set<OccurrenceDefinition>();
    public DbSet<ProcedureOccurrence> ProcedureOccurrences => Set<ProcedureOccurrence>();
    public DbSet<ReportTemplate> ReportTemplates => Set<ReportTemplate>();
    public DbSet<ReportTemplateSection> ReportTemplateSections => Set<ReportTemplateSection>();
    public DbSet<LabelTemplate> LabelTemplates => Set<LabelTemplate>();
    public DbSet<ProcessAction> ProcessActions => Set<ProcessAction>();
    public DbSet<ProcessActionCommand> ProcessActionCommands => Set<ProcessActionCommand>();
    public DbSet<ProcedureAction> ProcedureActions => Set<ProcedureAction>();
    public DbSet<LabelFieldMapping> LabelFieldMappings => Set<LabelFieldMapping>();
    public DbSet<DatabaseColumnMapping> DatabaseColumnMappings => Set<DatabaseColumnMapping>();
    public DbSet<ProcedureMetadataField> ProcedureMetadataFields => Set<ProcedureMetadataField>();
    public DbSet<Datalog> Datalogs => Set<Datalog>();
    public DbSet<DatalogChannel> DatalogChannels => Set<DatalogChannel>();
    public DbSet<MetadataField> MetadataFields => Set<MetadataField>();
    public DbSet<ProcessView> ProcessViews => Set<ProcessView>();
    public DbSet<ProcessViewCard> ProcessViewCards => Set<ProcessViewCard>();
    public DbSet<MetadataSequencePart> MetadataSequenceParts => Set<MetadataSequencePart>();
    public DbSet<MetadataCounterState> MetadataCounterStates => Set<MetadataCounterState>();
    public DbSet<AliasSet> AliasSets => Set<AliasSet>();
    public DbSet<AliasSetEntry> AliasSetEntries => Set<AliasSetEntry>();
    public DbSet<LogicFolder> LogicFolders => Set<LogicFolder>();
    public DbSet<DeclaredFolder> DeclaredFolders => Set<DeclaredFolder>();
    public DbSet<VariableDefinition> Variables => Set<VariableDefinition>();
    public DbSet<RetainedVariableValue> RetainedVariableValues => Set<RetainedVariableValue>();
    public DbSet<ActionDefinition> Actions => Set<ActionDefinition>();
    public DbSet<TriggerDefinition> Triggers => Set<TriggerDefinition>();
    public DbSet<AlarmDefinition> Alarms => Set<AlarmDefinition>();
    public DbSet<DashboardDefinition> Dashboards => Set<DashboardDefinition>();
    public DbSet<UnitHomeFiling> UnitHomeFilings => Set<UnitHomeFiling>();
    public DbSet<DashboardComponent> DashboardComponents => Set<DashboardComponent>();
    public DbSet<DashboardConnectionNetwork> DashboardConnectionNetworks => Set<DashboardConnectionNetwork>();
    public DbSet<DashboardConnectionNode> DashboardConnectionNodes => Set<DashboardConnectionNode>();
    public DbSet<DashboardConnectionSegment> DashboardConnectionSegments => Set<DashboardConnectionSegment>();
    public DbSet<DashboardConnectionWaypoint> DashboardConnectionWaypoints => Set<DashboardConnectionWaypoint>();
    public DbSet<ConnectionTypeOverride> ConnectionTypeOverrides => Set<ConnectionTypeOverride>();
    public DbSet<LocalizationSettings> LocalizationSettings => Set<LocalizationSettings>();
    public DbSet<StationDriver> StationDrivers => Set<StationDriver>();
    public DbSet<ServerConfiguration> ServerConfigurations => Set<ServerConfiguration>();
    /// <summary>
    /// The fully qualified type name here and on StationBranding pins the set to the Settings
    /// namespace's type, while the property itself keeps the same name as that type.
    /// </summary>
    public DbSet<Lab.Desktop.Domain.Features.Settings.StartupSettings> StartupSettings => Set<Lab.Desktop.Domain.Features.Settings.StartupSettings>();
    public DbSet<McpSettings> McpSettings => Set<McpSettings>();
    public DbSet<DeveloperContactSettings> DeveloperContactSettings => Set<DeveloperContactSettings>();
    public DbSet<WebAccessSettings> WebAccessSettings => Set<WebAccessSettings>();
    public DbSet<Lab.Desktop.Domain.Features.Settings.StationBranding> StationBranding => Set<Lab.Desktop.Domain.Features.Settings.StationBranding>();
    public DbSet<UserAsset> UserAssets => Set<UserAsset>();
    public DbSet<StationDevice> StationDevices => Set<StationDevice>();
    public DbSet<LocalUser> LocalUsers => Set<LocalUser>();
    public DbSet<LocalRole> LocalRoles => Set<LocalRole>();

    /// <summary>
    /// Runs when the model is first built, and EF Core caches that model for the context type, so
    /// changes here take effect on the next application start rather than in live contexts.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Registers every non-abstract IEntityTypeConfiguration implementation with a
        // parameterless constructor found in the assembly holding ConfigDbContext. Configuration
        // classes placed in the domain assembly are not picked up, and entities without one fall
        // back to EF Core's conventions for keys, columns and relationships. Schema changes
        // therefore belong in those classes, followed by a new migration.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(ConfigDbContext).Assembly);
    }
}
