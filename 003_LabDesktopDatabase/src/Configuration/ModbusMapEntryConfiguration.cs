/*
 * Stores ModbusMapEntry rows. Table checks bound the register and length, allow at most one data
 * source, and limit which entries may be written. A unique index keeps one entry per starting
 * register in each server area. Area, DataType and AlarmValue are saved as text, which the
 * WritableClass check relies on. The listed derived members get no column.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class ModbusMapEntryConfiguration : IEntityTypeConfiguration<ModbusMapEntry>
{
    public void Configure(EntityTypeBuilder<ModbusMapEntry> builder)
    {
        builder.ToTable(
            "ModbusMapEntries",
            table =>
            {
                table.HasCheckConstraint(
                    "CK_ModbusMapEntries_Register",
                    """
                    "Register" BETWEEN 0 AND 65535
                    """);
                table.HasCheckConstraint(
                    "CK_ModbusMapEntries_Length",
                    """
                    "Length" IS NULL OR "Length" BETWEEN 1 AND 65535
                    """);
                // The two clauses together allow at most one of tag, variable and alarm:
                // SourceTagId 4 with SourceVariableId 7 fails the first clause, and variable 7
                // with alarm 2 fails the second.
                table.HasCheckConstraint(
                    "CK_ModbusMapEntries_OneSource",
                    """
                    ("SourceTagId" IS NULL OR ("SourceVariableId" IS NULL AND "SourceAlarmId" IS NULL)) AND ("SourceVariableId" IS NULL OR "SourceAlarmId" IS NULL)
                    """);
                table.HasCheckConstraint(
                    "CK_ModbusMapEntries_AlarmReadOnly",
                    """
                    "Writable" = 0 OR "SourceAlarmId" IS NULL
                    """);
                // This compares Area against enum names, so it works only because Area is
                // converted to a string below.
                table.HasCheckConstraint(
                    "CK_ModbusMapEntries_WritableClass",
                    """
                    "Writable" = 0 OR "Area" IN ('HoldingRegister', 'Coil')
                    """);
            });

        builder.HasKey(entry => entry.Id);

        builder.Property(entry => entry.Area)
            .HasConversion<string>()
            .IsRequired();

        builder.Property(entry => entry.DataType)
            .HasConversion<string>()
            .IsRequired();

        builder.Property(entry => entry.AlarmValue)
            .HasConversion<string>()
            .IsRequired();

        // Uniqueness covers the first register only: on one server, a second HoldingRegister entry
        // at register 10 is rejected, but one at 11 is accepted.
        builder.HasIndex(entry => new { entry.ServerId, entry.Area, entry.Register })
            .IsUnique();

        builder.Ignore(entry => entry.Registers);
        builder.Ignore(entry => entry.LastRegister);
        builder.Ignore(entry => entry.HasSource);
        builder.Ignore(entry => entry.SourceKind);
        builder.Ignore(entry => entry.ByteOrderApplies);
        builder.Ignore(entry => entry.WordOrderApplies);
        builder.Ignore(entry => entry.LengthApplies);
        builder.Ignore(entry => entry.Place);
    }
}
