using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations;

partial class OpcUaServedList
{
    /// <summary>The tables this migration rebuilds, as they stand after it; SQLite rebuilds them from this model.</summary>
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity("Lab.Desktop.Domain.Components.Communication.Entities.ModbusMapEntry", b =>
            {
                b.Property<Guid>("Id").HasColumnType("TEXT");
                b.Property<Guid>("ServerId").HasColumnType("TEXT");
                b.Property<string>("Area").IsRequired().HasColumnType("TEXT");
                b.Property<int>("Register").HasColumnType("INTEGER");
                b.Property<string>("DataType").IsRequired().HasColumnType("TEXT");
                b.Property<bool>("MostSignificantByte").HasColumnType("INTEGER");
                b.Property<bool>("MostSignificantWord").HasColumnType("INTEGER");
                b.Property<int?>("Length").HasColumnType("INTEGER");
                b.Property<bool>("Writable").HasColumnType("INTEGER");
                b.Property<Guid?>("SourceTagId").HasColumnType("TEXT");
                b.Property<Guid?>("SourceVariableId").HasColumnType("TEXT");
                b.Property<Guid?>("SourceAlarmId").HasColumnType("TEXT");
                b.Property<string>("AlarmValue").IsRequired().HasColumnType("TEXT");
                b.HasKey("Id");
                b.HasIndex(new[] { "ServerId", "Area", "Register" }, "IX_ModbusMapEntries_ServerId_Area_Register").IsUnique();
                b.ToTable("ModbusMapEntries", t =>
                    {
                        t.HasCheckConstraint("CK_ModbusMapEntries_AlarmReadOnly", "\"Writable\" = 0 OR \"SourceAlarmId\" IS NULL");
                        t.HasCheckConstraint("CK_ModbusMapEntries_Length", "\"Length\" IS NULL OR \"Length\" BETWEEN 1 AND 65535");
                        t.HasCheckConstraint("CK_ModbusMapEntries_OneSource", "(\"SourceTagId\" IS NULL OR (\"SourceVariableId\" IS NULL AND \"SourceAlarmId\" IS NULL)) AND (\"SourceVariableId\" IS NULL OR \"SourceAlarmId\" IS NULL)");
                        t.HasCheckConstraint("CK_ModbusMapEntries_Register", "\"Register\" BETWEEN 0 AND 65535");
                        t.HasCheckConstraint("CK_ModbusMapEntries_WritableClass", "\"Writable\" = 0 OR \"Area\" IN ('HoldingRegister', 'Coil')");
                    });
            });

        modelBuilder.Entity("Lab.Desktop.Domain.Components.Communication.Entities.ModbusServer", b =>
            {
                b.Property<Guid>("Id").HasColumnType("TEXT");
                b.HasKey("Id");
                b.ToTable("ModbusServers");
            });

        modelBuilder.Entity("Lab.Desktop.Domain.Components.Communication.Entities.ModbusMapEntry", b =>
            {
                b.HasOne("Lab.Desktop.Domain.Components.Communication.Entities.ModbusServer", null).WithMany().HasForeignKey("ServerId").HasPrincipalKey("Id").HasConstraintName("FK_ModbusMapEntries_ModbusServers_ServerId").OnDelete(DeleteBehavior.Cascade).IsRequired();
            });
    }
}
