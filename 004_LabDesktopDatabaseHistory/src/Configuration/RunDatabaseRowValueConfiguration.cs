/*
 * Maps one column value of a database row, with its kind saved as text and its column name
 * required.
 */
namespace Lab.Desktop.Database.History.Configuration;

using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

public sealed class RunDatabaseRowValueConfiguration : IEntityTypeConfiguration<RunDatabaseRowValue>
{
    public void Configure(EntityTypeBuilder<RunDatabaseRowValue> builder)
    {
        builder.HasKey(value => value.Id);
        builder.Property(value => value.Column).IsRequired();
        builder.Property(value => value.Kind).HasConversion<string>();

        // Unique, so two values with the same Order under one row fail on save.
        builder.HasIndex(value => new { value.RowId, value.Order }).IsUnique();
    }
}
