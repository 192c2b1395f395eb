/*
 * Maps OpcUaServedEntry rows, each serving at most one of four source kinds: tag, variable, alarm
 * or command. Unlike the MQTT entries, the unique indexes are not scoped by broker or server, so
 * each source can appear in at most one row of the whole table.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class OpcUaServedEntryConfiguration : IEntityTypeConfiguration<OpcUaServedEntry>
{
    public void Configure(EntityTypeBuilder<OpcUaServedEntry> builder)
    {
        builder.ToTable(
            "OpcUaServedEntries",
            table =>
            {
                table.HasCheckConstraint(
                    "CK_OpcUaServedEntries_OneSource",
                    """
                    ((CASE WHEN "SourceTagId" IS NULL THEN 0 ELSE 1 END) + (CASE WHEN "SourceVariableId" IS NULL THEN 0 ELSE 1 END) + (CASE WHEN "SourceAlarmId" IS NULL THEN 0 ELSE 1 END) + (CASE WHEN "SourceCommandId" IS NULL THEN 0 ELSE 1 END)) <= 1
                    """);
                // Only tag and variable sources may be writable; an entry serving an alarm, a
                // command or nothing must keep Writable at 0.
                table.HasCheckConstraint(
                    "CK_OpcUaServedEntries_WritableSource",
                    """
                    "Writable" = 0 OR "SourceTagId" IS NOT NULL OR "SourceVariableId" IS NOT NULL
                    """);
            });

        builder.HasKey(entry => entry.Id);

        builder.HasIndex(entry => entry.SourceTagId).IsUnique();
        builder.HasIndex(entry => entry.SourceVariableId).IsUnique();
        builder.HasIndex(entry => entry.SourceAlarmId).IsUnique();
        builder.HasIndex(entry => entry.SourceCommandId).IsUnique();

        builder.Ignore(entry => entry.Kind);
        builder.Ignore(entry => entry.HasSource);
        builder.Ignore(entry => entry.SourceId);
        builder.Ignore(entry => entry.KindTakesWrites);
    }
}
