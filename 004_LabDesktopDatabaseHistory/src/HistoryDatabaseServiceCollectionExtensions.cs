/*
 * Registers the history-index and events databases with their repositories, and adds helpers that
 * apply pending migrations. Both contexts are scoped. Their SQLite paths come from IAppPaths, and
 * both get the write-ahead-log and pool-gate interceptors. A singleton SqlitePoolRelease built for
 * the same two paths clears their connection pools when the container disposes it.
 */
using Lab.Desktop.Database.History.Repositories;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Desktop.Database.History;

public static class HistoryDatabaseServiceCollectionExtensions
{
    public static IServiceCollection AddDesktopHistoryDatabase(this IServiceCollection services)
    {
        services.AddSingleton<IDaqAcquisitionStoreFactory, DaqAcquisitionStoreFactory>();
        services.AddSingleton<IRunFilePortability, RunFilePortability>();
        // Registered through a factory, so the container creates it on first resolve and disposes
        // it when the root provider is disposed.
        services.AddSingleton(provider =>
        {
            var paths = provider.GetRequiredService<IAppPaths>();
            return new SqlitePoolRelease(paths.HistoryIndexDatabasePath, paths.EventsDatabasePath);
        });
        services.AddDbContext<HistoryIndexDbContext>((provider, options) =>
        {
            var paths = provider.GetRequiredService<IAppPaths>();
            // Resolved only for its side effect, and the result is discarded. This ensures the
            // release object exists, and will be disposed, whenever a context has been built.
            provider.GetRequiredService<SqlitePoolRelease>();
            // Built with the same formula that SqlitePoolRelease.Dispose uses. That keeps the
            // string the gate locks on the same as the one whose pool is cleared.
            options.UseSqlite(SqlitePoolRelease.ConnectionString(paths.HistoryIndexDatabasePath));
            options.AddInterceptors(SqliteWriteAheadLog.Instance, SqlitePoolGate.Instance);
        }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);
        services.AddScoped<IDaqSessionRepository, DaqSessionRepository>();
        services.AddScoped<IProductivityProjectionRepository, ProductivityProjectionRepository>();
        services.AddScoped<IHistoryIndexMaintenance, HistoryIndexMaintenance>();
        services.AddDbContext<EventsDbContext>((provider, options) =>
        {
            var paths = provider.GetRequiredService<IAppPaths>();
            provider.GetRequiredService<SqlitePoolRelease>();
            options.UseSqlite(SqlitePoolRelease.ConnectionString(paths.EventsDatabasePath));
            options.AddInterceptors(SqliteWriteAheadLog.Instance, SqlitePoolGate.Instance);
        }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);
        services.AddScoped<IEventJournalRepository, EventJournalRepository>();
        return services;
    }

    public static async Task MigrateHistoryIndexDatabaseAsync(this System.IServiceProvider services, CancellationToken cancellationToken = default)
    {
        await using var scope = services.CreateAsyncScope();
        // Uses its own scope so the context is disposed once migration ends. MigrateAsync applies
        // any pending migrations and creates the file if it is missing.
        await scope.ServiceProvider.GetRequiredService<HistoryIndexDbContext>().Database.MigrateAsync(cancellationToken);
    }

    public static async Task MigrateEventsDatabaseAsync(this System.IServiceProvider services, CancellationToken cancellationToken = default)
    {
        await using var scope = services.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<EventsDbContext>().Database.MigrateAsync(cancellationToken);
    }
}
