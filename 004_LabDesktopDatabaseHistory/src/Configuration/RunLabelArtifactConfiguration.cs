/*
 * Maps a generated label whose resolved values and print attempts are dependents removed with it;
 * names are required, the trigger is saved as text, the generation time is saved as an indexed
 * 64-bit integer, and the commands go in a BLOB column.
 */
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Lab.Desktop.Database.History.Configuration;

public sealed class RunLabelArtifactConfiguration : IEntityTypeConfiguration<RunLabelArtifact>
{
    public void Configure(EntityTypeBuilder<RunLabelArtifact> builder)
    {
        builder.HasKey(artifact => artifact.Id);
        builder.Property(artifact => artifact.ActionName).IsRequired();
        builder.Property(artifact => artifact.TemplateName).IsRequired();
        builder.Property(artifact => artifact.Trigger).HasConversion<string>();
        builder.Property(artifact => artifact.GeneratedAt).HasConversion<long>(new DateTimeOffsetToBinaryConverter());
        builder.Property(artifact => artifact.Commands).HasColumnType("BLOB");

        builder.HasIndex(artifact => artifact.GeneratedAt);

        // Values and attempts link back through ArtifactId, which also leads their indexes.
        builder.HasMany(artifact => artifact.Values)
            .WithOne(value => value.Artifact)
            .HasForeignKey(value => value.ArtifactId)
            .OnDelete(DeleteBehavior.Cascade);

        // Cascade means deleting an artifact also deletes its print attempts, so no attempt
        // remains without its label.
        builder.HasMany(artifact => artifact.Attempts)
            .WithOne(attempt => attempt.Artifact)
            .HasForeignKey(attempt => attempt.ArtifactId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
