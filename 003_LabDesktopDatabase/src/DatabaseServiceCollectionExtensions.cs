/*
 * Registers the configuration database with the container and prepares it for use.
 * AddDesktopDatabase adds a singleton that releases the SQLite pool, a DbContext whose connections
 * go through the write-ahead-log and pool-gate interceptors, scoped repositories over that
 * context, and a singleton backup service. The database path comes from an IAppPaths registration
 * that must already exist, because GetRequiredService throws without it. Once the provider is
 * built, MigrateConfigDatabaseAsync opens a scope, updates the schema, and then seeds local users
 * through the same scoped context.
 */
using Lab.Desktop.Database.Repositories;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Desktop.Database;

/// <summary>
/// Host-side registration helpers.
/// </summary>
public static class DatabaseServiceCollectionExtensions
{
    /// <summary>
    /// Registers the EF Core context, every repository, and the backup service.
    /// </summary>
    public static IServiceCollection AddDesktopDatabase(this IServiceCollection services)
    {
        // Closes the configuration database's pooled connections once the container disposes it.
        services.AddSingleton(provider => new SqlitePoolRelease(provider.GetRequiredService<Domain.Repository.IAppPaths>().ConfigDatabasePath));

        // The options callback receives the provider, so the database path and the release
        // singleton are resolved from the container rather than fixed at registration.
        services.AddDbContext<ConfigDbContext>((provider, options) =>
        {
            // Resolving the release here makes the container create it, and so dispose it later.
            var paths = provider.GetRequiredService<Domain.Repository.IAppPaths>();
            _ = provider.GetRequiredService<SqlitePoolRelease>();
            // The connection string comes from SqlitePoolRelease.ConnectionString, so it matches
            // exactly the key the gate locks on and the release clears. A string built any other
            // way would name a different pool and a different lock.
            _ = options.UseSqlite(SqlitePoolRelease.ConnectionString(paths.ConfigDatabasePath))
                       .AddInterceptors(SqliteWriteAheadLog.Instance, SqlitePoolGate.Instance);
        });

        // The scoped lifetime matches the scoped context that AddDbContext registers by default,
        // so every repository resolved in one scope shares one context and its change tracker.
        services.AddScoped<IConfigRepository, ConfigRepository>();
        services.AddScoped<IModbusServerRepository, ModbusServerRepository>();
        services.AddScoped<IStationBrokerRepository, StationBrokerRepository>();
        services.AddScoped<IOpcUaServedListRepository, OpcUaServedListRepository>();
        services.AddScoped<IMqttPublicationRepository, MqttPublicationRepository>();
        services.AddScoped<IProcessModelRepository, ProcessModelRepository>();
        services.AddScoped<ISequentialMetadataCounterRepository, SequentialMetadataCounterRepository>();
        services.AddScoped<IStopInterlockLatchRepository, StopInterlockLatchRepository>();
        services.AddScoped<IReportTemplateRepository, ReportTemplateRepository>();
        services.AddScoped<ILabelTemplateRepository, LabelTemplateRepository>();
        services.AddScoped<IVariableRepository, VariableRepository>();
        services.AddScoped<IActionRepository, ActionRepository>();
        services.AddScoped<ITriggerRepository, TriggerRepository>();
        services.AddScoped<IAlarmRepository, AlarmRepository>();
        services.AddScoped<ILogicFolderRepository, LogicFolderRepository>();
        services.AddScoped<IDeclaredFolderRepository, DeclaredFolderRepository>();
        services.AddScoped<IStationDriverRepository, StationDriverRepository>();
        services.AddScoped<IDashboardRepository, DashboardRepository>();
        services.AddScoped<IUnitHomeFilingRepository, UnitHomeFilingRepository>();
        services.AddScoped<IConnectionTypeOverrideRepository, ConnectionTypeOverrideRepository>();
        services.AddScoped<IUserAssetRepository, UserAssetRepository>();
        services.AddScoped<ILocalizationSettingsRepository, LocalizationSettingsRepository>();
        services.AddScoped<IStartupSettingsRepository, StartupSettingsRepository>();
        services.AddScoped<IMcpSettingsRepository, McpSettingsRepository>();
        services.AddScoped<IDeveloperContactSettingsRepository, DeveloperContactSettingsRepository>();
        services.AddScoped<IWebAccessSettingsRepository, WebAccessSettingsRepository>();
        services.AddScoped<IStationBrandingRepository, StationBrandingRepository>();
        services.AddScoped<ILocalUserRepository, LocalUserRepository>();
        services.AddScoped<IStationDeviceRepository, StationDeviceRepository>();
        // Unlike the repositories, the backup service is a singleton, so one instance serves the
        // whole lifetime of the container.
        services.AddSingleton<IBackupService, Maintenance.ConfigBackupService>();
        return services;
    }

    /// <summary>
    /// Applies any pending migrations against the configuration database. Called by the
    /// composition root after the service provider is built.
    /// </summary>
    public static async Task MigrateConfigDatabaseAsync(this IServiceProvider services, CancellationToken cancellationToken = default)
    {
        // Migrate first, then seed: the seed needs the tables the migrations create.
        await using var scope = services.CreateAsyncScope();
        var context = scope.ServiceProvider.GetRequiredService<ConfigDbContext>();
        // MigrateAsync applies only migrations the database has not yet recorded, so repeated
        // calls on later starts find nothing left to apply.
        await context.Database.MigrateAsync(cancellationToken);
        // The seed runs in the same scope, so it uses the context that was just migrated, and
        // disposing the scope then disposes that context.
        await scope.ServiceProvider.GetRequiredService<ILocalUserRepository>().EnsureSeedAsync(cancellationToken);
    }
}
