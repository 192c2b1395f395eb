/*
 * Stores overrides in the ConnectionTypeOverrides table, keyed by the TypeKey string itself, so a
 * type key can have at most one row.
 */
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class ConnectionTypeOverrideConfiguration : IEntityTypeConfiguration<ConnectionTypeOverride>
{
    public void Configure(EntityTypeBuilder<ConnectionTypeOverride> builder)
    {
        builder.ToTable("ConnectionTypeOverrides");
        builder.HasKey(value => value.TypeKey);
        // The 64-character cap also bounds the primary key column. Color is required and capped at
        // 32 characters.
        builder.Property(value => value.TypeKey).HasMaxLength(64);
        builder.Property(value => value.Color).HasMaxLength(32).IsRequired();
    }
}
