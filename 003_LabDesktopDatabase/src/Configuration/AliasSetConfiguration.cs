/*
 * Configures alias sets with an Id key and a required Name. Each entry is tied to its owning set
 * through the AliasSetId foreign key, with AliasSet as the navigation back.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class AliasSetConfiguration : IEntityTypeConfiguration<AliasSet>
{
    public void Configure(EntityTypeBuilder<AliasSet> builder)
    {
        builder.HasKey(s => s.Id);
        builder.Property(s => s.Name).IsRequired();

        // Cascade on delete: removing an alias set removes its rows.
        builder.HasMany(s => s.Entries)
            .WithOne(e => e.AliasSet)
            .HasForeignKey(e => e.AliasSetId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
