/*
 * Maps a run metadata value with a required name and a kind saved as text.
 */
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.History.Configuration;

public sealed class RunMetadataValueConfiguration : IEntityTypeConfiguration<RunMetadataValue>
{
    public void Configure(EntityTypeBuilder<RunMetadataValue> builder)
    {
        builder.HasKey(v => v.Id);

        builder.Property(v => v.Name).IsRequired();
        // Rows inserted without a kind get Text from the database default.
        builder.Property(v => v.Kind).HasConversion<string>().HasDefaultValue(MetadataFieldKind.Text);
    }
}
