/*
 * Maps a database row whose column values and send attempts are dependents deleted along with it;
 * the creation time is saved as an indexed 64-bit integer and the trigger is saved as text.
 */
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Lab.Desktop.Database.History.Configuration;

public sealed class RunDatabaseRowConfiguration : IEntityTypeConfiguration<RunDatabaseRow>
{
    public void Configure(EntityTypeBuilder<RunDatabaseRow> builder)
    {
        builder.HasKey(row => row.Id);

        builder.Property(row => row.ActionName).IsRequired();
        builder.Property(row => row.DeviceName).IsRequired();
        builder.Property(row => row.TableName).IsRequired();
        builder.Property(row => row.Trigger).HasConversion<string>();
        builder.Property(row => row.CreatedAt).HasConversion<long>(new DateTimeOffsetToBinaryConverter());

        builder.HasIndex(row => row.CreatedAt);

        // These three properties have no columns, so they are never saved and cannot appear in
        // queries translated to SQL.
        builder.Ignore(row => row.OrderedValues);
        builder.Ignore(row => row.OrderedAttempts);
        builder.Ignore(row => row.LatestAttempt);

        // Each value and attempt points back to its row through RowId, which their own indexes
        // also lead with.
        builder.HasMany(row => row.Values)
            .WithOne(value => value.Row)
            .HasForeignKey(value => value.RowId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(row => row.Attempts)
            .WithOne(attempt => attempt.Row)
            .HasForeignKey(attempt => attempt.RowId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
