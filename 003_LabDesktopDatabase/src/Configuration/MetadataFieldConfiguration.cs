using Lab.Desktop.Domain.Features.Process.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

/// <summary>
/// A metadata field owns the parts of its sequence; the ordered view of them is computed, not stored.
/// </summary>
public sealed class MetadataFieldConfiguration : IEntityTypeConfiguration<MetadataField>
{
    public void Configure(EntityTypeBuilder<MetadataField> builder)
    {
        builder.HasKey(field => field.Id);
        builder.Property(field => field.Name).IsRequired();
        builder.Property(field => field.Kind).HasConversion<string>();
        builder.Property(field => field.CounterScope).HasConversion<string>();
        builder.HasMany(field => field.SequenceParts)
            .WithOne(part => part.MetadataField)
            .HasForeignKey(part => part.MetadataFieldId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.Ignore(field => field.OrderedSequenceParts);
    }
}
