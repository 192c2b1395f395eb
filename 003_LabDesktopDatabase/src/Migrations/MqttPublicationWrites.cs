/*
 * Adds a required Writable flag, stored as INTEGER with default false, to MqttPublishEntries, and
 * a check constraint that lets an entry be writable only when it names a source tag or variable;
 * Down undoes both in reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lab.Desktop.Database;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20261004151829_MqttPublicationWrites")]
    public partial class MqttPublicationWrites : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<bool>(
                name: "Writable",
                table: "MqttPublishEntries",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Existing rows take the default false, so they satisfy this check when it is added; a
            // row with Writable 1 and both source ids null is rejected.
            migrationBuilder.AddCheckConstraint(
                name: "CK_MqttPublishEntries_WritableSource",
                table: "MqttPublishEntries",
                sql: "\"Writable\" = 0 OR \"SourceTagId\" IS NOT NULL OR \"SourceVariableId\" IS NOT NULL");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint is dropped first because its SQL references the Writable column.
            migrationBuilder.DropCheckConstraint(
                name: "CK_MqttPublishEntries_WritableSource",
                table: "MqttPublishEntries");

            migrationBuilder.DropColumn(
                name: "Writable",
                table: "MqttPublishEntries");
        }
    }
}
