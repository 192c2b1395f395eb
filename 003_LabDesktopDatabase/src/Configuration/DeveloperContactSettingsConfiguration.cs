/*
 * Maps the developer contact settings entity with a caller-supplied key and a length cap on
 * IntegratorId.
 */
using Lab.Desktop.Domain.Features.Settings;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class DeveloperContactSettingsConfiguration : IEntityTypeConfiguration<DeveloperContactSettings>
{
    public void Configure(EntityTypeBuilder<DeveloperContactSettings> builder)
    {
        // ValueGeneratedNever keeps an explicit Id from getting overwritten
        // by SQLite's autoincrement.
        builder.HasKey(s => s.Id);
        builder.Property(s => s.Id).ValueGeneratedNever();

        // The 32-character limit goes into the model metadata for IntegratorId.
        builder.Property(s => s.IntegratorId).HasMaxLength(32);
    }
}
