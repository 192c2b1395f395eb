using Lab.Desktop.Domain.Features.Events.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Lab.Desktop.Database.History.EventConfiguration;

/// <summary>
/// Schema for alarm journal entries: the store assigns Sequence, and Id finds a duplicate append.
/// </summary>
public sealed class AlarmEventConfiguration : IEntityTypeConfiguration<AlarmEvent>
{
    public void Configure(EntityTypeBuilder<AlarmEvent> builder)
    {
        builder.HasKey(e => e.Sequence);
        builder.Property(e => e.Sequence).ValueGeneratedOnAdd();
        builder.HasIndex(e => e.Id).IsUnique();

        builder.Property(e => e.AlarmName).IsRequired();
        builder.Property(e => e.Source).IsRequired();
        builder.Property(e => e.Priority).HasConversion<string>();
        builder.Property(e => e.From).HasConversion<string>();
        builder.Property(e => e.To).HasConversion<string>();
        // Stored as one long, so the history sorts and filters by time in SQL.
        builder.Property(e => e.At).HasConversion<long>(new DateTimeOffsetToBinaryConverter());
        builder.HasIndex(e => e.At);
    }
}
