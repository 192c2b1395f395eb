/*
 * Adds a required text column, TimeCounting, to the RecipeSegments table of the ConfigDbContext
 * database in Up, and removes it again in Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20260916000229_RecipeSegmentTimeCounting")]
    public partial class RecipeSegmentTimeCounting : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so every existing row is filled with
            // "WaitUntilDelivered" to let the column be added to a table that already has data.
            migrationBuilder.AddColumn<string>(
                name: "TimeCounting",
                table: "RecipeSegments",
                type: "TEXT",
                nullable: false,
                defaultValue: "WaitUntilDelivered");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards its stored values, and running Up again resets every
            // row to the default.
            migrationBuilder.DropColumn(
                name: "TimeCounting",
                table: "RecipeSegments");
        }
    }
}
