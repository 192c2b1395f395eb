/*
 * Adds a transmission mode to Modbus serial lines and a framing choice to devices, and widens the
 * allowed serial formats. Up drops the old format check, adds both columns, then adds a rule tying
 * 7-bit formats to ASCII mode. Down undoes these steps in mirror order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20261002044656_ModbusFramingAndTransmissionMode")]
    public partial class ModbusFramingAndTransmissionMode : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The format check is dropped here so it can be re-added under the same name with the
            // wider list.
            migrationBuilder.DropCheckConstraint("CK_ModbusRtuLines_SerialFormat", "ModbusRtuLines");

            // Existing rows get "Rtu", which still passes ModeFormat because the old check allowed
            // only formats starting with 8.
            migrationBuilder.AddColumn<string>(
                name: "Mode",
                table: "ModbusRtuLines",
                type: "TEXT",
                nullable: false,
                defaultValue: "Rtu");

            migrationBuilder.AddColumn<string>(
                name: "Framing",
                table: "Devices",
                type: "TEXT",
                nullable: false,
                defaultValue: "Mbap");

            // Example: Mode 'Rtu' with '7E1' is rejected, while 'Ascii' with '7E1' passes.
            migrationBuilder.AddCheckConstraint(
                name: "CK_ModbusRtuLines_ModeFormat",
                table: "ModbusRtuLines",
                sql: "\"Mode\" = 'Ascii' OR \"SerialFormat\" LIKE '8%'");

            migrationBuilder.AddCheckConstraint(
                name: "CK_ModbusRtuLines_SerialFormat",
                table: "ModbusRtuLines",
                sql: "\"SerialFormat\" IN ('8N1', '8N2', '8E1', '8E2', '8O1', '8O2', '7E1', '7O1', '7N2')");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // ModeFormat refers to Mode, so it is dropped before that column.
            migrationBuilder.DropCheckConstraint("CK_ModbusRtuLines_ModeFormat", "ModbusRtuLines");
            migrationBuilder.DropCheckConstraint("CK_ModbusRtuLines_SerialFormat", "ModbusRtuLines");

            migrationBuilder.DropColumn(
                name: "Mode",
                table: "ModbusRtuLines");

            migrationBuilder.DropColumn(
                name: "Framing",
                table: "Devices");

            // Any row still holding a 7-bit format fails this narrower check.
            migrationBuilder.AddCheckConstraint(
                name: "CK_ModbusRtuLines_SerialFormat",
                table: "ModbusRtuLines",
                sql: "\"SerialFormat\" IN ('8N1', '8N2', '8E1', '8E2', '8O1', '8O2')");
        }
    }
}
