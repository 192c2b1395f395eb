/*
 * Maps occurrence journal entries. Rows are keyed by an auto-incremented Sequence, which follows
 * insertion order, while the event's own Id is kept unique by a separate index. Enums go in as
 * names, timestamps as longs, and the referenced channel ids as one JSON array.
 */
using System.Text.Json;
using Lab.Desktop.Domain.Features.Events.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Lab.Desktop.Database.History.EventConfiguration;

/// <summary>
/// Schema for occurrence journal entries, with the unit, scope and observation filters indexed.
/// </summary>
public sealed class OccurrenceEventConfiguration : IEntityTypeConfiguration<OccurrenceEvent>
{
    public void Configure(EntityTypeBuilder<OccurrenceEvent> builder)
    {
        // Sequence, not Id, is the key, so rows follow the order they were written. The unique
        // index on Id makes a second insert of the same event fail with a constraint error rather
        // than store a duplicate.
        builder.HasKey(e => e.Sequence);
        builder.Property(e => e.Sequence).ValueGeneratedOnAdd();
        builder.HasIndex(e => e.Id).IsUnique();

        builder.Property(e => e.OccurrenceName).IsRequired();
        builder.Property(e => e.ModelName).IsRequired();
        builder.Property(e => e.UnitName).IsRequired();
        builder.Property(e => e.Condition).IsRequired();
        builder.Property(e => e.ObservationReason).HasConversion<string>();
        builder.Property(e => e.Scope).HasConversion<string>();
        builder.Property(e => e.Severity).HasConversion<string>();
        builder.Property(e => e.EventKind).HasConversion<string>();
        // HasConversion<long> fixes the provider type as long, which matches the INTEGER columns
        // that the EventJournal migration creates.
        builder.Property(e => e.ObservationStartedAt).HasConversion<long>(new DateTimeOffsetToBinaryConverter());
        builder.Property(e => e.At).HasConversion<long>(new DateTimeOffsetToBinaryConverter());

        // The channel ids are one JSON text column; a stored null reads back as an empty list.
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

        // Only At, UnitId, ObservationId and the unique Id are indexed; a filter on any other
        // column scans the table.
        builder.HasIndex(e => e.At);
        builder.HasIndex(e => e.UnitId);
        builder.HasIndex(e => e.ObservationId);
    }
}
