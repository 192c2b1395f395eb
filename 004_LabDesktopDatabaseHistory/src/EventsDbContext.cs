/*
 * Maps alarm, occurrence and stop-interlock events. Every connection this context opens gets
 * fold_case registered, and Fold is mapped to that SQL name so LINQ queries can use it.
 */
using Lab.Desktop.Database.History.EventConfiguration;
using Lab.Desktop.Domain.Features.Events.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Lab.Desktop.Database.History;

public sealed class EventsDbContext : DbContext
{
    public EventsDbContext(DbContextOptions<EventsDbContext> options) : base(options)
    {
    }

    public DbSet<AlarmEvent> AlarmEvents => Set<AlarmEvent>();
    public DbSet<OccurrenceEvent> OccurrenceEvents => Set<OccurrenceEvent>();
    public DbSet<StopInterlockEvent> StopInterlockEvents => Set<StopInterlockEvent>();

    /// <summary>
    /// Runs after the injected options are built, so SqliteCaseFold is added on top of the
    /// interceptors chosen at registration.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        => optionsBuilder.AddInterceptors(SqliteCaseFold.Instance);

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.ApplyConfiguration(new AlarmEventConfiguration());
        modelBuilder.ApplyConfiguration(new OccurrenceEventConfiguration());
        modelBuilder.ApplyConfiguration(new StopInterlockEventConfiguration());
        // The lambda only identifies the method and is never invoked, which is why null! is
        // passed. Calls to Fold in queries are translated to fold_case(...).
        modelBuilder.HasDbFunction(() => SqliteCaseFold.Fold(null!)).HasName(SqliteCaseFold.SqlName);
    }
}
