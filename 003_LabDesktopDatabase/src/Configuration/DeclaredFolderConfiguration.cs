using Lab.Desktop.Domain.Features.Configuration.Definitions;
using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class DeclaredFolderConfiguration : IEntityTypeConfiguration<DeclaredFolder>
{
    public void Configure(EntityTypeBuilder<DeclaredFolder> builder)
    {
        builder.ToTable("DeclaredFolders");

        // Key.
        builder.HasKey(f => f.Id);

        // Enum stored as string.
        builder.Property(f => f.Area).HasConversion<string>().IsRequired();
        // A null path is rejected on save.
        builder.Property(f => f.Path).IsRequired();

        // Case-insensitive collation to match user-typed path equality semantics.
        builder.Property(f => f.Scope).UseCollation("NOCASE");
        // With NOCASE on Scope and Path, the unique index below treats paths that differ only in
        // ASCII letter case as the same row.
        builder.Property(f => f.Path).UseCollation("NOCASE");

        // Single row per (area, scope, path).
        builder.HasIndex(f => new { f.Area, f.Scope, f.Path }).IsUnique();
    }
}
