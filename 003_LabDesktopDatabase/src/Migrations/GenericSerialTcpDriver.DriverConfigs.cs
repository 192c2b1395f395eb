/*
 * Adds ten text columns to the DriverConfigs table when the schema is upgraded, and drops the same
 * ten columns when it is rolled back. The Entity Framework Core migration runner calls Up and
 * Down, not application code. The Migration attribute's identifier sets where this step falls
 * among the migrations applied to ConfigDbContext. Both methods must name the same columns, so
 * that a rollback leaves the table as it was before Up ran.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20261002073110_GenericSerialTcpDriver")]
    public partial class GenericSerialTcpDriver : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every column here is non-nullable, so rows already in the table need a value. The
            // empty-string default fills them in, so the migration can succeed on a populated
            // table.
            migrationBuilder.AddColumn<string>(
                name: "Baud",
                table: "DriverConfigs",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "Bits",
                table: "DriverConfigs",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "Parity",
                table: "DriverConfigs",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "Stop",
                table: "DriverConfigs",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "Flow",
                table: "DriverConfigs",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "Eol",
                table: "DriverConfigs",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // These columns follow the same pattern as the others: TEXT, not nullable, with an
            // empty-string default.
            migrationBuilder.AddColumn<string>(
                name: "TxTpl",
                table: "DriverConfigs",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "RxTpl",
                table: "DriverConfigs",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "Maps",
                table: "DriverConfigs",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // This is the last of the ten columns. Any column added to Up needs a matching
            // DropColumn in Down, or a rollback leaves it behind.
            migrationBuilder.AddColumn<string>(
                name: "Poll",
                table: "DriverConfigs",
                type: "TEXT",
                nullable: false,
                defaultValue: "");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback removes the columns along with any values stored in them, so those values
            // are gone and are not restored if Up runs again.
            migrationBuilder.DropColumn(name: "Baud",    table: "DriverConfigs");
            migrationBuilder.DropColumn(name: "Bits",    table: "DriverConfigs");
            migrationBuilder.DropColumn(name: "Parity",  table: "DriverConfigs");
            migrationBuilder.DropColumn(name: "Stop",    table: "DriverConfigs");
            migrationBuilder.DropColumn(name: "Flow",    table: "DriverConfigs");
            migrationBuilder.DropColumn(name: "Eol",     table: "DriverConfigs");
            migrationBuilder.DropColumn(name: "TxTpl",   table: "DriverConfigs");
            migrationBuilder.DropColumn(name: "RxTpl",   table: "DriverConfigs");
            migrationBuilder.DropColumn(name: "Maps",    table: "DriverConfigs");
            migrationBuilder.DropColumn(name: "Poll",    table: "DriverConfigs");
        }
    }
}
