using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class DatabaseColumnMappingConfiguration : IEntityTypeConfiguration<DatabaseColumnMapping>
{
    public void Configure(EntityTypeBuilder<DatabaseColumnMapping> builder)
    {
        builder.HasKey(mapping => mapping.Id);
        builder.Property(mapping => mapping.Column).IsRequired();
        // The enum is stored as its name text, so renaming a member breaks existing rows; rows
        // inserted without a value get None.
        builder.Property(mapping => mapping.SourceKind).HasConversion<string>().HasDefaultValue(DatabaseColumnSourceKind.None);
        // A column may be mapped only once per command; a duplicate pair fails on save.
        builder.HasIndex(mapping => new { mapping.CommandId, mapping.Column }).IsUnique();
    }
}
