/*
 * Maps MqttPublishEntry rows, each linking at most one source to one broker. Check constraints
 * limit the number of sources and allow writes only from tag or variable sources. Unique indexes
 * let a source, or a non-empty topic, appear only once per broker. Several domain members are
 * excluded from the table.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class MqttPublishEntryConfiguration : IEntityTypeConfiguration<MqttPublishEntry>
{
    public void Configure(EntityTypeBuilder<MqttPublishEntry> builder)
    {
        builder.ToTable(
            "MqttPublishEntries",
            table =>
            {
                // Each CASE adds 1 for a non-null source, so a row with a tag and an alarm sums to
                // 2 and is rejected, while a row with no source sums to 0 and passes.
                table.HasCheckConstraint(
                    "CK_MqttPublishEntries_OneSource",
                    """
                    ((CASE WHEN "SourceTagId" IS NULL THEN 0 ELSE 1 END) + (CASE WHEN "SourceVariableId" IS NULL THEN 0 ELSE 1 END) + (CASE WHEN "SourceAlarmId" IS NULL THEN 0 ELSE 1 END)) <= 1
                    """);
                // An entry with only an alarm source, or with no source, must keep Writable at 0.
                table.HasCheckConstraint(
                    "CK_MqttPublishEntries_WritableSource",
                    """
                    "Writable" = 0 OR "SourceTagId" IS NOT NULL OR "SourceVariableId" IS NOT NULL
                    """);
            });

        builder.HasKey(entry => entry.Id);

        // Because Topic is required, a missing topic must be stored as an empty string rather than
        // null to fall under the index filter below.
        builder.Property(entry => entry.Topic)
            .IsRequired();

        // Neither side has a navigation; deleting a broker removes its publish entries.
        builder.HasOne<MqttBroker>()
            .WithMany()
            .HasForeignKey(entry => entry.BrokerId)
            .OnDelete(DeleteBehavior.Cascade);

        // One entry per (broker, source) — the same source may be published on several brokers.
        builder.HasIndex(entry => new { entry.BrokerId, entry.SourceTagId }).IsUnique();
        builder.HasIndex(entry => new { entry.BrokerId, entry.SourceVariableId }).IsUnique();
        builder.HasIndex(entry => new { entry.BrokerId, entry.SourceAlarmId }).IsUnique();

        // Topics are unique per broker, except empty ones, which may repeat.
        builder.HasIndex(entry => new { entry.BrokerId, entry.Topic })
            .HasFilter("\"Topic\" <> ''")
            .IsUnique();

        builder.Ignore(entry => entry.Kind);
        builder.Ignore(entry => entry.HasSource);
        builder.Ignore(entry => entry.SourceId);
        builder.Ignore(entry => entry.KindTakesWrites);
        builder.Ignore(entry => entry.WriteTopic);
    }
}
