using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Lab.Desktop.Database.History.Configuration;

/// <summary>
/// Schema for the per-run productivity ledger. A record is the durable triple
/// (model, unit, procedure) for one occurrence; the unique index on
/// (SessionId, OccurrenceKey) is what makes a retried or replayed completion
/// idempotent instead of double-counted.
/// </summary>
public sealed class RunProductivityRecordConfiguration
    : IEntityTypeConfiguration<RunProductivityRecord>
{
    public void Configure(EntityTypeBuilder<RunProductivityRecord> builder)
    {
        builder.ToTable("RunProductivityRecords");
        builder.HasKey(record => record.Id);

        // The idempotency anchor: one ledger row per occurrence per session.
        builder.HasIndex(record => new { record.SessionId, record.OccurrenceKey })
            .IsUnique();

        // Indexed so records can be queried or ordered by completion time.
        builder.HasIndex(record => record.CompletedAt);

        builder.Property(record => record.OccurrenceKey).IsRequired();
        builder.Property(record => record.ModelName).IsRequired();
        builder.Property(record => record.UnitName).IsRequired();
        builder.Property(record => record.ProcedureName).IsRequired();
        builder.Property(record => record.OutputUnit).IsRequired();
        builder.Property(record => record.Outcome).HasConversion<string>();
        builder.Property(record => record.StartedAt).HasConversion<long>(new DateTimeOffsetToBinaryConverter());
        // The converter is given without a provider type here, unlike StartedAt, but stores the
        // same binary long form.
        builder.Property(record => record.CompletedAt).HasConversion(new DateTimeOffsetToBinaryConverter());

        // Computed duration; never persisted.
        builder.Ignore(record => record.Duration);
    }
}
