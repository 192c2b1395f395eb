/*
 * Maps observation markers with the database-generated Sequence as primary key, while Id is kept
 * unique by its own index instead. The composite index allows one marker per occurrence and
 * observation pair.
 */
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Lab.Desktop.Database.History.Configuration;

public sealed class RunOccurrenceObservationMarkerConfiguration
    : IEntityTypeConfiguration<RunOccurrenceObservationMarker>
{
    public void Configure(EntityTypeBuilder<RunOccurrenceObservationMarker> builder)
    {
        builder.HasKey(marker => marker.Sequence);
        // Sequence is assigned by the database on insert, so new markers are added without setting
        // it.
        builder.Property(marker => marker.Sequence).ValueGeneratedOnAdd();

        builder.Property(marker => marker.Id).IsRequired();
        builder.Property(marker => marker.OccurrenceId).IsRequired();
        builder.Property(marker => marker.ObservationId).IsRequired();
        builder.Property(marker => marker.ObservationStartedAt)
            .HasConversion<long>(new DateTimeOffsetToBinaryConverter())
            .IsRequired();
        builder.Property(marker => marker.ObservationReason)
            .HasConversion<string>()
            .IsRequired();

        // Recording the same observation twice for one occurrence fails on save.
        builder.HasIndex(marker => new { marker.OccurrenceId, marker.ObservationId })
            .IsUnique();
        builder.HasIndex(marker => marker.Id)
            .IsUnique();
    }
}
