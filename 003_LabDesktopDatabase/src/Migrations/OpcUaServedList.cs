/*
 * Migrates the ConfigDbContext schema so Modbus map entries can take an alarm as their source, and
 * adds a table of OPC UA served entries. Up first drops the old source check on ModbusMapEntries
 * and adds the alarm columns. It then creates the new table with its own checks, re-adds a
 * three-way source check and an alarm read-only check, and builds unique source indexes. Down
 * undoes these steps and restores the original two-column check.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Lab.Desktop.Database.Migrations
{
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20261004053049_OpcUaServedList")]
    public partial class OpcUaServedList : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropped first because the same constraint name is re-added further down in Up with a
            // rule that also covers SourceAlarmId.
            migrationBuilder.DropCheckConstraint(
                name: "CK_ModbusMapEntries_OneSource",
                table: "ModbusMapEntries");

            // Non-nullable with a default, so rows already in the table get "Active" rather than
            // failing the NOT NULL rule.
            migrationBuilder.AddColumn<string>(
                name: "AlarmValue",
                table: "ModbusMapEntries",
                type: "TEXT",
                nullable: false,
                defaultValue: "Active");

            // Nullable because existing map entries have no alarm source.
            migrationBuilder.AddColumn<Guid>(
                name: "SourceAlarmId",
                table: "ModbusMapEntries",
                type: "TEXT",
                nullable: true);

            migrationBuilder.CreateTable(
                name: "OpcUaServedEntries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SourceTagId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SourceVariableId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SourceAlarmId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SourceCommandId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Writable = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OpcUaServedEntries", x => x.Id);
                    // Turns each non-null source column into 1 and requires the sum to be at most
                    // 1, so a row may have no source at all. For example, a row with both a tag
                    // and an alarm sums to 2 and is rejected.
                    table.CheckConstraint(
                        "CK_OpcUaServedEntries_OneSource",
                        "((CASE WHEN \"SourceTagId\" IS NULL THEN 0 ELSE 1 END) + "
                        + "(CASE WHEN \"SourceVariableId\" IS NULL THEN 0 ELSE 1 END) + "
                        + "(CASE WHEN \"SourceAlarmId\" IS NULL THEN 0 ELSE 1 END) + "
                        + "(CASE WHEN \"SourceCommandId\" IS NULL THEN 0 ELSE 1 END)) <= 1");
                    // Only tag- or variable-sourced rows may be writable, so a row with an alarm
                    // or command source and Writable = 1 is rejected.
                    table.CheckConstraint(
                        "CK_OpcUaServedEntries_WritableSource",
                        "\"Writable\" = 0 OR "
                        + "\"SourceTagId\" IS NOT NULL OR "
                        + "\"SourceVariableId\" IS NOT NULL");
                });

            // Alarm-sourced Modbus entries must be read-only, while entries without an alarm are
            // not limited by this check.
            migrationBuilder.AddCheckConstraint(
                name: "CK_ModbusMapEntries_AlarmReadOnly",
                table: "ModbusMapEntries",
                sql: "\"Writable\" = 0 OR \"SourceAlarmId\" IS NULL");

            // This is the same at-most-one rule across three columns, written pairwise. If a tag
            // is set, the variable and alarm must be null, and the variable and alarm may not both
            // be set.
            migrationBuilder.AddCheckConstraint(
                name: "CK_ModbusMapEntries_OneSource",
                table: "ModbusMapEntries",
                sql: "(\"SourceTagId\" IS NULL OR (\"SourceVariableId\" IS NULL AND \"SourceAlarmId\" IS NULL)) "
                     + "AND (\"SourceVariableId\" IS NULL OR \"SourceAlarmId\" IS NULL)");

            // SQLite treats NULLs as distinct in a unique index, so many rows may lack an alarm,
            // but each alarm can be served only once.
            migrationBuilder.CreateIndex(
                name: "IX_OpcUaServedEntries_SourceAlarmId",
                table: "OpcUaServedEntries",
                column: "SourceAlarmId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_OpcUaServedEntries_SourceCommandId",
                table: "OpcUaServedEntries",
                column: "SourceCommandId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_OpcUaServedEntries_SourceTagId",
                table: "OpcUaServedEntries",
                column: "SourceTagId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_OpcUaServedEntries_SourceVariableId",
                table: "OpcUaServedEntries",
                column: "SourceVariableId",
                unique: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The whole new table goes first; nothing else in Down depends on it.
            migrationBuilder.DropTable(
                name: "OpcUaServedEntries");

            migrationBuilder.DropCheckConstraint(
                name: "CK_ModbusMapEntries_AlarmReadOnly",
                table: "ModbusMapEntries");

            // This check references SourceAlarmId, so it must be dropped before that column is
            // removed at the next steps.
            migrationBuilder.DropCheckConstraint(
                name: "CK_ModbusMapEntries_OneSource",
                table: "ModbusMapEntries");

            migrationBuilder.DropColumn(
                name: "AlarmValue",
                table: "ModbusMapEntries");

            migrationBuilder.DropColumn(
                name: "SourceAlarmId",
                table: "ModbusMapEntries");

            // Restores the original two-source rule once the alarm column no longer exists.
            migrationBuilder.AddCheckConstraint(
                name: "CK_ModbusMapEntries_OneSource",
                table: "ModbusMapEntries",
                sql: "\"SourceTagId\" IS NULL OR \"SourceVariableId\" IS NULL");
        }
    }
}
