/*
 * Adds a required ShowWelcomePage flag to the StartupSettings table, and removes it on rollback.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20260923203019_StationShowsWelcomePage")]
    public partial class StationShowsWelcomePage : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Rows that already exist get true from the default, because a non-nullable column
            // needs a value for them; the bool is stored in an INTEGER column.
            migrationBuilder.AddColumn<bool>(
                name: "ShowWelcomePage",
                table: "StartupSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every stored ShowWelcomePage value.
            migrationBuilder.DropColumn(
                name: "ShowWelcomePage",
                table: "StartupSettings");
        }
    }
}
