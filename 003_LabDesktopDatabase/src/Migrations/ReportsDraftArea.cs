/*
 * Adds a required boolean ReportsDraftEnabled column to the McpSettings table when applied, and
 * drops it again when rolled back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20261003081642_ReportsDraftArea")]
    public partial class ReportsDraftArea : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, the default of true fills it in for every
            // existing McpSettings row. The flag is stored in an INTEGER column.
            migrationBuilder.AddColumn<bool>(
                name: "ReportsDraftEnabled",
                table: "McpSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any values stored in this column.
            migrationBuilder.DropColumn(
                name: "ReportsDraftEnabled",
                table: "McpSettings");
        }
    }
}
