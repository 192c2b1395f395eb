namespace Lab.Desktop.Database.Configuration;

using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

/// <summary>
/// Maps <see cref="RecipeSegment"/> – one timed step in an ordered segment Recipe. Targets cascade
/// away with their Segment; the derived <see cref="RecipeSegment.Duration" /> is never persisted.
/// </summary>
public sealed class RecipeSegmentConfiguration : IEntityTypeConfiguration<RecipeSegment>
{
    /// <inheritdoc />
    public void Configure(EntityTypeBuilder<RecipeSegment> builder) {
        builder.HasKey(s => s.Id);
        // Enums are stored as their names. FailureActionOverride is optional, and a null value
        // leaves the recipe's FailureAction in effect.
        builder.Property(s => s.Kind).HasConversion<string>().IsRequired();
        builder.Property(s => s.TimeCounting).HasConversion<string>().IsRequired();
        builder.Property(s => s.FailureActionOverride).HasConversion<string>();

        // Duration is computed, so it must not become a column.
        builder.Ignore(s => s.Duration);

        // Targets go with their segment, so a segment cannot leave orphaned channel writes behind.
        builder.HasMany(s => s.Targets).WithOne(t => t.Segment).HasForeignKey(t => t.SegmentId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
