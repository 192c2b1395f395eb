/*
 * Extends the Devices table with seven non-nullable columns holding FINS addressing, transport,
 * timeout and protocol settings, then adds a check constraint that bounds the five numeric ones.
 * Down reverses this by removing the constraint and then every added column, returning Devices to
 * its earlier schema.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20261002084512_OmronDriver")]
    public partial class OmronDriver : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<int>(
                name: "FinsNetwork",
                table: "Devices",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Existing rows take node 0, which sits inside the 0 to 254 range enforced by
            // CK_Devices_Fins below.
            migrationBuilder.AddColumn<int>(
                name: "FinsNode",
                table: "Devices",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // The default of 2000 ms lies inside the 100 to 60000 window of the check constraint,
            // so rows that existed before this migration satisfy it when it is added.
            migrationBuilder.AddColumn<int>(
                name: "FinsResponseTimeoutMs",
                table: "Devices",
                type: "INTEGER",
                nullable: false,
                defaultValue: 2000);

            migrationBuilder.AddColumn<int>(
                name: "FinsSourceNode",
                table: "Devices",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Stored as text and left out of the check constraint, so the database accepts any
            // string here, not only the default.
            migrationBuilder.AddColumn<string>(
                name: "FinsTransport",
                table: "Devices",
                type: "TEXT",
                nullable: false,
                defaultValue: "Udp");

            migrationBuilder.AddColumn<int>(
                name: "FinsUnit",
                table: "Devices",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "OmronProtocol",
                table: "Devices",
                type: "TEXT",
                nullable: false,
                defaultValue: "Fins");

            // Added after the columns because it references five of them; every default above
            // falls inside its ranges, so existing rows pass.
            migrationBuilder.AddCheckConstraint(
                name: "CK_Devices_Fins",
                table: "Devices",
                sql: "\"FinsNetwork\" BETWEEN 0 AND 127 AND \"FinsNode\" BETWEEN 0 AND 254 AND \"FinsUnit\" BETWEEN 0 AND 255 AND \"FinsSourceNode\" BETWEEN 0 AND 254 AND \"FinsResponseTimeoutMs\" BETWEEN 100 AND 60000");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removed before the columns because it references five of the columns dropped below.
            migrationBuilder.DropCheckConstraint(
                name: "CK_Devices_Fins",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "FinsNetwork",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "FinsNode",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "FinsResponseTimeoutMs",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "FinsSourceNode",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "FinsTransport",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "FinsUnit",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "OmronProtocol",
                table: "Devices");
        }
    }
}
