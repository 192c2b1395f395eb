/*
 * Maps MqttBroker rows. Checks bound Port, KeepAliveSeconds and ClientId, and ClientId must be
 * unique across all brokers. The password passes through a converter before it is stored, and
 * deleting a broker cascades to its devices.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class MqttBrokerConfiguration : IEntityTypeConfiguration<MqttBroker>
{
    public void Configure(EntityTypeBuilder<MqttBroker> builder)
    {
        builder.ToTable(
            "MqttBrokers",
            table =>
            {
                table.HasCheckConstraint(
                    "CK_MqttBrokers_Port",
                    "\"Port\" BETWEEN 1 AND 65535");
                table.HasCheckConstraint(
                    "CK_MqttBrokers_KeepAliveSeconds",
                    "\"KeepAliveSeconds\" BETWEEN 5 AND 3600");
                // Trimming first means a ClientId made only of spaces has length 0 and is
                // rejected, not just the empty string.
                table.HasCheckConstraint(
                    "CK_MqttBrokers_ClientId",
                    "length(trim(\"ClientId\")) > 0");
            });

        builder.HasKey(broker => broker.Id);

        builder.Property(broker => broker.Name)
            .IsRequired();

        builder.Property(broker => broker.Host)
            .IsRequired();

        // The sentinel equals the default, so EF Core leaves 1883 to the database default and
        // sends any other value as set. A port left at 0 is therefore written as 0 and fails
        // CK_MqttBrokers_Port instead of becoming 1883.
        builder.Property(broker => broker.Port)
            .HasDefaultValue(1883)
            .HasSentinel(1883);

        // Same pattern as Port: an unset 0 is stored as 0 and fails the 5 to 3600 check instead of
        // defaulting to 60.
        builder.Property(broker => broker.KeepAliveSeconds)
            .HasDefaultValue(60)
            .HasSentinel(60);

        builder.Property(broker => broker.ClientId)
            .IsRequired();

        builder.HasIndex(broker => broker.ClientId)
            .IsUnique();

        // The column holds the converter's output rather than the in-memory Password value.
        builder.Property(broker => broker.Password)
            .HasConversion(ProtectedSecret.Converter);

        // Brokers stored before Sparkplug publishing carry no group id.
        builder.Property(broker => broker.SparkplugGroupId).IsRequired(false);

        builder.Property(broker => broker.PublishFormat)
            .HasConversion<string>()
            .HasDefaultValue(Domain.Components.Communication.Primitives.MqttPublishFormat.Json)
            .IsRequired();

        builder.HasMany(broker => broker.Devices)
            .WithOne(device => device.MqttBroker)
            .HasForeignKey(device => device.MqttBrokerId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
