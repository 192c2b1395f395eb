/*
 * Maps recipe write records keyed by Id, requiring a channel name and a value.
 */
using Lab.Desktop.Domain.Features.Process.History;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Lab.Desktop.Database.History.Configuration;

/// <summary>
/// Schema for completed-run recipe write-locations.
/// </summary>
public sealed class RunRecipeWriteConfiguration
    : IEntityTypeConfiguration<RunRecipeWrite>
{
    public void Configure(EntityTypeBuilder<RunRecipeWrite> builder)
    {
        builder.HasKey(w => w.Id);

        builder.Property(w => w.ChannelName).IsRequired();
        builder.Property(w => w.Value).IsRequired();
        // The database default fills false when an insert leaves Superseded unset.
        builder.Property(w => w.Superseded).HasDefaultValue(false);
        // Written times are stored as long integers through the binary converter.
        builder.Property(w => w.WrittenAt).HasConversion<long>(new DateTimeOffsetToBinaryConverter());
    }
}
