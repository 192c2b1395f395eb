/*
 * Reshapes the configuration database so the serial line table can serve more than one driver, and
 * so devices and tags can store settings for a generic serial/TCP driver. Up drops the foreign
 * key, indexes and check constraints that refer to the old table and column names. It then renames
 * the table and the device column, adds a Driver column and the new setting columns, and rebuilds
 * the constraints under the new names with rules that depend on the driver. Down first deletes
 * rows that only the new driver can produce, then undoes each step in reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations;

[DbContext(typeof(ConfigDbContext))]
[Migration("20261002073110_GenericSerialTcpDriver")]
public partial class GenericSerialTcpDriver : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The foreign key names ModbusRtuLines and ModbusRtuLineId, so it is dropped before the
        // rename and added again at the end against SerialLines.SerialLineId.
        migrationBuilder.DropForeignKey(
            name: "FK_Devices_ModbusRtuLines_ModbusRtuLineId",
            table: "Devices");

        // This index is rebuilt further down on the renamed column, this time with a filter on
        // Driver.
        migrationBuilder.DropIndex(
            name: "IX_Devices_ModbusRtuLineId_UnitId",
            table: "Devices");

        // The old device check names ModbusRtuLineId; CK_Devices_SerialLine replaces it after the
        // rename.
        migrationBuilder.DropCheckConstraint(
            name: "CK_Devices_ModbusRtuLine",
            table: "Devices");

        // The index and the six line-table checks dropped from here on return under SerialLines
        // names with the same rules. The one exception is ModeFormat, which gains a clause on
        // Driver.
        migrationBuilder.DropIndex(
            name: "IX_ModbusRtuLines_SerialPort",
            table: "ModbusRtuLines");

        migrationBuilder.DropCheckConstraint(
            name: "CK_ModbusRtuLines_BaudRate",
            table: "ModbusRtuLines");

        migrationBuilder.DropCheckConstraint(
            name: "CK_ModbusRtuLines_MinimumTransactionIntervalMs",
            table: "ModbusRtuLines");

        migrationBuilder.DropCheckConstraint(
            name: "CK_ModbusRtuLines_ModeFormat",
            table: "ModbusRtuLines");

        migrationBuilder.DropCheckConstraint(
            name: "CK_ModbusRtuLines_ResponseTimeoutMs",
            table: "ModbusRtuLines");

        migrationBuilder.DropCheckConstraint(
            name: "CK_ModbusRtuLines_SerialFormat",
            table: "ModbusRtuLines");

        migrationBuilder.DropCheckConstraint(
            name: "CK_ModbusRtuLines_SerialPort",
            table: "ModbusRtuLines");

        // Renaming keeps the existing rows and their Id values, so devices still point to the same
        // lines once their column is renamed.
        migrationBuilder.RenameTable(
            name: "ModbusRtuLines",
            newName: "SerialLines");

        migrationBuilder.RenameColumn(
            name: "ModbusRtuLineId",
            table: "Devices",
            newName: "SerialLineId");

        // The column is non-null with a default, so each row already in the table gets 'ModbusRtu'
        // and passes CK_SerialLines_Driver, which is added below.
        migrationBuilder.AddColumn<string>(
            name: "Driver",
            table: "SerialLines",
            type: "TEXT",
            nullable: false,
            defaultValue: "ModbusRtu");

        // The tag columns added here are all nullable and have no default, so every existing tag
        // holds null in each of them.
        migrationBuilder.AddColumn<string>(
            name: "GenericAcknowledgement",
            table: "Tags",
            type: "TEXT",
            nullable: true);

        // The bool is stored in an INTEGER column, and it stays nullable like the other tag
        // settings.
        migrationBuilder.AddColumn<bool>(
            name: "GenericDecimalComma",
            table: "Tags",
            type: "INTEGER",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "GenericExtraction",
            table: "Tags",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "GenericField",
            table: "Tags",
            type: "INTEGER",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "GenericFilter",
            table: "Tags",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "GenericFilterText",
            table: "Tags",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "GenericLength",
            table: "Tags",
            type: "INTEGER",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "GenericMode",
            table: "Tags",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "GenericPattern",
            table: "Tags",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "GenericRequest",
            table: "Tags",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "GenericSeparator",
            table: "Tags",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "GenericStart",
            table: "Tags",
            type: "INTEGER",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "GenericWriteTemplate",
            table: "Tags",
            type: "TEXT",
            nullable: true);

        // The device settings are non-null with defaults, so existing device rows are filled in as
        // well. For example, GenericChecksum becomes 'None' and GenericChecksumSkipFirst becomes
        // 0.
        migrationBuilder.AddColumn<string>(
            name: "GenericChecksum",
            table: "Devices",
            type: "TEXT",
            nullable: false,
            defaultValue: "None");

        migrationBuilder.AddColumn<string>(
            name: "GenericChecksumFormat",
            table: "Devices",
            type: "TEXT",
            nullable: false,
            defaultValue: "HexText");

        migrationBuilder.AddColumn<string>(
            name: "GenericChecksumPlacement",
            table: "Devices",
            type: "TEXT",
            nullable: false,
            defaultValue: "BeforeEnd");

        migrationBuilder.AddColumn<int>(
            name: "GenericChecksumSkipFirst",
            table: "Devices",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0);

        migrationBuilder.AddColumn<int>(
            name: "GenericChecksumSkipLast",
            table: "Devices",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0);

        migrationBuilder.AddColumn<string>(
            name: "GenericMessageEnd",
            table: "Devices",
            type: "TEXT",
            nullable: false,
            defaultValue: "Terminator");

        migrationBuilder.AddColumn<int>(
            name: "GenericMessageLength",
            table: "Devices",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0);

        migrationBuilder.AddColumn<string>(
            name: "GenericNotation",
            table: "Devices",
            type: "TEXT",
            nullable: false,
            defaultValue: "Text");

        // Existing devices get a 1000 ms response timeout and, in the next column, a 50 ms silence
        // gap.
        migrationBuilder.AddColumn<int>(
            name: "GenericResponseTimeoutMs",
            table: "Devices",
            type: "INTEGER",
            nullable: false,
            defaultValue: 1000);

        migrationBuilder.AddColumn<int>(
            name: "GenericSilenceGapMs",
            table: "Devices",
            type: "INTEGER",
            nullable: false,
            defaultValue: 50);

        migrationBuilder.AddColumn<int>(
            name: "GenericSilenceTimeoutSeconds",
            table: "Devices",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0);

        // Unlike the other device settings, the start marker and the terminator are nullable and
        // have no default.
        migrationBuilder.AddColumn<string>(
            name: "GenericStartMarker",
            table: "Devices",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "GenericTerminator",
            table: "Devices",
            type: "TEXT",
            nullable: true);

        // With the default 'TcpClient', a GenericSerialTcp device passes CK_Devices_SerialLine
        // only if its SerialLineId is null.
        migrationBuilder.AddColumn<string>(
            name: "GenericTransport",
            table: "Devices",
            type: "TEXT",
            nullable: false,
            defaultValue: "TcpClient");

        migrationBuilder.AddCheckConstraint(
            name: "CK_SerialLines_BaudRate",
            table: "SerialLines",
            sql: "\"BaudRate\" > 0");

        // Only these two driver values are accepted, so an insert or update with any other value
        // fails.
        migrationBuilder.AddCheckConstraint(
            name: "CK_SerialLines_Driver",
            table: "SerialLines",
            sql: "\"Driver\" IN ('ModbusRtu', 'GenericSerialTcp')");

        migrationBuilder.AddCheckConstraint(
            name: "CK_SerialLines_MinimumTransactionIntervalMs",
            table: "SerialLines",
            sql: "\"MinimumTransactionIntervalMs\" BETWEEN 0 AND 1000");

        // The format rule now binds only ModbusRtu lines. For example, a ModbusRtu line whose Mode
        // is not 'Ascii' with '7E1' is rejected, while a GenericSerialTcp line with '7E1' passes.
        migrationBuilder.AddCheckConstraint(
            name: "CK_SerialLines_ModeFormat",
            table: "SerialLines",
            sql: "\"Driver\" <> 'ModbusRtu' OR \"Mode\" = 'Ascii' OR \"SerialFormat\" LIKE '8%'");

        // Timeouts must be from 100 to 60000 ms inclusive, so 50 or 60001 is rejected.
        migrationBuilder.AddCheckConstraint(
            name: "CK_SerialLines_ResponseTimeoutMs",
            table: "SerialLines",
            sql: "\"ResponseTimeoutMs\" BETWEEN 100 AND 60000");

        migrationBuilder.AddCheckConstraint(
            name: "CK_SerialLines_SerialFormat",
            table: "SerialLines",
            sql: "\"SerialFormat\" IN ('8N1', '8N2', '8E1', '8E2', '8O1', '8O2', '7E1', '7O1', '7N2')");

        // Because trim is applied before the length test, a port name made only of spaces has
        // length 0 and is rejected.
        migrationBuilder.AddCheckConstraint(
            name: "CK_SerialLines_SerialPort",
            table: "SerialLines",
            sql: "length(trim(\"SerialPort\")) > 0");

        // The index is not filtered, so two lines cannot share a serial port even when their
        // drivers differ.
        migrationBuilder.CreateIndex(
            name: "IX_SerialLines_SerialPort",
            table: "SerialLines",
            column: "SerialPort",
            unique: true);

        // Uniqueness applies only among ModbusRtu devices. Generic devices can therefore share a
        // line and a UnitId, because rows outside the filter are not indexed.
        migrationBuilder.CreateIndex(
            name: "IX_Devices_SerialLineId_UnitId",
            table: "Devices",
            columns: new[] { "SerialLineId", "UnitId" },
            unique: true,
            filter: "\"Driver\" = 'ModbusRtu'");

        // Three cases are allowed. ModbusRtu needs a line and a UnitId from 1 to 247.
        // GenericSerialTcp compares two booleans: 'SerialLine' transport must come with a line id,
        // and any other transport must have none. For example, 'TcpClient' with SerialLineId 3
        // fails. Every other driver must have a null SerialLineId.
        migrationBuilder.AddCheckConstraint(
            name: "CK_Devices_SerialLine",
            table: "Devices",
            sql: "(\"Driver\" = 'ModbusRtu' AND \"SerialLineId\" IS NOT NULL AND \"UnitId\" BETWEEN 1 AND 247) OR (\"Driver\" = 'GenericSerialTcp' AND ((\"GenericTransport\" = 'SerialLine') = (\"SerialLineId\" IS NOT NULL))) OR (\"Driver\" NOT IN ('ModbusRtu', 'GenericSerialTcp') AND \"SerialLineId\" IS NULL)");

        // Cascade means that deleting a serial line also deletes the devices that reference it.
        migrationBuilder.AddForeignKey(
            name: "FK_Devices_SerialLines_SerialLineId",
            table: "Devices",
            column: "SerialLineId",
            principalTable: "SerialLines",
            principalColumn: "Id",
            onDelete: ReferentialAction.Cascade);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Generic devices are deleted first. The restored check admits non-Modbus devices only
        // with a null line id, and the restored unique index has no filter, so these rows could
        // break either one.
        migrationBuilder.Sql("DELETE FROM \"Devices\" WHERE \"Driver\" = 'GenericSerialTcp';");
        // Lines of other drivers are removed while Driver still exists to pick them out. After the
        // column is dropped, they could no longer be told apart from ModbusRtu lines.
        migrationBuilder.Sql("DELETE FROM \"SerialLines\" WHERE \"Driver\" <> 'ModbusRtu';");

        // The new-named key, indexes and checks are dropped before the table and column are
        // renamed back. The old-named versions are then added against the old names.
        migrationBuilder.DropForeignKey(
            name: "FK_Devices_SerialLines_SerialLineId",
            table: "Devices");

        migrationBuilder.DropIndex(
            name: "IX_Devices_SerialLineId_UnitId",
            table: "Devices");

        migrationBuilder.DropCheckConstraint(
            name: "CK_Devices_SerialLine",
            table: "Devices");

        migrationBuilder.DropIndex(
            name: "IX_SerialLines_SerialPort",
            table: "SerialLines");

        migrationBuilder.DropCheckConstraint(
            name: "CK_SerialLines_BaudRate",
            table: "SerialLines");

        migrationBuilder.DropCheckConstraint(
            name: "CK_SerialLines_Driver",
            table: "SerialLines");

        migrationBuilder.DropCheckConstraint(
            name: "CK_SerialLines_MinimumTransactionIntervalMs",
            table: "SerialLines");

        migrationBuilder.DropCheckConstraint(
            name: "CK_SerialLines_ModeFormat",
            table: "SerialLines");

        migrationBuilder.DropCheckConstraint(
            name: "CK_SerialLines_ResponseTimeoutMs",
            table: "SerialLines");

        migrationBuilder.DropCheckConstraint(
            name: "CK_SerialLines_SerialFormat",
            table: "SerialLines");

        migrationBuilder.DropCheckConstraint(
            name: "CK_SerialLines_SerialPort",
            table: "SerialLines");

        // These are the same thirteen tag columns that Up adds.
        foreach (var column in new[]
        {
            "GenericAcknowledgement", "GenericDecimalComma", "GenericExtraction", "GenericField",
            "GenericFilter", "GenericFilterText", "GenericLength", "GenericMode", "GenericPattern",
            "GenericRequest", "GenericSeparator", "GenericStart", "GenericWriteTemplate"
        })
        {
            migrationBuilder.DropColumn(column, table: "Tags");
        }

        // These are the same fourteen device columns that Up adds.
        foreach (var column in new[]
        {
            "GenericChecksum", "GenericChecksumFormat", "GenericChecksumPlacement", "GenericChecksumSkipFirst",
            "GenericChecksumSkipLast", "GenericMessageEnd", "GenericMessageLength", "GenericNotation",
            "GenericResponseTimeoutMs", "GenericSilenceGapMs", "GenericSilenceTimeoutSeconds", "GenericStartMarker",
            "GenericTerminator", "GenericTransport"
        })
        {
            migrationBuilder.DropColumn(column, table: "Devices");
        }

        // Dropping Driver is safe at this point, because only ModbusRtu lines remain after the
        // earlier delete.
        migrationBuilder.DropColumn(name: "Driver", table: "SerialLines");

        // The rename back keeps the values, so devices still reference their lines under the old
        // column name.
        migrationBuilder.RenameColumn(
            name: "SerialLineId",
            table: "Devices",
            newName: "ModbusRtuLineId");

        migrationBuilder.RenameTable(
            name: "SerialLines",
            newName: "ModbusRtuLines");

        // The checks return with their old names and their earlier rules.
        migrationBuilder.AddCheckConstraint(
            name: "CK_ModbusRtuLines_BaudRate",
            table: "ModbusRtuLines",
            sql: "\"BaudRate\" > 0");

        migrationBuilder.AddCheckConstraint(
            name: "CK_ModbusRtuLines_MinimumTransactionIntervalMs",
            table: "ModbusRtuLines",
            sql: "\"MinimumTransactionIntervalMs\" BETWEEN 0 AND 1000");

        // With no driver clause, this rule again binds every line in the table.
        migrationBuilder.AddCheckConstraint(
            name: "CK_ModbusRtuLines_ModeFormat",
            table: "ModbusRtuLines",
            sql: "\"Mode\" = 'Ascii' OR \"SerialFormat\" LIKE '8%'");

        migrationBuilder.AddCheckConstraint(
            name: "CK_ModbusRtuLines_ResponseTimeoutMs",
            table: "ModbusRtuLines",
            sql: "\"ResponseTimeoutMs\" BETWEEN 100 AND 60000");

        migrationBuilder.AddCheckConstraint(
            name: "CK_ModbusRtuLines_SerialFormat",
            table: "ModbusRtuLines",
            sql: "\"SerialFormat\" IN ('8N1', '8N2', '8E1', '8E2', '8O1', '8O2', '7E1', '7O1', '7N2')");

        migrationBuilder.AddCheckConstraint(
            name: "CK_ModbusRtuLines_SerialPort",
            table: "ModbusRtuLines",
            sql: "length(trim(\"SerialPort\")) > 0");

        migrationBuilder.CreateIndex(
            name: "IX_ModbusRtuLines_SerialPort",
            table: "ModbusRtuLines",
            column: "SerialPort",
            unique: true);

        // This index has no filter, so every device row that shares a line and a UnitId now
        // collides.
        migrationBuilder.CreateIndex(
            name: "IX_Devices_ModbusRtuLineId_UnitId",
            table: "Devices",
            columns: new[] { "ModbusRtuLineId", "UnitId" },
            unique: true);

        // Only two cases are allowed here. ModbusRtu needs a line and a UnitId from 1 to 247, and
        // any other driver needs a null line id.
        migrationBuilder.AddCheckConstraint(
            name: "CK_Devices_ModbusRtuLine",
            table: "Devices",
            sql: "(\"Driver\" = 'ModbusRtu' AND \"ModbusRtuLineId\" IS NOT NULL AND \"UnitId\" BETWEEN 1 AND 247) OR (\"Driver\" <> 'ModbusRtu' AND \"ModbusRtuLineId\" IS NULL)");

        // Cascade is restored as well, so deleting a line again deletes its devices.
        migrationBuilder.AddForeignKey(
            name: "FK_Devices_ModbusRtuLines_ModbusRtuLineId",
            table: "Devices",
            column: "ModbusRtuLineId",
            principalTable: "ModbusRtuLines",
            principalColumn: "Id",
            onDelete: ReferentialAction.Cascade);
    }
}
