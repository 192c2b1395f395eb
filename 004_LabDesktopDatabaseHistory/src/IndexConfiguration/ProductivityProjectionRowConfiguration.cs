/*
 * Maps productivity projection rows to the ProductivityProjectionRows table in Entity Framework
 * Core, keying each row by session and occurrence and tying it to its DaqSession so the rows are
 * deleted along with their session.
 */
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Lab.Desktop.Database.History.IndexConfiguration;

public sealed class ProductivityProjectionRowConfiguration
    : IEntityTypeConfiguration<ProductivityProjectionRow>
{
    public void Configure(EntityTypeBuilder<ProductivityProjectionRow> builder)
    {
        builder.ToTable("ProductivityProjectionRows");
        // Composite key: each occurrence key appears at most once per session, so saving a second
        // row with the same pair conflicts.
        builder.HasKey(row => new { row.SessionId, row.OccurrenceKey });
        // Serves queries that look up a unit's rows by completion time.
        builder.HasIndex(row => new { row.UnitId, row.CompletedAt });
        builder.HasIndex(row => row.ProcedureId);
        builder.Property(row => row.OccurrenceKey).IsRequired();
        builder.Property(row => row.ModelName).IsRequired();
        builder.Property(row => row.UnitName).IsRequired();
        builder.Property(row => row.ProcedureName).IsRequired();
        builder.Property(row => row.OutputUnit).IsRequired();
        builder.Property(row => row.Outcome).HasConversion<string>();
        // The converter stores each DateTimeOffset as a single long column.
        builder.Property(row => row.StartedAt).HasConversion(new DateTimeOffsetToBinaryConverter());
        builder.Property(row => row.CompletedAt)
            .HasConversion(new DateTimeOffsetToBinaryConverter());
        // No navigation on either side; the relationship exists only to enforce the foreign key
        // and the cascade.
        builder.HasOne<DaqSession>()
            .WithMany()
            .HasForeignKey(row => row.SessionId)
            .OnDelete(DeleteBehavior.Cascade);
        // Duration is left out of the mapping and is never stored.
        builder.Ignore(row => row.Duration);
    }
}
