/*
 * Maps a criterion result row: names and limits are required, enums are saved as text, the
 * affected channel names are saved as one JSON text column, timestamps are saved as 64-bit
 * integers, and only one result is allowed per criterion and cycle.
 */
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using System.Text.Json;

namespace Lab.Desktop.Database.History.Configuration;

public sealed class RunCriterionResultConfiguration : IEntityTypeConfiguration<RunCriterionResult>
{
    public void Configure(EntityTypeBuilder<RunCriterionResult> builder)
    {
        builder.HasKey(r => r.Id);

        builder.Property(r => r.SourceCriterionId).IsRequired();
        builder.Property(r => r.CriterionName).IsRequired();
        builder.Property(r => r.ChannelName).IsRequired();
        builder.Property(r => r.Limits).IsRequired();

        // Saved as JSON, so ["A","B"] becomes that same text, and a stored JSON null reads back as
        // an empty list. The comparer matches lists element by element with ordinal comparison and
        // snapshots them with ToList, so edits made inside the list are still detected on save.
        builder.Property(r => r.AffectedChannelNames)
            .IsRequired()
            .HasColumnType("TEXT")
            .HasConversion(
                names => JsonSerializer.Serialize(names, JsonSerializerOptions.Default),
                json => JsonSerializer.Deserialize<List<string>>(json, JsonSerializerOptions.Default) ?? new List<string>(),
                new ValueComparer<List<string>>(
                    (left, right) => left == null && right == null || left != null && right != null && left.SequenceEqual(right, StringComparer.Ordinal),
                    names => names.Aggregate(0, (hash, name) => HashCode.Combine(hash, name)),
                    names => names.ToList()));

        // Saved by member name, so renaming a member leaves existing rows with text that no longer
        // matches any member.
        builder.Property(r => r.Severity).HasConversion<string>();
        builder.Property(r => r.Outcome).HasConversion<string>();

        builder.HasIndex(r => new { r.SourceCriterionId, r.CycleIndex }).IsUnique();

        builder.Property(r => r.Value).IsRequired(false);
        builder.Property(r => r.MinValue).IsRequired(false);
        builder.Property(r => r.MaxValue).IsRequired(false);

        builder.Property(r => r.WindowStartedAt).HasConversion(new DateTimeOffsetToBinaryConverter());
        builder.Property(r => r.ClosedAt).HasConversion<long>(new DateTimeOffsetToBinaryConverter());
    }
}
