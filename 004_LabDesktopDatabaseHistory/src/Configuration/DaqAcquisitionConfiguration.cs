/*
 * Maps each sample instant to one row of the Acquisitions table by telling EF Core how to store
 * it. Configure sets the key, stores the timestamp as a long with an index on it, and turns the
 * two lists into JSON text through value converters; ReadValues is the read half of the Values
 * converter. Each list also gets a value comparer, so the change tracker compares element by
 * element against its own shallow copy, and an edit made in place to a list is still saved on the
 * next SaveChanges.
 */
using System.Text.Json;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Lab.Desktop.Database.History.Configuration;

/// <summary>
/// One row per sample instant: the channel values and their qualities are each one JSON text
/// column, index-aligned, and the instant is a long so rows sort by time in SQL.
/// </summary>
public sealed class DaqAcquisitionConfiguration : IEntityTypeConfiguration<DaqAcquisition>
{
    public void Configure(EntityTypeBuilder<DaqAcquisition> builder)
    {
        builder.ToTable("Acquisitions");
        builder.HasKey(acquisition => acquisition.Id);
        // DateTimeOffsetToBinaryConverter packs the value into one 64-bit integer, so the index on
        // the next line is built over a number column rather than over text.
        builder.Property(acquisition => acquisition.Timestamp).HasConversion(new DateTimeOffsetToBinaryConverter());
        builder.HasIndex(acquisition => acquisition.Timestamp);

        // Values are written by the default serializer and read back by ReadValues, so their types
        // do not survive the trip exactly: an int 5 is written as 5 and comes back as the double
        // 5.0.
        builder.Property(acquisition => acquisition.Values)
            .HasColumnType("TEXT")
            .HasConversion(
                values => JsonSerializer.Serialize(values, JsonSerializerOptions.Default),
                json => ReadValues(json),
                new ValueComparer<List<object?>>(
                    (left, right) => (left == null && right == null)
                        || (left != null && right != null && left.SequenceEqual(right)),
                    values => values.Aggregate(0, (hash, value) => HashCode.Combine(hash, value)),
                    values => values.ToList()))
            .IsRequired();

        // Each quality is written by its enum member name rather than its number. Reordering the
        // enum's members leaves old rows readable, but renaming or removing a member makes
        // Enum.Parse throw when a row holding the old name is read. A stored JSON null reads back
        // as an empty list.
        builder.Property(acquisition => acquisition.Qualities)
            .HasColumnType("TEXT")
            .HasConversion(
                qualities => JsonSerializer.Serialize(qualities.Select(quality => quality.ToString()), JsonSerializerOptions.Default),
                json => (JsonSerializer.Deserialize<List<string>>(json, JsonSerializerOptions.Default) ?? new List<string>())
                    .Select(name => Enum.Parse<DaqValueQuality>(name)).ToList(),
                new ValueComparer<List<DaqValueQuality>>(
                    (left, right) => (left == null && right == null)
                        || (left != null && right != null && left.SequenceEqual(right)),
                    qualities => qualities.Aggregate(0, (hash, quality) => HashCode.Combine(hash, quality)),
                    qualities => qualities.ToList()))
            .IsRequired();
    }

    /// <summary>A stored value reads back as the number, text or flag it was written as; null stays null.</summary>
    private static List<object?> ReadValues(string json)
    {
        var values = new List<object?>();
        // The root must be a JSON array, or EnumerateArray throws. Each element is copied out as a
        // double, string or bool before the using disposes the document.
        using var document = JsonDocument.Parse(json);
        foreach (var element in document.RootElement.EnumerateArray())
        {
            // Every number comes back as a double, whatever type it had when written. Null, and
            // also any nested array or object, falls to the discard arm and becomes null, so the
            // list keeps one entry per stored element and stays aligned with Qualities.
            values.Add(element.ValueKind switch
            {
                JsonValueKind.Number => element.GetDouble(),
                JsonValueKind.String => element.GetString(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => null,
            });
        }
        return values;
    }
}
