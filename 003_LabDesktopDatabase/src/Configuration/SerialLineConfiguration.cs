/*
 * Maps SerialLine to the SerialLines table for EF Core, with database check constraints on its
 * columns, a unique port index and text conversions for the driver kind, format and mode. The
 * constraints compare stored text, so they depend on those conversions writing the exact names
 * they list.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

/// <summary>
/// Maps a shared serial line with the rules its migrations gave the table: one line per port,
/// the drivers that may use a line, and the formats a line may carry.
/// </summary>
public sealed class SerialLineConfiguration : IEntityTypeConfiguration<SerialLine>
{
    public void Configure(EntityTypeBuilder<SerialLine> builder)
    {
        builder.ToTable("SerialLines", table =>
        {
            table.HasCheckConstraint("CK_SerialLines_BaudRate", "\"BaudRate\" > 0");
            // The listed names must match the DriverKind member names the string conversion
            // writes, so renaming a member makes inserts fail.
            table.HasCheckConstraint("CK_SerialLines_Driver",
                "\"Driver\" IN ('ModbusRtu', 'GenericSerialTcp', 'Scpi', 'Omron')");
            table.HasCheckConstraint("CK_SerialLines_MinimumTransactionIntervalMs",
                "\"MinimumTransactionIntervalMs\" BETWEEN 0 AND 1000");
            // A ModbusRtu line must use Ascii mode or an 8-data-bit format; for example, ModbusRtu
            // with a non-Ascii mode and 7E1 is rejected.
            table.HasCheckConstraint("CK_SerialLines_ModeFormat",
                "\"Driver\" <> 'ModbusRtu' OR \"Mode\" = 'Ascii' OR \"SerialFormat\" LIKE '8%'");
            table.HasCheckConstraint("CK_SerialLines_ResponseTimeoutMs",
                "\"ResponseTimeoutMs\" BETWEEN 100 AND 60000");
            table.HasCheckConstraint("CK_SerialLines_SerialFormat",
                "\"SerialFormat\" IN ('8N1', '8N2', '8E1', '8E2', '8O1', '8O2', '7E1', '7O1', '7N2', '7E2')");
            table.HasCheckConstraint("CK_SerialLines_SerialPort", "length(trim(\"SerialPort\")) > 0");
        });
        builder.HasKey(line => line.Id);
        builder.Property(line => line.Name).IsRequired();
        // With a sentinel of -1, every real kind, including the enum's zero value, is written as
        // given, and the database default applies only to -1.
        builder.Property(line => line.DriverKind)
            .HasColumnName("Driver")
            .HasConversion<string>()
            .HasDefaultValue(DriverKind.ModbusRtu)
            .HasSentinel((DriverKind)(-1));
        builder.Property(line => line.SerialPort).IsRequired();
        builder.HasIndex(line => line.SerialPort).IsUnique();
        // The format is kept as its code, such as 8N1.
        builder.Property(line => line.SerialFormat)
            .HasConversion(format => format.ToString(), code => SerialLineFormat.Parse(code))
            .IsRequired();
        builder.Property(line => line.Mode).HasConversion<string>();
    }
}
