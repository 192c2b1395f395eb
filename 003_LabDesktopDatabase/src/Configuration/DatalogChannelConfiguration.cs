/*
 * Maps a datalog channel to its key and to one process channel, with no collection on the process
 * channel side.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class DatalogChannelConfiguration : IEntityTypeConfiguration<DatalogChannel>
{
    public void Configure(EntityTypeBuilder<DatalogChannel> builder)
    {
        builder.HasKey(c => c.Id);

        // Deleting a process channel also deletes every datalog channel row that refers to it.
        builder.HasOne<ProcessChannel>(c => c.Channel)
            .WithMany()
            .HasForeignKey(c => c.ChannelId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
