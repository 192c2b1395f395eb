/*
 * Maps a datalog with a required name and its channel rows, linked back by DatalogId.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class DatalogConfiguration : IEntityTypeConfiguration<Datalog>
{
    public void Configure(EntityTypeBuilder<Datalog> builder)
    {
        builder.HasKey(d => d.Id);
        builder.Property(d => d.Name).IsRequired();

        // Neither member gets a column, so EF Core neither saves nor loads them.
        builder.Ignore(d => d.OrderedChannels);
        builder.Ignore(d => d.Interval);

        // Deleting a datalog deletes all of its channel rows.
        builder.HasMany(d => d.Channels)
            .WithOne(c => c.Datalog)
            .HasForeignKey(c => c.DatalogId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
