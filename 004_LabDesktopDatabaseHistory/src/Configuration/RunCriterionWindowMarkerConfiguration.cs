/*
 * Maps the marker that records when a criterion's window opened, storing the opening time as a
 * 64-bit integer.
 */
using Lab.Desktop.Domain.Features.Process.History;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Lab.Desktop.Database.History.Configuration;

public sealed class RunCriterionWindowMarkerConfiguration : IEntityTypeConfiguration<RunCriterionWindowMarker>
{
    public void Configure(EntityTypeBuilder<RunCriterionWindowMarker> builder)
    {
        builder.HasKey(marker => marker.Id);

        builder.Property(marker => marker.SourceCriterionId).IsRequired();
        builder.Property(marker => marker.OpenedAt).HasConversion<long>(new DateTimeOffsetToBinaryConverter());
        // Unique, so a second marker for the same criterion and cycle fails on save.
        builder.HasIndex(marker => new { marker.SourceCriterionId, marker.CycleIndex }).IsUnique();
    }
}
