namespace Lab.Desktop.Database.Configuration;

using Lab.Desktop.Domain.Features.Process.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

/// <summary>
/// Maps <see cref="RecipeSegmentTarget"/> – one output-channel write allowed during a Recipe
/// Segment. Removing the channel removes the target with it, so the FK action is Cascade.
/// </summary>
public sealed class RecipeSegmentTargetConfiguration : IEntityTypeConfiguration<RecipeSegmentTarget>
{
    /// <inheritdoc />
    public void Configure(EntityTypeBuilder<RecipeSegmentTarget> builder) {
        builder.HasKey(t => t.Id);
        // Value is required, so a target always carries a value to write.
        builder.Property(t => t.Value).IsRequired();

        // Deleting a channel deletes every segment target that writes to it, in all recipes,
        // without any warning.
        builder.HasOne(t => t.Channel).WithMany().HasForeignKey(t => t.ChannelId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
