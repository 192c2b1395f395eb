/*
 * Maps the Device entity onto the "Devices" table for Entity Framework Core. Database check
 * constraints tie each driver kind to its serial line or MQTT broker binding and hold numeric
 * settings within fixed ranges. Most enum settings are stored as member-name strings with database
 * defaults, and sentinels decide when EF leaves a value to that default. Secret properties pass
 * through a shared value converter, and derived properties get no columns. A filtered unique index
 * stops unit ids from clashing on a shared serial line, and deleting a device cascades to its tags
 * and commands.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class DeviceConfiguration : IEntityTypeConfiguration<Device>
{
    public void Configure(EntityTypeBuilder<Device> builder)
    {
        // The constraints below compare "Driver" with nameof(...) names, which match the
        // member-name strings that the DriverKind conversion further down writes. A row that
        // breaks any one of them is rejected by the database on insert or update.
        builder.ToTable("Devices", table =>
        {
            // Each OR branch covers one driver, and ModbusRtu, GenericSerialTcp, Scpi and Omron
            // are excluded from the last branch, so each of these must pass its own branch. For
            // example, a ModbusRtu row with SerialLineId 5 and UnitId 248 fails its branch and is
            // rejected. The generic and SCPI branches compare two truth values: a serial-line
            // transport needs a SerialLineId, and any other transport must leave it NULL. For
            // Omron, byte.MaxValue / 8 is 255 / 8 = 31 in integer division.
            table.HasCheckConstraint(
                "CK_Devices_SerialLine",
                $"(\"Driver\" = '{nameof(DriverKind.ModbusRtu)}' " +
                 "AND \"SerialLineId\" IS NOT NULL " +
                 "AND \"UnitId\" BETWEEN 1 " +
                 "AND 247) " +
                $"OR (\"Driver\" = '{nameof(DriverKind.GenericSerialTcp)}' " +
                 "AND ((\"GenericTransport\" = " +
                 $"'{nameof(GenericTransport.SerialLine)}') " +
                 "= (\"SerialLineId\" IS NOT NULL))) " +
                $"OR (\"Driver\" = '{nameof(DriverKind.Scpi)}' " +
                 "AND ((\"ScpiTransport\" = " +
                 $"'{nameof(ScpiTransport.SerialLine)}') " +
                 "= (\"SerialLineId\" IS NOT NULL))) " +
                // The Omron HostLink shares the multipoint serial line;
                // the per-driver Unit ID is the FINS node (0–31). A TCP
                // controller (SerialLineId NULL) leaves the unit id unchecked.
                $"OR (\"Driver\" = '{nameof(DriverKind.Omron)}' " +
                 $"AND ((\"FinsTransport\" = '{nameof(FinsTransport.HostLink)}') " +
                     "= (\"SerialLineId\" IS NOT NULL)) " +
                 $"AND (\"SerialLineId\" IS NULL OR " +
                 $"\"UnitId\" BETWEEN 0 AND {byte.MaxValue / 8})) " +
                // Every other driver carries no serial line binding.
                $"OR (\"Driver\" NOT IN ('{nameof(DriverKind.ModbusRtu)}', " +
                 $"'{nameof(DriverKind.GenericSerialTcp)}', " +
                 $"'{nameof(DriverKind.Scpi)}', " +
                 $"'{nameof(DriverKind.Omron)}') " +
                 "AND \"SerialLineId\" IS NULL)");
            // A SerialLineId can exist without an MQTT broker, but "MqttBrokerId" is required
            // exactly when the driver is Mqtt. A Modbus row carrying a broker id fails both
            // branches.
            table.HasCheckConstraint(
                "CK_Devices_MqttBroker",
                $"(\"Driver\" = '{nameof(DriverKind.Mqtt)}' " +
                 "AND \"MqttBrokerId\" IS NOT NULL) " +
                $"OR (\"Driver\" <> '{nameof(DriverKind.Mqtt)}' " +
                 "AND \"MqttBrokerId\" IS NULL)");
            // BETWEEN includes both ends, so 0 and 1000 are accepted. The database default of 0
            // lies inside the range.
            table.HasCheckConstraint(
                "CK_Devices_MinimumTransactionIntervalMs",
                "\"MinimumTransactionIntervalMs\" BETWEEN " +
                "0 " +
                "AND 1000");
            // No driver condition applies here, so every row must hold in-range FINS values
            // whatever its driver. A FinsResponseTimeoutMs of 0 is rejected even for a device that
            // is not Omron.
            table.HasCheckConstraint(
                "CK_Devices_Fins",
                "\"FinsNetwork\" BETWEEN " +
                "0 " +
                "AND 127 " +
                "AND \"FinsNode\" BETWEEN " +
                "0 " +
                "AND 254 " +
                "AND \"FinsUnit\" BETWEEN " +
                "0 " +
                "AND 255 " +
                "AND \"FinsSourceNode\" BETWEEN " +
                "0 " +
                "AND 254 " +
                "AND \"FinsResponseTimeoutMs\" BETWEEN " +
                "100 " +
                "AND 60000");
            // This applies to all rows. A timeout of 0 fails here rather than being replaced by
            // the default, because the sentinel below is 2000, not 0.
            table.HasCheckConstraint(
                "CK_Devices_ScpiTimeoutMs",
                "\"ScpiTimeoutMs\" BETWEEN 100 " +
                "AND 60000");
            // SnmpRetries may be 0, meaning no retry, up to 5. The timeout shares the 100–60000 ms
            // range used for FINS and SCPI.
            table.HasCheckConstraint(
                "CK_Devices_Snmp",
                "\"SnmpTimeoutMs\" BETWEEN " +
                "100 " +
                "AND 60000 " +
                "AND \"SnmpRetries\" BETWEEN " +
                "0 " +
                "AND 5");
            // NULL satisfies the first disjunct, so only a set channel is range-checked: 0 and 100
            // are rejected, and 1 and 99 pass.
            table.HasCheckConstraint(
                "CK_Devices_NetDaqBaseChannel",
                "\"NetDaqBaseChannel\" IS NULL OR " +
                "\"NetDaqBaseChannel\" BETWEEN " +
                "1 " +
                "AND 99");
            // Values from 0 to 1000 pass; the default of 1 is configured below.
            table.HasCheckConstraint(
                "CK_Devices_FileHeaderRow",
                "\"FileHeaderRow\" BETWEEN " +
                "0 " +
                "AND 1000");
        });

        builder.HasKey(device => device.Id);
        builder.Property(device => device.Name).IsRequired();
        // A device filed under no folder has no path.
        builder.Property(device => device.FolderPath).IsRequired(false);
        // Optional as their migrations added them: a device of another driver has neither.
        builder.Property(device => device.ScpiVisaResource).IsRequired(false);
        builder.Property(device => device.GenericTerminator).IsRequired(false);
        // Stored under the column name "Driver" as the enum member name. The check constraints
        // build their names with nameof, but the index filter at the end spells 'ModbusRtu' and
        // 'Omron' as literals, so renaming those members would not update that filter.
        builder.Property(device => device.DriverKind)
            .HasColumnName("Driver")
            .HasConversion<string>()
            .IsRequired();
        // No sentinel is set, so the CLR default 0 is omitted on insert and the database supplies
        // 0. The stored result is the same either way.
        builder.Property(device => device.MinimumTransactionIntervalMs)
            .HasDefaultValue(0);
        // With sentinel 3600, an entity value of 3600 is left to the database default, which is
        // also 3600. A value of 0 is written as given, not replaced.
        builder.Property(device => device.LoRaWanSilenceTimeoutSeconds)
            .HasDefaultValue(3600)
            .HasSentinel(3600);
        // For these enum properties, EF leaves a value equal to the property's sentinel (the CLR
        // default unless set otherwise) to the database default. The default is stored as the
        // member name, because of the string conversion. Where the database default is not the
        // enum's first member, the sentinel is that default, so the first member is written as given.
        builder.Property(device => device.ControllerFamily)
            .HasDefaultValue(RockwellControllerFamily.ControlLogix)
            .HasConversion<string>()
            .IsRequired();
        builder.Property(device => device.Framing)
            .HasDefaultValue(ModbusTcpFraming.Mbap)
            .HasConversion<string>()
            .IsRequired();
        builder.Property(device => device.MqttMode)
            .HasDefaultValue(MqttDeviceMode.Plain)
            .HasConversion<string>()
            .IsRequired();
        builder.Property(device => device.GenericTransport)
            .HasDefaultValue(GenericTransport.TcpClient)
            .HasConversion<string>()
            .IsRequired();
        builder.Property(device => device.GenericNotation)
            .HasDefaultValue(GenericNotation.Text)
            .HasConversion<string>()
            .IsRequired();
        builder.Property(device => device.GenericMessageEnd)
            .HasDefaultValue(GenericMessageEnd.Terminator)
            .HasConversion<string>()
            .IsRequired();
        builder.Property(device => device.GenericChecksum)
            .HasDefaultValue(GenericChecksumKind.None)
            .HasConversion<string>()
            .IsRequired();
        builder.Property(device => device.GenericChecksumFormat)
            .HasDefaultValue(GenericChecksumFormat.HexText)
            .HasConversion<string>()
            .IsRequired();
        builder.Property(device => device.GenericChecksumPlacement)
            .HasDefaultValue(GenericChecksumPlacement.BeforeEnd)
            .HasConversion<string>()
            .IsRequired();
        builder.Property(device => device.S7Access)
            .HasDefaultValue(S7Access.ByAddress)
            .HasConversion<string>()
            .IsRequired();
        builder.Property(device => device.OmronProtocol)
            .HasDefaultValue(OmronProtocol.Fins)
            .HasConversion<string>()
            .IsRequired();
        // HostLink here must agree with a non-null SerialLineId under CK_Devices_SerialLine. A Tcp
        // value is left to the database default, which is Tcp as well.
        builder.Property(device => device.FinsTransport)
            .HasDefaultValue(FinsTransport.Tcp)
            .HasSentinel(FinsTransport.Tcp)
            .HasConversion<string>()
            .IsRequired();
        builder.Property(device => device.ScpiTransport)
            .HasDefaultValue(ScpiTransport.Tcp)
            .HasConversion<string>()
            .IsRequired();
        builder.Property(device => device.ScpiTerminator)
            .HasDefaultValue(ScpiTerminator.Lf)
            .HasConversion<string>()
            .IsRequired();
        builder.Property(device => device.ScpiWriteCheck)
            .HasDefaultValue(ScpiWriteCheck.ErrorQueue)
            .HasConversion<string>()
            .IsRequired();
        // The sentinel matches the default, so 2000 is omitted and filled in by the database. Any
        // other value, including 0, is sent unchanged and checked by CK_Devices_ScpiTimeoutMs.
        builder.Property(device => device.ScpiTimeoutMs)
            .HasDefaultValue(2000)
            .HasSentinel(2000);
        builder.Property(device => device.SnmpVersion)
            .HasDefaultValue(SnmpVersion.V2c)
            .HasConversion<string>()
            .IsRequired();
        builder.Property(device => device.SnmpSecurityLevel)
            .HasDefaultValue(SnmpSecurityLevel.NoAuthNoPriv)
            .HasSentinel(SnmpSecurityLevel.NoAuthNoPriv)
            .HasConversion<string>()
            .IsRequired();
        builder.Property(device => device.SnmpAuthProtocol)
            .HasDefaultValue(SnmpAuthProtocol.Sha1)
            .HasConversion<string>()
            .IsRequired();
        builder.Property(device => device.SnmpPrivacyProtocol)
            .HasDefaultValue(SnmpPrivacyProtocol.Aes128)
            .HasConversion<string>()
            .IsRequired();
        // This works like ScpiTimeoutMs: 2000 is left to the database default, and other values go
        // to CK_Devices_Snmp.
        builder.Property(device => device.SnmpTimeoutMs)
            .HasDefaultValue(2000)
            .HasSentinel(2000);
        builder.Property(device => device.NetDaqScanSpeed)
            .HasDefaultValue(NetDaqScanSpeed.Slow)
            .HasConversion<string>()
            .IsRequired();
        builder.Property(device => device.FileDeviceMode)
            .HasDefaultValue(FileDeviceMode.SingleFile)
            .HasConversion<string>()
            .IsRequired();
        builder.Property(device => device.FileFormat)
            .HasDefaultValue(FileContentFormat.Delimited)
            .HasConversion<string>()
            .IsRequired();
        builder.Property(device => device.FileEncoding)
            .HasDefaultValue(FileTextEncoding.Utf8)
            .HasSentinel(FileTextEncoding.Utf8)
            .HasConversion<string>()
            .IsRequired();
        builder.Property(device => device.FileSeparator)
            .HasDefaultValue(FileFieldSeparator.Comma)
            .HasSentinel(FileFieldSeparator.Comma)
            .HasConversion<string>()
            .IsRequired();
        builder.Property(device => device.FileDecimal)
            .HasDefaultValue(FileDecimalSeparator.Automatic)
            .HasConversion<string>()
            .IsRequired();
        builder.Property(device => device.FileLineEnd)
            .HasDefaultValue(FileLineEnd.Automatic)
            .HasConversion<string>()
            .IsRequired();
        // Because the sentinel is 1, a header row of 0 is written as given and passes
        // CK_Devices_FileHeaderRow. Only 1 is left to the database default.
        builder.Property(device => device.FileHeaderRow)
            .HasDefaultValue(1)
            .HasSentinel(1);
        builder.Property(device => device.DatabaseKind)
            .HasDefaultValue(DatabaseKind.SqlServer)
            .HasConversion<string>()
            .IsRequired();
        builder.Property(device => device.DatabaseEncryption)
            .HasDefaultValue(DatabaseEncryption.Verified)
            .HasConversion<string>()
            .IsRequired();

        // The five secret properties share ProtectedSecret.Converter, so the column holds whatever
        // that converter produces rather than the model value itself.
        builder.Property(device => device.Password)
            .HasConversion(ProtectedSecret.Converter);
        builder.Property(device => device.BearerToken)
            .HasConversion(ProtectedSecret.Converter);
        builder.Property(device => device.SnmpCommunity)
            .HasConversion(ProtectedSecret.Converter);
        builder.Property(device => device.SnmpPrivacyPassword)
            .HasConversion(ProtectedSecret.Converter);
        builder.Property(device => device.ServerId)
            .HasConversion(ProtectedSecret.Converter);

        // Computed from Driver: ignored so EF does not persist it.
        builder.Ignore(device => device.DriverInfo);

        // Runtime-derived views over the persisted endpoints: nothing to map.
        builder.Ignore(device => device.AcquirableTags);
        builder.Ignore(device => device.WritableTags);
        builder.Ignore(device => device.DeviceSegment);
        builder.Ignore(device => device.ThingId);
        builder.Ignore(device => device.AssetName);
        builder.Ignore(device => device.BaseUri);
        builder.Ignore(device => device.IsOperationallyEnabled);
        // UsesSerialLine has no column, so the serial-line constraint and the index below test
        // SerialLineId directly.
        builder.Ignore(device => device.UsesSerialLine);
        builder.Ignore(device => device.BrowsedNamespaceUris);

        // The filter limits uniqueness to ModbusRtu and Omron rows. Because Driver is not part of
        // the key, a Modbus RTU device and an Omron device with the same UnitId on the same line
        // also collide.
        builder.HasIndex(device => new { device.SerialLineId, device.UnitId })
            .IsUnique()
            .HasFilter("\"Driver\" IN ('ModbusRtu', 'Omron')");

        // Tags and commands are owned by their device; child delete behaviour
        // is defined from this aggregate root.
        builder.HasMany(device => device.Tags)
            .WithOne(channel => channel.Device)
            .HasForeignKey(channel => channel.DeviceId)
            .OnDelete(DeleteBehavior.Cascade);

        // Cascade is set here as well as in the database. Commands that EF is tracking are removed
        // with their device in the same SaveChanges.
        builder.HasMany(device => device.Commands)
            .WithOne(command => command.Device)
            .HasForeignKey(command => command.DeviceId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
