/*
 * Maps a run header to the Histories table. Every enum-typed property is stored as text holding
 * its member name, and every timestamp is stored as a long through
 * DateTimeOffsetToBinaryConverter. The StartedBy and StoppedBy views get no columns. Groups and
 * channels attach through their HistoryId foreign keys.
 */
using Lab.Desktop.Domain.Features.Process.History;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Lab.Desktop.Database.History.Configuration;

/// <summary>
/// The run's header with its group and channel snapshots; the actor views are computed from their
/// stored columns.
/// </summary>
public sealed class DaqHistoryConfiguration : IEntityTypeConfiguration<DaqHistory>
{
    public void Configure(EntityTypeBuilder<DaqHistory> builder)
    {
        builder.ToTable("Histories");
        builder.HasKey(history => history.Id);
        builder.Property(history => history.Name).IsRequired();
        // Because names are stored, reordering the enum's members is harmless, but renaming a
        // member leaves rows whose old text no longer converts back.
        builder.Property(history => history.Origin).HasConversion<string>();
        builder.Property(history => history.StartedByKind).HasConversion<string>();
        builder.Property(history => history.StoppedByKind).HasConversion<string>();
        builder.Property(history => history.Verdict).HasConversion<string>();
        builder.Property(history => history.TerminalState).HasConversion<string>();
        builder.Property(history => history.TerminationReason).HasConversion<string>();
        builder.Property(history => history.StartedAt).HasConversion(new DateTimeOffsetToBinaryConverter());
        builder.Property(history => history.FinishedAt).HasConversion(new DateTimeOffsetToBinaryConverter());
        builder.Property(history => history.SavedAt).HasConversion(new DateTimeOffsetToBinaryConverter());
        // With these ignored, no columns exist for them and EF Core never writes them; only their
        // stored source columns persist.
        builder.Ignore(history => history.StartedBy);
        builder.Ignore(history => history.StoppedBy);
        // Cascade means that deleting a history also deletes its group and channel rows, both in
        // the database and among tracked entities, so no snapshot row is left without its run.
        builder.HasMany(history => history.Groups).WithOne(group => group.History)
            .HasForeignKey(group => group.HistoryId).OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(history => history.Channels).WithOne(channel => channel.History)
            .HasForeignKey(channel => channel.HistoryId).OnDelete(DeleteBehavior.Cascade);
    }
}
