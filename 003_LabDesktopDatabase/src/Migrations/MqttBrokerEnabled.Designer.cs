using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations;

partial class MqttBrokerEnabled
{
    /// <summary>The tables this migration rebuilds, as they stand after it; SQLite rebuilds them from this model.</summary>
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity("Lab.Desktop.Domain.Components.Communication.Entities.MqttBroker", b =>
            {
                b.Property<Guid>("Id").HasColumnType("TEXT");
                b.Property<string>("Name").IsRequired().HasColumnType("TEXT");
                b.Property<string>("Host").IsRequired().HasColumnType("TEXT");
                b.Property<int>("Port").HasColumnType("INTEGER").HasDefaultValue(1883);
                b.Property<bool>("UseTls").HasColumnType("INTEGER");
                b.Property<string>("Username").HasColumnType("TEXT");
                b.Property<string>("Password").HasColumnType("TEXT");
                b.Property<string>("ClientId").IsRequired().HasColumnType("TEXT");
                b.Property<int>("KeepAliveSeconds").HasColumnType("INTEGER").HasDefaultValue(60);
                b.Property<bool>("Enabled").HasColumnType("INTEGER");
                b.Property<string>("PublishTopicPrefix").HasColumnType("TEXT");
                b.Property<string>("PublishFormat").IsRequired().HasColumnType("TEXT").HasDefaultValue("Json");
                b.Property<string>("SparkplugGroupId").HasColumnType("TEXT");
                b.HasKey("Id");
                b.HasIndex(new[] { "ClientId" }, "IX_MqttBrokers_ClientId").IsUnique();
                b.ToTable("MqttBrokers", t =>
                    {
                        t.HasCheckConstraint("CK_MqttBrokers_ClientId", "length(trim(\"ClientId\")) > 0");
                        t.HasCheckConstraint("CK_MqttBrokers_KeepAliveSeconds", "\"KeepAliveSeconds\" BETWEEN 5 AND 3600");
                        t.HasCheckConstraint("CK_MqttBrokers_Port", "\"Port\" BETWEEN 1 AND 65535");
                    });
            });
    }
}
