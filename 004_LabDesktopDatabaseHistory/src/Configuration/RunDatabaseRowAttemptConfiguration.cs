/*
 * Maps an attempt to send a database row, with its status saved as text, its start and completion
 * times saved as 64-bit integers, and an index for finding a row's attempts.
 */
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Database.History.Configuration;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

public sealed class RunDatabaseRowAttemptConfiguration : IEntityTypeConfiguration<RunDatabaseRowAttempt>
{
    public void Configure(EntityTypeBuilder<RunDatabaseRowAttempt> builder)
    {
        builder.HasKey(attempt => attempt.Id);
        // Stored by name; rows inserted without a status get Sending from the database default.
        builder.Property(attempt => attempt.Status)
            .HasConversion<string>()
            .HasDefaultValue(DatabaseRowAttemptStatus.Sending);

        builder.Property(attempt => attempt.StartedAt).HasConversion<long>(new DateTimeOffsetToBinaryConverter());
        builder.Property(attempt => attempt.CompletedAt).HasConversion(new DateTimeOffsetToBinaryConverter());

        // Not unique, because one row can have many attempts; the index serves lookups by row
        // ordered by start time.
        builder.HasIndex(attempt => new { attempt.RowId, attempt.StartedAt });
    }
}
