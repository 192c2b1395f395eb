/*
 * Adds a required text ControllerFamily column to the Devices table in an Entity Framework Core
 * migration, and removes it on rollback.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20261002034653_RockwellControllerFamily")]
    public partial class RockwellControllerFamily : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so existing Devices rows need a value when it is added;
            // each one gets "ControlLogix".
            migrationBuilder.AddColumn<string>(
                name: "ControllerFamily",
                table: "Devices",
                type: "TEXT",
                nullable: false,
                defaultValue: "ControlLogix");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored ControllerFamily value, so reapplying Up
            // resets all rows to the default.
            migrationBuilder.DropColumn(
                name: "ControllerFamily",
                table: "Devices");
        }
    }
}
