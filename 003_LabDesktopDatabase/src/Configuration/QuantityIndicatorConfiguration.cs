namespace Lab.Desktop.Database.Configuration;

using Lab.Desktop.Domain.Features.Process.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

/// <summary>
/// Maps a <see cref="QuantityIndicator"/> header to its own table. Observation
/// evidence sources are separate child rows keyed one-per-procedure.
/// </summary>
public sealed class QuantityIndicatorConfiguration : IEntityTypeConfiguration<QuantityIndicator>
{
    /// <inheritdoc />
    public void Configure(EntityTypeBuilder<QuantityIndicator> builder) {
        // Name is required; the indicator belongs to a model through the model's cascading
        // collection.
        builder.HasKey(indicator => indicator.Id);
        builder.Property(indicator => indicator.Name).IsRequired();

        // The indicator owns its evidence sources; they cascade when the indicator is removed.
        builder.HasMany(indicator => indicator.Sources).WithOne(source => source.Indicator)
            .HasForeignKey(source => source.IndicatorId).OnDelete(DeleteBehavior.Cascade);
    }
}
