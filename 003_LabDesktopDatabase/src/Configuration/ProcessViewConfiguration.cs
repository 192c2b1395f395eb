namespace Lab.Desktop.Database.Configuration;

using Lab.Desktop.Domain.Features.Process.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

/// <summary>
/// Maps <see cref="ProcessView"/> named view composition owned by one process model. The view
/// owns its cards, which cascade away with it.
/// </summary>
public sealed class ProcessViewConfiguration : IEntityTypeConfiguration<ProcessView>
{
    /// <inheritdoc />
    public void Configure(EntityTypeBuilder<ProcessView> builder) {
        // Name is required, but nothing here makes it unique within a model.
        builder.HasKey(view => view.Id);
        builder.Property(view => view.Name).IsRequired();

        // Deleting a view also removes its cards, and so the unique slot and screen entries they
        // hold.
        builder.HasMany(view => view.Cards).WithOne(card => card.View).HasForeignKey(card => card.ViewId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
