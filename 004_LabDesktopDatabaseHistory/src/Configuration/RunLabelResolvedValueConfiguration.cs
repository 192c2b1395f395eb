/*
 * Maps one resolved value of a label, requiring its marker, source description and value text.
 */
using Lab.Desktop.Domain.Features.Process.History;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.History.Configuration;

public sealed class RunLabelResolvedValueConfiguration : IEntityTypeConfiguration<RunLabelResolvedValue>
{
    public void Configure(EntityTypeBuilder<RunLabelResolvedValue> builder)
    {
        builder.HasKey(value => value.Id);
        builder.Property(value => value.Marker).IsRequired();
        builder.Property(value => value.SourceDescription).IsRequired();
        builder.Property(value => value.Value).IsRequired();

        // Unique, so each Order appears once per label; a second value at the same position fails
        // on save.
        builder.HasIndex(value => new { value.ArtifactId, value.Order }).IsUnique();
    }
}
