/*
 * EF Core migration that adds SCPI driver support to the configuration schema by adding SCPI
 * columns to Tags and Devices and widening the driver check constraints to accept 'Scpi'. Up first
 * drops the two existing constraints, then adds the columns, then re-creates the constraints. The
 * new Devices constraint reads ScpiTransport, so it can only be created after that column exists.
 * Down deletes the Scpi rows first, so the narrower constraints it restores at the end still hold
 * for the data that is left.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20261002094055_ScpiDriver")]
    public partial class ScpiDriver : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A check constraint is not changed in place here; it is dropped now and re-added
            // after the columns, with 'Scpi' in its list.
            migrationBuilder.DropCheckConstraint(
                name: "CK_SerialLines_Driver",
                table: "SerialLines");

            migrationBuilder.DropCheckConstraint(
                name: "CK_Devices_SerialLine",
                table: "Devices");

            migrationBuilder.AddColumn<int>(
                name: "ScpiField",
                table: "Tags",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ScpiWriteCommand",
                table: "Tags",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ScpiSetupCommands",
                table: "Devices",
                type: "TEXT",
                nullable: true);

            // The column is NOT NULL, so existing Devices rows need a value; each of them gets
            // "Lf".
            migrationBuilder.AddColumn<string>(
                name: "ScpiTerminator",
                table: "Devices",
                type: "TEXT",
                nullable: false,
                defaultValue: "Lf");

            // The default of 2000 lies inside the 100–60000 range added below, so existing rows
            // satisfy CK_Devices_ScpiTimeoutMs.
            migrationBuilder.AddColumn<int>(
                name: "ScpiTimeoutMs",
                table: "Devices",
                type: "INTEGER",
                nullable: false,
                defaultValue: 2000);

            // Existing rows get "Tcp", so ScpiTransport is never 'SerialLine' for them; they are
            // not Scpi devices, so the Scpi branch of CK_Devices_SerialLine does not apply to
            // them.
            migrationBuilder.AddColumn<string>(
                name: "ScpiTransport",
                table: "Devices",
                type: "TEXT",
                nullable: false,
                defaultValue: "Tcp");

            migrationBuilder.AddColumn<string>(
                name: "ScpiVisaResource",
                table: "Devices",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ScpiWriteCheck",
                table: "Devices",
                type: "TEXT",
                nullable: false,
                defaultValue: "ErrorQueue");

            migrationBuilder.AddCheckConstraint(
                name: "CK_SerialLines_Driver",
                table: "SerialLines",
                sql: "\"Driver\" IN ('ModbusRtu', 'GenericSerialTcp', 'Scpi')");

            migrationBuilder.AddCheckConstraint(
                name: "CK_Devices_ScpiTimeoutMs",
                table: "Devices",
                sql: "\"ScpiTimeoutMs\" BETWEEN 100 AND 60000");

            // The Scpi branch compares two booleans, so a serial line is required exactly when the
            // transport is 'SerialLine'. For example, a Scpi device with transport 'Tcp' and
            // SerialLineId 5 gives false = true, and the row is rejected. Any driver outside the
            // three listed must have a null SerialLineId.
            migrationBuilder.AddCheckConstraint(
                name: "CK_Devices_SerialLine",
                table: "Devices",
                sql: "(\"Driver\" = 'ModbusRtu' AND \"SerialLineId\" IS NOT NULL AND \"UnitId\" BETWEEN 1 AND 247) OR (\"Driver\" = 'GenericSerialTcp' AND ((\"GenericTransport\" = 'SerialLine') = (\"SerialLineId\" IS NOT NULL))) OR (\"Driver\" = 'Scpi' AND ((\"ScpiTransport\" = 'SerialLine') = (\"SerialLineId\" IS NOT NULL))) OR (\"Driver\" NOT IN ('ModbusRtu', 'GenericSerialTcp', 'Scpi') AND \"SerialLineId\" IS NULL)");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraints re-added below no longer accept 'Scpi', so these rows are deleted
            // first; this data is not restored by running Up again.
            migrationBuilder.Sql("DELETE FROM \"Devices\" WHERE \"Driver\" = 'Scpi';");
            migrationBuilder.Sql("DELETE FROM \"SerialLines\" WHERE \"Driver\" = 'Scpi';");

            // All three constraints go before the columns, because CK_Devices_ScpiTimeoutMs and
            // CK_Devices_SerialLine refer to columns that are dropped below.
            migrationBuilder.DropCheckConstraint(
                name: "CK_SerialLines_Driver",
                table: "SerialLines");

            migrationBuilder.DropCheckConstraint(
                name: "CK_Devices_ScpiTimeoutMs",
                table: "Devices");

            migrationBuilder.DropCheckConstraint(
                name: "CK_Devices_SerialLine",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "ScpiField",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "ScpiWriteCommand",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "ScpiSetupCommands",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "ScpiTerminator",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "ScpiTimeoutMs",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "ScpiTransport",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "ScpiVisaResource",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "ScpiWriteCheck",
                table: "Devices");

            // Restores the driver list without 'Scpi'; this succeeds only because the Scpi rows
            // were deleted above.
            migrationBuilder.AddCheckConstraint(
                name: "CK_SerialLines_Driver",
                table: "SerialLines",
                sql: "\"Driver\" IN ('ModbusRtu', 'GenericSerialTcp')");

            // Same rule as in Up, but with the Scpi branch removed and 'Scpi' dropped from the NOT
            // IN list.
            migrationBuilder.AddCheckConstraint(
                name: "CK_Devices_SerialLine",
                table: "Devices",
                sql: "(\"Driver\" = 'ModbusRtu' AND \"SerialLineId\" IS NOT NULL AND \"UnitId\" BETWEEN 1 AND 247) OR (\"Driver\" = 'GenericSerialTcp' AND ((\"GenericTransport\" = 'SerialLine') = (\"SerialLineId\" IS NOT NULL))) OR (\"Driver\" NOT IN ('ModbusRtu', 'GenericSerialTcp') AND \"SerialLineId\" IS NULL)");
        }
    }
}
