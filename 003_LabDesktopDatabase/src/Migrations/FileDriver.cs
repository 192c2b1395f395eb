/*
 * Extends the Tags and Devices tables with file-related settings through an Entity Framework Core
 * migration tied to ConfigDbContext. Up adds seven nullable columns to Tags and eleven columns to
 * Devices, then a range check on FileHeaderRow. Down drops that check first and then every column
 * Up added, so running Up then Down leaves both tables as they were before. Neither method touches
 * rows directly; existing data only receives column defaults.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20261003064302_FileDriver")]
    public partial class FileDriver : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Tag columns are nullable with no default, so every Tags row present when this runs
            // gets null here and in the six columns that follow.
            migrationBuilder.AddColumn<string>(
                name: "FileKeyColumn",
                table: "Tags",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "FileLineTemplate",
                table: "Tags",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "FileMatchText",
                table: "Tags",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "FileRow",
                table: "Tags",
                type: "TEXT",
                nullable: true);

            // The only numeric Tags column, stored as INTEGER. Like the others it stays null on
            // existing rows, so readers must handle a missing row number.
            migrationBuilder.AddColumn<int>(
                name: "FileRowNumber",
                table: "Tags",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "FileSource",
                table: "Tags",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "FileWriteMode",
                table: "Tags",
                type: "TEXT",
                nullable: true);

            // Devices columns that are not nullable need a default so existing rows can be filled.
            // Each Devices row present when this runs receives "Automatic" here.
            migrationBuilder.AddColumn<string>(
                name: "FileDecimal",
                table: "Devices",
                type: "TEXT",
                nullable: false,
                defaultValue: "Automatic");

            // Existing devices receive "SingleFile" as their mode.
            migrationBuilder.AddColumn<string>(
                name: "FileDeviceMode",
                table: "Devices",
                type: "TEXT",
                nullable: false,
                defaultValue: "SingleFile");

            migrationBuilder.AddColumn<string>(
                name: "FileEncoding",
                table: "Devices",
                type: "TEXT",
                nullable: false,
                defaultValue: "Automatic");

            // One of three nullable Devices columns, with FileHeaderText and FileName, so existing
            // rows get null rather than a default.
            migrationBuilder.AddColumn<string>(
                name: "FileFolder",
                table: "Devices",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "FileFormat",
                table: "Devices",
                type: "TEXT",
                nullable: false,
                defaultValue: "Delimited");

            // The default of 1 lies inside the 0 to 1000 range checked below. Existing rows
            // therefore already pass the constraint when it is added afterwards.
            migrationBuilder.AddColumn<int>(
                name: "FileHeaderRow",
                table: "Devices",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            migrationBuilder.AddColumn<string>(
                name: "FileHeaderText",
                table: "Devices",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "FileLineEnd",
                table: "Devices",
                type: "TEXT",
                nullable: false,
                defaultValue: "Automatic");

            migrationBuilder.AddColumn<string>(
                name: "FileName",
                table: "Devices",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "FileSeparator",
                table: "Devices",
                type: "TEXT",
                nullable: false,
                defaultValue: "Automatic");

            // A bool stored as INTEGER, so the false default leaves existing devices with 0 in
            // this column.
            migrationBuilder.AddColumn<bool>(
                name: "FileWrites",
                table: "Devices",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Added after FileHeaderRow exists, because the SQL names that column. It accepts 0
            // and 1000 as well as values between them, and rejects writes such as 1001 or -1.
            migrationBuilder.AddCheckConstraint(
                name: "CK_Devices_FileHeaderRow",
                table: "Devices",
                sql: "\"FileHeaderRow\" BETWEEN 0 AND 1000");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removed before any columns are dropped because it refers to FileHeaderRow, which is
            // dropped further down.
            migrationBuilder.DropCheckConstraint(
                name: "CK_Devices_FileHeaderRow",
                table: "Devices");

            // Tags columns are dropped first, in the same order Up added them. Any values stored
            // in them are lost.
            migrationBuilder.DropColumn(
                name: "FileKeyColumn",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "FileLineTemplate",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "FileMatchText",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "FileRow",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "FileRowNumber",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "FileSource",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "FileWriteMode",
                table: "Tags");

            // Devices columns follow, and their defaults are lost along with any stored values.
            migrationBuilder.DropColumn(
                name: "FileDecimal",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "FileDeviceMode",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "FileEncoding",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "FileFolder",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "FileFormat",
                table: "Devices");

            // Safe to drop at this point only because CK_Devices_FileHeaderRow was removed at the
            // start of Down.
            migrationBuilder.DropColumn(
                name: "FileHeaderRow",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "FileHeaderText",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "FileLineEnd",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "FileName",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "FileSeparator",
                table: "Devices");

            // The last column Up added, so after this call both tables have the shape they had
            // before this migration.
            migrationBuilder.DropColumn(
                name: "FileWrites",
                table: "Devices");
        }
    }
}
