/*
 * EF Core migration that widens the configuration database's serial-line rules so an Omron driver
 * can use a shared serial line, and restores the narrower rules on rollback. Up and Down follow
 * the same order: they drop the two SerialLines checks, the Devices unique index and the Devices
 * check, then recreate each under its old name with new SQL. Each drop must run before its re-add
 * because the names are reused.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace Lab.Desktop.Database.Migrations
{
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20261005050841_OmronHostLink")]
    /// <inheritdoc />
    public partial class OmronHostLink : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropCheckConstraint(name: "CK_SerialLines_Driver", table: "SerialLines");
            migrationBuilder.DropCheckConstraint(name: "CK_SerialLines_SerialFormat", table: "SerialLines");
            // The index is dropped and recreated only to change its filter; its columns and
            // uniqueness stay the same.
            migrationBuilder.DropIndex(name: "IX_Devices_SerialLineId_UnitId", table: "Devices");
            migrationBuilder.DropCheckConstraint(name: "CK_Devices_SerialLine", table: "Devices");
            migrationBuilder.AddCheckConstraint(name: "CK_SerialLines_Driver", table: "SerialLines", sql: "\"Driver\" IN ('ModbusRtu', 'GenericSerialTcp', 'Scpi', 'Omron')");
            // Compared with Down, the only new format is 7E2.
            migrationBuilder.AddCheckConstraint(name: "CK_SerialLines_SerialFormat", table: "SerialLines", sql: "\"SerialFormat\" IN ('8N1', '8N2', '8E1', '8E2', '8O1', '8O2', '7E1', '7O1', '7N2', '7E2')");
            migrationBuilder.CreateIndex(name: "IX_Devices_SerialLineId_UnitId", table: "Devices", columns: new[] { "SerialLineId", "UnitId" }, unique: true, filter: "\"Driver\" IN ('ModbusRtu', 'Omron')");
            // Under the Omron branch, FinsTransport 'HostLink' must match a non-null SerialLineId,
            // and a line-attached Omron device needs UnitId 0–31. For example, SerialLineId 3 with
            // UnitId 40 fails. Drivers outside the four listed must have a null SerialLineId.
            migrationBuilder.AddCheckConstraint(name: "CK_Devices_SerialLine", table: "Devices", sql: "(\"Driver\" = 'ModbusRtu' AND \"SerialLineId\" IS NOT NULL AND \"UnitId\" BETWEEN 1 AND 247) OR (\"Driver\" = 'GenericSerialTcp' AND ((\"GenericTransport\" = 'SerialLine') = (\"SerialLineId\" IS NOT NULL))) OR (\"Driver\" = 'Scpi' AND ((\"ScpiTransport\" = 'SerialLine') = (\"SerialLineId\" IS NOT NULL))) OR (\"Driver\" = 'Omron' AND ((\"FinsTransport\" = 'HostLink') = (\"SerialLineId\" IS NOT NULL)) AND (\"SerialLineId\" IS NULL OR \"UnitId\" BETWEEN 0 AND 31)) OR (\"Driver\" NOT IN ('ModbusRtu', 'GenericSerialTcp', 'Scpi', 'Omron') AND \"SerialLineId\" IS NULL)");
        }
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropCheckConstraint(name: "CK_SerialLines_Driver", table: "SerialLines");
            migrationBuilder.DropCheckConstraint(name: "CK_SerialLines_SerialFormat", table: "SerialLines");
            migrationBuilder.DropIndex(name: "IX_Devices_SerialLineId_UnitId", table: "Devices");
            migrationBuilder.DropCheckConstraint(name: "CK_Devices_SerialLine", table: "Devices");
            // Rollback removes Omron from the allowed drivers again.
            migrationBuilder.AddCheckConstraint(name: "CK_SerialLines_Driver", table: "SerialLines", sql: "\"Driver\" IN ('ModbusRtu', 'GenericSerialTcp', 'Scpi')");
            migrationBuilder.AddCheckConstraint(name: "CK_SerialLines_SerialFormat", table: "SerialLines", sql: "\"SerialFormat\" IN ('8N1', '8N2', '8E1', '8E2', '8O1', '8O2', '7E1', '7O1', '7N2')");
            migrationBuilder.CreateIndex(name: "IX_Devices_SerialLineId_UnitId", table: "Devices", columns: new[] { "SerialLineId", "UnitId" }, unique: true, filter: "\"Driver\" = 'ModbusRtu'");
            // Compared with Up, this check has no Omron branch, so Omron falls under the rule
            // requiring a null SerialLineId.
            migrationBuilder.AddCheckConstraint(name: "CK_Devices_SerialLine", table: "Devices", sql: "(\"Driver\" = 'ModbusRtu' AND \"SerialLineId\" IS NOT NULL AND \"UnitId\" BETWEEN 1 AND 247) OR (\"Driver\" = 'GenericSerialTcp' AND ((\"GenericTransport\" = 'SerialLine') = (\"SerialLineId\" IS NOT NULL))) OR (\"Driver\" = 'Scpi' AND ((\"ScpiTransport\" = 'SerialLine') = (\"SerialLineId\" IS NOT NULL))) OR (\"Driver\" NOT IN ('ModbusRtu', 'GenericSerialTcp', 'Scpi') AND \"SerialLineId\" IS NULL)");
        }
    }
}
