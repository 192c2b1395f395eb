/*
 * Maps stop-interlock journal entries the same way as occurrence entries. An auto-incremented
 * Sequence key follows write order, a unique index on Id lets each event be stored only once, the
 * event kind is stored as its name and At as a long.
 */
using Lab.Desktop.Domain.Features.Events.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Lab.Desktop.Database.History.EventConfiguration;

/// <summary>
/// Schema for stop-interlock journal entries, with the unit filter indexed.
/// </summary>
public sealed class StopInterlockEventConfiguration : IEntityTypeConfiguration<StopInterlockEvent>
{
    public void Configure(EntityTypeBuilder<StopInterlockEvent> builder)
    {
        builder.HasKey(e => e.Sequence);
        builder.Property(e => e.Sequence).ValueGeneratedOnAdd();
        builder.HasIndex(e => e.Id).IsUnique();

        builder.Property(e => e.ModelName).IsRequired();
        builder.Property(e => e.UnitName).IsRequired();
        builder.Property(e => e.SourceKey).IsRequired();
        builder.Property(e => e.SourceName).IsRequired();
        builder.Property(e => e.EventKind).HasConversion<string>();
        builder.Property(e => e.At).HasConversion<long>(new DateTimeOffsetToBinaryConverter());

        // Only time and unit get plain indexes here, so a query filtering on any other column
        // reads the whole table.
        builder.HasIndex(e => e.At);
        builder.HasIndex(e => e.UnitId);
    }
}
