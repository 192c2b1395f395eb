/*
 * Maps occurrence events to history rows keyed by Id, with every observation field required. Enums
 * are stored as member names and timestamps as long integers through the binary converter, so
 * renaming an enum member changes how stored rows read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Lab.Desktop.Database.History.Configuration;

public sealed class RunOccurrenceEventConfiguration
    : IEntityTypeConfiguration<RunOccurrenceEvent>
{
    public void Configure(EntityTypeBuilder<RunOccurrenceEvent> builder)
    {
        builder.HasKey(e => e.Id);

        builder.Property(e => e.OccurrenceId).IsRequired();
        builder.Property(e => e.ObservationId).IsRequired();
        builder.Property(e => e.ObservationSequence).IsRequired();

        builder.Property(e => e.ObservationStartedAt)
            .HasConversion<long>(new DateTimeOffsetToBinaryConverter())
            .IsRequired();

        builder.Property(e => e.ObservationReason)
            .HasConversion<string>()
            .IsRequired();

        builder.Property(e => e.OccurrenceName).IsRequired();
        builder.Property(e => e.Condition).IsRequired();

        // Channel ids sit in one TEXT column as a JSON array, and a null read back becomes an
        // empty list. The comparer lets EF notice edits inside the same list: it compares in order
        // and snapshots a copy, so [a, b] reordered to [b, a] counts as modified.
        builder.Property(e => e.ReferencedChannelIds)
            .HasColumnType("TEXT")
            .HasConversion(
                ids => JsonSerializer.Serialize(ids, JsonSerializerOptions.Default),
                json => JsonSerializer.Deserialize<List<Guid>>(json, JsonSerializerOptions.Default) ?? new List<Guid>(),
                new ValueComparer<List<Guid>>(
                    (left, right) => (left == null && right == null)
                        || (left != null && right != null && left.SequenceEqual(right)),
                    ids => ids.Aggregate(0, (hash, id) => HashCode.Combine(hash, id)),
                    ids => ids.ToList()))
            .IsRequired();

        builder.Property(e => e.Severity).HasConversion<string>();
        builder.Property(e => e.Kind).HasConversion<string>();
        builder.Property(e => e.At).HasConversion<long>(new DateTimeOffsetToBinaryConverter());

        // Each sequence number may appear once per observation; saving a duplicate pair fails.
        builder.HasIndex(e => new { e.ObservationId, e.ObservationSequence })
            .IsUnique();
    }
}
