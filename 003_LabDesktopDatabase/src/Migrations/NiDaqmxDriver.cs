/*
 * Schema migration for ConfigDbContext that adds fourteen nullable columns, thirteen on Tags and
 * one on Devices, and removes them again on rollback. EF Core finds it through the DbContext and
 * Migration attributes, running Up when the database moves forward past its id and Down when it
 * moves back before it. Up and Down must stay mirror images, so that a forward-then-back round
 * trip leaves the earlier schema.
 */
using Lab.Desktop.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20261002102120_NiDaqmxDriver")]
    public partial class NiDaqmxDriver : Migration
    {
        /// <summary>
        /// Every column is nullable, so rows already in Tags and Devices receive null, and the
        /// migration needs no default value to succeed on a populated database.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // String properties map to TEXT columns. The order of the AddColumn calls only sets
            // the order of the generated statements, since none of these columns depends on
            // another.
            migrationBuilder.AddColumn<string>(
                name: "DaqmxCjcSource",
                table: "Tags",
                type: "TEXT",
                nullable: true);

            // Double properties map to REAL, so values in these columns are stored as floating
            // point.
            migrationBuilder.AddColumn<double>(
                name: "DaqmxCjcTemperature",
                table: "Tags",
                type: "REAL",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DaqmxCountDirection",
                table: "Tags",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DaqmxCounterTerminal",
                table: "Tags",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DaqmxEdge",
                table: "Tags",
                type: "TEXT",
                nullable: true);

            // The long property maps to INTEGER. Because the column is nullable, an unset count
            // stays null rather than zero, and code that reads it must handle the missing value.
            migrationBuilder.AddColumn<long>(
                name: "DaqmxInitialCount",
                table: "Tags",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<double>(
                name: "DaqmxMaximum",
                table: "Tags",
                type: "REAL",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DaqmxMeasurement",
                table: "Tags",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<double>(
                name: "DaqmxMinimum",
                table: "Tags",
                type: "REAL",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DaqmxShunt",
                table: "Tags",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<double>(
                name: "DaqmxShuntOhms",
                table: "Tags",
                type: "REAL",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DaqmxTerminal",
                table: "Tags",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DaqmxThermocouple",
                table: "Tags",
                type: "TEXT",
                nullable: true);

            // This is the only column in this migration that goes on Devices rather than Tags.
            migrationBuilder.AddColumn<string>(
                name: "DaqmxDeviceName",
                table: "Devices",
                type: "TEXT",
                nullable: true);
        }

        /// <summary>
        /// Down drops the same fourteen columns that Up adds. Any values stored in them are lost,
        /// and running Up again brings back only empty columns.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "DaqmxCjcSource",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "DaqmxCjcTemperature",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "DaqmxCountDirection",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "DaqmxCounterTerminal",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "DaqmxEdge",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "DaqmxInitialCount",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "DaqmxMaximum",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "DaqmxMeasurement",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "DaqmxMinimum",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "DaqmxShunt",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "DaqmxShuntOhms",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "DaqmxTerminal",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "DaqmxThermocouple",
                table: "Tags");

            // The Devices column is dropped last, matching its place as the final AddColumn in Up.
            // Any column later added to Up needs its own DropColumn here.
            migrationBuilder.DropColumn(
                name: "DaqmxDeviceName",
                table: "Devices");
        }
    }
}
