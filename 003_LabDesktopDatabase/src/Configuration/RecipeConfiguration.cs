namespace Lab.Desktop.Database.Configuration;

using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

/// <summary>
/// Maps <see cref="Recipe"/> – a named, model-scoped saved application of process-owned setpoints
/// and/or a timed segment sequence. Setpoints cascade away with their Recipe; the ordered views are
/// derived and never persisted.
/// </summary>
public sealed class RecipeConfiguration : IEntityTypeConfiguration<Recipe>
{
    /// <inheritdoc />
    public void Configure(EntityTypeBuilder<Recipe> builder) {
        // A recipe reaches here through its model, so it is deleted along with that model.
        builder.HasKey(r => r.Id);
        builder.Property(r => r.Name).IsRequired();
        // Kind and FailureAction are stored as enum names; renaming a member strands existing
        // rows.
        builder.Property(r => r.Kind).HasConversion<string>().IsRequired();
        builder.Property(r => r.FailureAction).HasConversion<string>().IsRequired();

        // These are views computed from Setpoints and Segments; persisting them would add columns
        // and duplicate state.
        builder.Ignore(r => r.OrderedSetpoints);
        builder.Ignore(r => r.FinalizationSetpoints);
        builder.Ignore(r => r.OrderedSegments);
        builder.Ignore(r => r.WrittenChannelIds);

        // Deleting a recipe removes its setpoints and segments, and, through each segment, its
        // targets too.
        builder.HasMany(r => r.Setpoints).WithOne(s => s.Recipe).HasForeignKey(s => s.RecipeId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(r => r.Segments).WithOne(s => s.Recipe).HasForeignKey(s => s.RecipeId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
