using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations;

partial class MqttBrokers
{
    /// <summary>The tables this migration rebuilds, as they stand after it; SQLite rebuilds them from this model.</summary>
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity("Lab.Desktop.Domain.Components.Communication.Entities.Device", b =>
            {
                b.Property<Guid>("Id").HasColumnType("TEXT");
                b.Property<string>("Name").IsRequired().HasColumnType("TEXT");
                b.Property<string>("FolderPath").HasColumnType("TEXT");
                b.Property<bool>("Enabled").HasColumnType("INTEGER");
                b.Property<string>("Driver").IsRequired().HasColumnType("TEXT");
                b.Property<string>("Host").HasColumnType("TEXT");
                b.Property<int>("Port").HasColumnType("INTEGER");
                b.Property<int>("MinimumTransactionIntervalMs").HasColumnType("INTEGER").HasDefaultValue(0);
                b.Property<int>("LoRaWanSilenceTimeoutSeconds").HasColumnType("INTEGER").HasDefaultValue(3600);
                b.Property<byte>("UnitId").HasColumnType("INTEGER");
                b.Property<string>("Framing").IsRequired().HasColumnType("TEXT").HasDefaultValue("Mbap");
                b.Property<Guid?>("ModbusRtuLineId").HasColumnType("TEXT");
                b.Property<Guid?>("MqttBrokerId").HasColumnType("TEXT");
                b.Property<string>("MqttMode").IsRequired().HasColumnType("TEXT").HasDefaultValue("Plain");
                b.Property<string>("SparkplugGroupId").HasColumnType("TEXT");
                b.Property<string>("SparkplugEdgeNodeId").HasColumnType("TEXT");
                b.Property<string>("SparkplugDeviceId").HasColumnType("TEXT");
                b.Property<int>("Rack").HasColumnType("INTEGER");
                b.Property<int>("Slot").HasColumnType("INTEGER");
                b.Property<string>("ControllerFamily").IsRequired().HasColumnType("TEXT").HasDefaultValue("ControlLogix");
                b.Property<string>("AmsNetId").HasColumnType("TEXT");
                b.Property<int>("DeviceId").HasColumnType("INTEGER");
                b.Property<string>("ServerId").HasColumnType("TEXT");
                b.Property<string>("ResourcePath").HasColumnType("TEXT");
                b.Property<string>("Identifier").HasColumnType("TEXT");
                b.Property<string>("MatterNetworkName").HasColumnType("TEXT");
                b.Property<bool>("UsePlainHttp").HasColumnType("INTEGER");
                b.Property<bool>("AllowUnsecuredSession").HasColumnType("INTEGER");
                b.Property<string>("Username").HasColumnType("TEXT");
                b.Property<string>("Password").HasColumnType("TEXT");
                b.Property<string>("BearerToken").HasColumnType("TEXT");
                b.Property<int>("PollingIntervalMs").HasColumnType("INTEGER");
                b.HasKey("Id");
                b.HasIndex(new[] { "MqttBrokerId" }, "IX_Devices_MqttBrokerId");
                b.HasIndex(new[] { "ModbusRtuLineId", "UnitId" }, "IX_Devices_ModbusRtuLineId_UnitId").IsUnique();
                b.ToTable("Devices", t =>
                    {
                        t.HasCheckConstraint("CK_Devices_MinimumTransactionIntervalMs", "\"MinimumTransactionIntervalMs\" BETWEEN 0 AND 1000");
                        t.HasCheckConstraint("CK_Devices_MqttBroker", "(\"Driver\" = 'Mqtt' AND \"MqttBrokerId\" IS NOT NULL) OR (\"Driver\" <> 'Mqtt' AND \"MqttBrokerId\" IS NULL)");
                        t.HasCheckConstraint("CK_Devices_ModbusRtuLine", "(\"Driver\" = 'ModbusRtu' AND \"ModbusRtuLineId\" IS NOT NULL AND \"UnitId\" BETWEEN 1 AND 247) OR (\"Driver\" <> 'ModbusRtu' AND \"ModbusRtuLineId\" IS NULL)");
                    });
            });

        modelBuilder.Entity("ModbusRtuLines", b =>
            {
                b.Property<Guid>("Id").HasColumnType("TEXT");
                b.HasKey("Id");
                b.ToTable("ModbusRtuLines");
            });

        modelBuilder.Entity("Lab.Desktop.Domain.Components.Communication.Entities.MqttBroker", b =>
            {
                b.Property<Guid>("Id").HasColumnType("TEXT");
                b.HasKey("Id");
                b.ToTable("MqttBrokers");
            });

        modelBuilder.Entity("Lab.Desktop.Domain.Components.Communication.Entities.Device", b =>
            {
                b.HasOne("Lab.Desktop.Domain.Components.Communication.Entities.MqttBroker", null).WithMany().HasForeignKey("MqttBrokerId").HasPrincipalKey("Id").HasConstraintName("FK_Devices_MqttBrokers_MqttBrokerId").OnDelete(DeleteBehavior.Cascade);
                b.HasOne("ModbusRtuLines", null).WithMany().HasForeignKey("ModbusRtuLineId").HasPrincipalKey("Id").HasConstraintName("FK_Devices_ModbusRtuLines_ModbusRtuLineId").OnDelete(DeleteBehavior.Cascade);
            });
    }
}
