using Lab.Desktop.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    public partial class ModbusFramingAndTransmissionMode
        : Migration
    {
        /// <summary>The tables this migration rebuilds, as they stand after it; SQLite rebuilds them from this model.</summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity("ModbusRtuLines", b =>
                {
                    b.Property<Guid>("Id").HasColumnType("TEXT");
                    b.Property<string>("Name").IsRequired().HasColumnType("TEXT");
                    b.Property<string>("SerialPort").IsRequired().HasColumnType("TEXT");
                    b.Property<int>("BaudRate").HasColumnType("INTEGER");
                    b.Property<string>("SerialFormat").IsRequired().HasColumnType("TEXT");
                    b.Property<string>("Mode").IsRequired().HasColumnType("TEXT");
                    b.Property<int>("ResponseTimeoutMs").HasColumnType("INTEGER");
                    b.Property<int>("MinimumTransactionIntervalMs").HasColumnType("INTEGER");
                    b.Property<bool>("Enabled").HasColumnType("INTEGER");
                    b.HasKey("Id");
                    b.HasIndex(new[] { "SerialPort" }, "IX_ModbusRtuLines_SerialPort").IsUnique();
                    b.ToTable("ModbusRtuLines", t =>
                        {
                            t.HasCheckConstraint("CK_ModbusRtuLines_SerialPort", "length(trim(\"SerialPort\")) > 0");
                            t.HasCheckConstraint("CK_ModbusRtuLines_SerialFormat", "\"SerialFormat\" IN ('8N1', '8N2', '8E1', '8E2', '8O1', '8O2', '7E1', '7O1', '7N2')");
                            t.HasCheckConstraint("CK_ModbusRtuLines_ResponseTimeoutMs", "\"ResponseTimeoutMs\" BETWEEN 100 AND 60000");
                            t.HasCheckConstraint("CK_ModbusRtuLines_ModeFormat", "\"Mode\" = 'Ascii' OR \"SerialFormat\" LIKE '8%'");
                            t.HasCheckConstraint("CK_ModbusRtuLines_MinimumTransactionIntervalMs", "\"MinimumTransactionIntervalMs\" BETWEEN 0 AND 1000");
                            t.HasCheckConstraint("CK_ModbusRtuLines_BaudRate", "\"BaudRate\" > 0");
                        });
                });
        }
    }
}
