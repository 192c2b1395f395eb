using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations;

partial class OmronHostLink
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
                b.Property<Guid?>("SerialLineId").HasColumnType("TEXT");
                b.Property<string>("GenericTransport").IsRequired().HasColumnType("TEXT").HasDefaultValue("TcpClient");
                b.Property<string>("GenericNotation").IsRequired().HasColumnType("TEXT").HasDefaultValue("Text");
                b.Property<string>("GenericMessageEnd").IsRequired().HasColumnType("TEXT").HasDefaultValue("Terminator");
                b.Property<string>("GenericStartMarker").HasColumnType("TEXT");
                b.Property<string>("GenericTerminator").HasColumnType("TEXT");
                b.Property<int>("GenericMessageLength").HasColumnType("INTEGER");
                b.Property<int>("GenericSilenceGapMs").HasColumnType("INTEGER");
                b.Property<int>("GenericResponseTimeoutMs").HasColumnType("INTEGER");
                b.Property<string>("GenericChecksum").IsRequired().HasColumnType("TEXT").HasDefaultValue("None");
                b.Property<string>("GenericChecksumFormat").IsRequired().HasColumnType("TEXT").HasDefaultValue("HexText");
                b.Property<string>("GenericChecksumPlacement").IsRequired().HasColumnType("TEXT").HasDefaultValue("BeforeEnd");
                b.Property<int>("GenericChecksumSkipFirst").HasColumnType("INTEGER");
                b.Property<int>("GenericChecksumSkipLast").HasColumnType("INTEGER");
                b.Property<int>("GenericSilenceTimeoutSeconds").HasColumnType("INTEGER");
                b.Property<Guid?>("MqttBrokerId").HasColumnType("TEXT");
                b.Property<string>("MqttMode").IsRequired().HasColumnType("TEXT").HasDefaultValue("Plain");
                b.Property<int>("MqttSilenceTimeoutSeconds").HasColumnType("INTEGER");
                b.Property<string>("SparkplugGroupId").HasColumnType("TEXT");
                b.Property<string>("SparkplugEdgeNodeId").HasColumnType("TEXT");
                b.Property<string>("SparkplugDeviceId").HasColumnType("TEXT");
                b.Property<int>("Rack").HasColumnType("INTEGER");
                b.Property<int>("Slot").HasColumnType("INTEGER");
                b.Property<string>("ControllerFamily").IsRequired().HasColumnType("TEXT").HasDefaultValue("ControlLogix");
                b.Property<string>("OmronProtocol").IsRequired().HasColumnType("TEXT").HasDefaultValue("Fins");
                b.Property<string>("FinsTransport").IsRequired().HasColumnType("TEXT").HasDefaultValue("Tcp");
                b.Property<int>("FinsNetwork").HasColumnType("INTEGER");
                b.Property<int>("FinsNode").HasColumnType("INTEGER");
                b.Property<int>("FinsUnit").HasColumnType("INTEGER");
                b.Property<int>("FinsSourceNode").HasColumnType("INTEGER");
                b.Property<int>("FinsResponseTimeoutMs").HasColumnType("INTEGER");
                b.Property<string>("ScpiTransport").IsRequired().HasColumnType("TEXT").HasDefaultValue("Tcp");
                b.Property<string>("ScpiVisaResource").HasColumnType("TEXT");
                b.Property<string>("ScpiTerminator").IsRequired().HasColumnType("TEXT").HasDefaultValue("Lf");
                b.Property<int>("ScpiTimeoutMs").HasColumnType("INTEGER").HasDefaultValue(2000);
                b.Property<string>("ScpiSetupCommands").HasColumnType("TEXT");
                b.Property<string>("ScpiWriteCheck").IsRequired().HasColumnType("TEXT").HasDefaultValue("ErrorQueue");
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
                b.Property<int>("FileHeaderRow").HasColumnType("INTEGER").HasDefaultValue(1);
                b.Property<string>("DatabaseKind").IsRequired().HasColumnType("TEXT").HasDefaultValue("SqlServer");
                b.Property<string>("DatabaseName").HasColumnType("TEXT");
                b.Property<string>("DatabaseInstance").HasColumnType("TEXT");
                b.Property<bool>("DatabaseWindowsSignIn").HasColumnType("INTEGER");
                b.Property<string>("DatabaseEncryption").IsRequired().HasColumnType("TEXT").HasDefaultValue("Verified");
                b.Property<string>("DatabaseFile").HasColumnType("TEXT");
                b.Property<string>("DatabaseOdbc").HasColumnType("TEXT");
                b.Property<string>("FileFolder").HasColumnType("TEXT");
                b.Property<string>("FileName").HasColumnType("TEXT");
                b.Property<string>("FileDeviceMode").IsRequired().HasColumnType("TEXT").HasDefaultValue("SingleFile");
                b.Property<string>("FileFormat").IsRequired().HasColumnType("TEXT").HasDefaultValue("Delimited");
                b.Property<string>("FileEncoding").IsRequired().HasColumnType("TEXT").HasDefaultValue("Utf8");
                b.Property<string>("FileSeparator").IsRequired().HasColumnType("TEXT").HasDefaultValue("Comma");
                b.Property<string>("FileDecimal").IsRequired().HasColumnType("TEXT").HasDefaultValue("Automatic");
                b.Property<bool>("FileWrites").HasColumnType("INTEGER");
                b.Property<string>("FileHeaderText").HasColumnType("TEXT");
                b.Property<string>("FileLineEnd").IsRequired().HasColumnType("TEXT").HasDefaultValue("Automatic");
                b.Property<string>("DaqmxDeviceName").HasColumnType("TEXT");
                b.Property<int>("PollingIntervalMs").HasColumnType("INTEGER");
                b.Property<string>("SnmpVersion").IsRequired().HasColumnType("TEXT").HasDefaultValue("V2c");
                b.Property<string>("SnmpCommunity").HasColumnType("TEXT");
                b.Property<string>("SnmpSecurityLevel").IsRequired().HasColumnType("TEXT").HasDefaultValue("NoAuthNoPriv");
                b.Property<string>("SnmpAuthProtocol").IsRequired().HasColumnType("TEXT").HasDefaultValue("Sha1");
                b.Property<string>("SnmpPrivacyProtocol").IsRequired().HasColumnType("TEXT").HasDefaultValue("Aes128");
                b.Property<string>("SnmpPrivacyPassword").HasColumnType("TEXT");
                b.Property<int>("SnmpTimeoutMs").HasColumnType("INTEGER").HasDefaultValue(2000);
                b.Property<int>("SnmpRetries").HasColumnType("INTEGER");
                b.HasKey("Id");
                b.HasIndex(new[] { "MqttBrokerId" }, "IX_Devices_MqttBrokerId");
                b.HasIndex(new[] { "SerialLineId", "UnitId" }, "IX_Devices_SerialLineId_UnitId").IsUnique().HasFilter("\"Driver\" IN ('ModbusRtu', 'Omron')");
                b.ToTable("Devices", t =>
                    {
                        t.HasCheckConstraint("CK_Devices_FileHeaderRow", "\"FileHeaderRow\" BETWEEN 0 AND 1000");
                        t.HasCheckConstraint("CK_Devices_Fins", "\"FinsNetwork\" BETWEEN 0 AND 127 AND \"FinsNode\" BETWEEN 0 AND 254 AND \"FinsUnit\" BETWEEN 0 AND 255 AND \"FinsSourceNode\" BETWEEN 0 AND 254 AND \"FinsResponseTimeoutMs\" BETWEEN 100 AND 60000");
                        t.HasCheckConstraint("CK_Devices_MinimumTransactionIntervalMs", "\"MinimumTransactionIntervalMs\" BETWEEN 0 AND 1000");
                        t.HasCheckConstraint("CK_Devices_MqttBroker", "(\"Driver\" = 'Mqtt' AND \"MqttBrokerId\" IS NOT NULL) OR (\"Driver\" <> 'Mqtt' AND \"MqttBrokerId\" IS NULL)");
                        t.HasCheckConstraint("CK_Devices_ScpiTimeoutMs", "\"ScpiTimeoutMs\" BETWEEN 100 AND 60000");
                        t.HasCheckConstraint("CK_Devices_SerialLine", "(\"Driver\" = 'ModbusRtu' AND \"SerialLineId\" IS NOT NULL AND \"UnitId\" BETWEEN 1 AND 247) OR (\"Driver\" = 'GenericSerialTcp' AND ((\"GenericTransport\" = 'SerialLine') = (\"SerialLineId\" IS NOT NULL))) OR (\"Driver\" = 'Scpi' AND ((\"ScpiTransport\" = 'SerialLine') = (\"SerialLineId\" IS NOT NULL))) OR (\"Driver\" = 'Omron' AND ((\"FinsTransport\" = 'HostLink') = (\"SerialLineId\" IS NOT NULL)) AND (\"SerialLineId\" IS NULL OR \"UnitId\" BETWEEN 0 AND 31)) OR (\"Driver\" NOT IN ('ModbusRtu', 'GenericSerialTcp', 'Scpi', 'Omron') AND \"SerialLineId\" IS NULL)");
                        t.HasCheckConstraint("CK_Devices_Snmp", "\"SnmpTimeoutMs\" BETWEEN 100 AND 60000 AND \"SnmpRetries\" BETWEEN 0 AND 5");
                    });
            });

        modelBuilder.Entity("Lab.Desktop.Domain.Components.Communication.Entities.SerialLine", b =>
            {
                b.Property<Guid>("Id").HasColumnType("TEXT");
                b.Property<string>("Name").IsRequired().HasColumnType("TEXT");
                b.Property<string>("Driver").IsRequired().HasColumnType("TEXT").HasDefaultValue("ModbusRtu");
                b.Property<string>("SerialPort").IsRequired().HasColumnType("TEXT");
                b.Property<int>("BaudRate").HasColumnType("INTEGER");
                b.Property<string>("SerialFormat").IsRequired().HasColumnType("TEXT");
                b.Property<string>("Mode").IsRequired().HasColumnType("TEXT");
                b.Property<int>("ResponseTimeoutMs").HasColumnType("INTEGER");
                b.Property<int>("MinimumTransactionIntervalMs").HasColumnType("INTEGER");
                b.Property<bool>("Enabled").HasColumnType("INTEGER");
                b.HasKey("Id");
                b.HasIndex(new[] { "SerialPort" }, "IX_SerialLines_SerialPort").IsUnique();
                b.ToTable("SerialLines", t =>
                    {
                        t.HasCheckConstraint("CK_SerialLines_BaudRate", "\"BaudRate\" > 0");
                        t.HasCheckConstraint("CK_SerialLines_Driver", "\"Driver\" IN ('ModbusRtu', 'GenericSerialTcp', 'Scpi', 'Omron')");
                        t.HasCheckConstraint("CK_SerialLines_MinimumTransactionIntervalMs", "\"MinimumTransactionIntervalMs\" BETWEEN 0 AND 1000");
                        t.HasCheckConstraint("CK_SerialLines_ModeFormat", "\"Driver\" <> 'ModbusRtu' OR \"Mode\" = 'Ascii' OR \"SerialFormat\" LIKE '8%'");
                        t.HasCheckConstraint("CK_SerialLines_ResponseTimeoutMs", "\"ResponseTimeoutMs\" BETWEEN 100 AND 60000");
                        t.HasCheckConstraint("CK_SerialLines_SerialFormat", "\"SerialFormat\" IN ('8N1', '8N2', '8E1', '8E2', '8O1', '8O2', '7E1', '7O1', '7N2', '7E2')");
                        t.HasCheckConstraint("CK_SerialLines_SerialPort", "length(trim(\"SerialPort\")) > 0");
                    });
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
                b.HasOne("Lab.Desktop.Domain.Components.Communication.Entities.SerialLine", null).WithMany().HasForeignKey("SerialLineId").HasPrincipalKey("Id").HasConstraintName("FK_Devices_SerialLines_SerialLineId").OnDelete(DeleteBehavior.NoAction);
            });
    }
}
