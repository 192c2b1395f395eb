/*
 * Maps session records and productivity projection rows. Like EventsDbContext, it registers
 * fold_case on each connection it opens and maps Fold to that name, so case-insensitive Unicode
 * matching can be written in LINQ.
 */
using Lab.Desktop.Database.History.IndexConfiguration;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Lab.Desktop.Database.History;

public sealed class HistoryIndexDbContext : DbContext
{
    public HistoryIndexDbContext(DbContextOptions<HistoryIndexDbContext> options) : base(options)
    {
    }

    public DbSet<DaqSession> Sessions => Set<DaqSession>();
    public DbSet<ProductivityProjectionRow> ProductivityProjectionRows => Set<ProductivityProjectionRow>();

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        => optionsBuilder.AddInterceptors(SqliteCaseFold.Instance);

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.ApplyConfiguration(new DaqSessionConfiguration());
        modelBuilder.ApplyConfiguration(new ProductivityProjectionRowConfiguration());
        modelBuilder.HasDbFunction(() => SqliteCaseFold.Fold(null!)).HasName(SqliteCaseFold.SqlName);
    }
}
