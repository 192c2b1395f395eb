namespace Lab.Desktop.Database.Configuration;

using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

/// <summary>
/// Maps <see cref="ProcessViewCard"/> exact view-composition facts. Both the card slot and the
/// screen stay unique within a view.
/// </summary>
public sealed class ProcessViewCardConfiguration : IEntityTypeConfiguration<ProcessViewCard>
{
    /// <inheritdoc />
    public void Configure(EntityTypeBuilder<ProcessViewCard> builder) {
        builder.HasKey(card => card.Id);
        // Stored as the enum name; a renamed card value no longer matches existing rows or the
        // unique index below.
        builder.Property(card => card.Card).HasConversion<string>();

        // One card per layout slot, one per screen, inside each view.
        builder.HasIndex(card => new { card.ViewId, card.Card }).IsUnique();
        // A screen may appear only once per view, even in a different slot.
        builder.HasIndex(card => new { card.ViewId, card.ScreenId }).IsUnique();
    }
}
