using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Lab.Desktop.Database.History.IndexConfiguration;

public sealed class DaqSessionConfiguration : IEntityTypeConfiguration<DaqSession>
{
    public void Configure(EntityTypeBuilder<DaqSession> builder)
    {
        builder.ToTable("DaqSessions");
        builder.HasKey(s => s.Id);
        builder.Property(s => s.Name).IsRequired();
        builder.Property(s => s.DatabaseFileName).IsRequired();
        builder.Property(s => s.State).HasConversion<string>();
        builder.Property(s => s.Verdict).HasConversion<string>();
        builder.Property(s => s.TerminationReason).HasConversion<string>();
        builder.Property(s => s.FailureCause).HasConversion<string>();
        // Enums stored by name; renaming a member breaks reading existing rows, and the default
        // must match the snapshot's "Manual".
        builder.Property(s => s.Origin).HasConversion<string>()
            .HasDefaultValue(ProcessRunOrigin.Manual);
        builder.Property(s => s.StartedByKind).HasConversion<string>()
            .HasDefaultValue(RunActorKind.Station);
        builder.HasIndex(s => s.StartedByUserId);
        builder.Property(s => s.LastCompletedCycleIndex)
            .HasDefaultValue(-1)
            .HasSentinel(-1);
        builder.Property(s => s.IsProductivityProjectionCurrent)
            .HasDefaultValue(true)
            .HasSentinel(true);
        // Stored as a 64-bit INTEGER so the offset survives and ordering by StartedAt compares
        // numbers, which the StartedAt, Id index relies on.
        builder.Property(s => s.StartedAt).HasConversion(new DateTimeOffsetToBinaryConverter());
        builder.Property(s => s.FinishedAt).HasConversion(new DateTimeOffsetToBinaryConverter());
        builder.Property(s => s.LastUpdatedAt).HasConversion(new DateTimeOffsetToBinaryConverter());
        // Id follows StartedAt so sessions sharing a start time still sort in one stable order.
        builder.HasIndex(s => new { s.StartedAt, s.Id });
        builder.HasIndex(s => s.State);
        // Partial index over only the sessions whose MetadataSearchText is still unset,
        // so finding the sessions that still need indexing never scans the whole table.
        // Null until the run's metadata is read into the index; the filtered index finds those runs.
        builder.Property(s => s.MetadataSearchText).IsRequired(false);
        builder.HasIndex(s => s.MetadataSearchText).HasFilter("\"MetadataSearchText\" IS NULL");
        builder.Property(s => s.ImportedAt).HasConversion(new DateTimeOffsetToBinaryConverter());

        // These members are computed from stored fields and have no column.
        builder.Ignore(s => s.StartedBy);
        // The index keeps the run's position, not the failed flag of the cycle in progress.
        builder.Ignore(s => s.CurrentCycleFailed);
        builder.Ignore(s => s.IsRunning);
        builder.Ignore(s => s.IsResumable);
        builder.Ignore(s => s.Duration);
        builder.Ignore(s => s.IsCyclic);
        builder.Ignore("IsImported");
    }
}
