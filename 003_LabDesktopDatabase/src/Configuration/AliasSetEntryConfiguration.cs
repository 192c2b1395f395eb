using Lab.Desktop.Domain.Features.Process.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class AliasSetEntryConfiguration : IEntityTypeConfiguration<AliasSetEntry>
{
    public void Configure(EntityTypeBuilder<AliasSetEntry> builder)
    {
        builder.HasKey(e => e.Id);

        // One alias per channel within a set.
        builder.HasIndex(e => new { e.AliasSetId, e.ChannelId }).IsUnique();

        // Deleting a channel removes its alias entries.
        builder.HasOne(e => e.Channel)
            .WithMany()
            .HasForeignKey(e => e.ChannelId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
