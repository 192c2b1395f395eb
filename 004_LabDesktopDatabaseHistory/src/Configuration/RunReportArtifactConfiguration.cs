/*
 * Maps report artifacts keyed by Id with required action, template and file names, and links each
 * one to its print attempts. Trigger is stored by name and generation time as a long integer.
 */
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Lab.Desktop.Database.History.Configuration;

public sealed class RunReportArtifactConfiguration : IEntityTypeConfiguration<RunReportArtifact>
{
    public void Configure(EntityTypeBuilder<RunReportArtifact> builder)
    {
        builder.HasKey(artifact => artifact.Id);
        builder.Property(artifact => artifact.ActionName).IsRequired();
        builder.Property(artifact => artifact.TemplateName).IsRequired();
        builder.Property(artifact => artifact.ReportFileName).IsRequired();
        builder.Property(artifact => artifact.Trigger).HasConversion<string>();
        builder.Property(artifact => artifact.GeneratedAt).HasConversion<long>(new DateTimeOffsetToBinaryConverter());
        // Supports queries that filter or sort artifacts by generation time.
        builder.HasIndex(artifact => artifact.GeneratedAt);

        // Derived values; never persisted as their own columns.
        builder.Ignore(artifact => artifact.IsFrozen);
        builder.Ignore(artifact => artifact.KeptByteCount);
        builder.Ignore(artifact => artifact.FrozenByteCount);
        // Deleting an artifact also deletes every print attempt whose ArtifactId points at it.
        builder.HasMany(artifact => artifact.Attempts)
            .WithOne(attempt => attempt.Artifact)
            .HasForeignKey(attempt => attempt.ArtifactId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
