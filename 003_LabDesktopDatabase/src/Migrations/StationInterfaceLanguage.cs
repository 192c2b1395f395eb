/*
 * Adds a required text column, InterfaceLanguage, to the LocalizationSettings table of
 * ConfigDbContext when upgrading, and drops it when rolling back.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20260903102323_StationInterfaceLanguage")]
    public partial class StationInterfaceLanguage : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so existing rows get the declared default value to
            // satisfy the constraint.
            migrationBuilder.AddColumn<string>(
                name: "InterfaceLanguage",
                table: "LocalizationSettings",
                type: "TEXT",
                nullable: false,
                defaultValue: "");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any stored interface language values.
            migrationBuilder.DropColumn(
                name: "InterfaceLanguage",
                table: "LocalizationSettings");
        }
    }
}
