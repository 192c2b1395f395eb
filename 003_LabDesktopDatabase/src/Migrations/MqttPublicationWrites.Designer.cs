using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations;

partial class MqttPublicationWrites
{
    /// <summary>The tables this migration rebuilds, as they stand after it; SQLite rebuilds them from this model.</summary>
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity("Lab.Desktop.Domain.Components.Communication.Entities.MqttPublishEntry", b =>
            {
                b.Property<Guid>("Id").HasColumnType("TEXT");
                b.Property<Guid>("BrokerId").HasColumnType("TEXT");
                b.Property<string>("Topic").IsRequired().HasColumnType("TEXT");
                b.Property<Guid?>("SourceTagId").HasColumnType("TEXT");
                b.Property<Guid?>("SourceVariableId").HasColumnType("TEXT");
                b.Property<Guid?>("SourceAlarmId").HasColumnType("TEXT");
                b.Property<bool>("Writable").HasColumnType("INTEGER");
                b.HasKey("Id");
                b.HasIndex(new[] { "BrokerId", "SourceAlarmId" }, "IX_MqttPublishEntries_BrokerId_SourceAlarmId").IsUnique();
                b.HasIndex(new[] { "BrokerId", "SourceTagId" }, "IX_MqttPublishEntries_BrokerId_SourceTagId").IsUnique();
                b.HasIndex(new[] { "BrokerId", "SourceVariableId" }, "IX_MqttPublishEntries_BrokerId_SourceVariableId").IsUnique();
                b.HasIndex(new[] { "BrokerId", "Topic" }, "IX_MqttPublishEntries_BrokerId_Topic").IsUnique().HasFilter("\"Topic\" <> ''");
                b.ToTable("MqttPublishEntries", t =>
                    {
                        t.HasCheckConstraint("CK_MqttPublishEntries_OneSource", "((CASE WHEN \"SourceTagId\" IS NULL THEN 0 ELSE 1 END) + (CASE WHEN \"SourceVariableId\" IS NULL THEN 0 ELSE 1 END) + (CASE WHEN \"SourceAlarmId\" IS NULL THEN 0 ELSE 1 END)) <= 1");
                        t.HasCheckConstraint("CK_MqttPublishEntries_WritableSource", "\"Writable\" = 0 OR \"SourceTagId\" IS NOT NULL OR \"SourceVariableId\" IS NOT NULL");
                    });
            });

        modelBuilder.Entity("Lab.Desktop.Domain.Components.Communication.Entities.MqttBroker", b =>
            {
                b.Property<Guid>("Id").HasColumnType("TEXT");
                b.HasKey("Id");
                b.ToTable("MqttBrokers");
            });

        modelBuilder.Entity("Lab.Desktop.Domain.Components.Communication.Entities.MqttPublishEntry", b =>
            {
                b.HasOne("Lab.Desktop.Domain.Components.Communication.Entities.MqttBroker", null).WithMany().HasForeignKey("BrokerId").HasPrincipalKey("Id").HasConstraintName("FK_MqttPublishEntries_MqttBrokers_BrokerId").OnDelete(DeleteBehavior.Cascade).IsRequired();
            });
    }
}
