/*
 * Adds a boolean column to the Units table and then sets it from each unit's existing productivity
 * data; Down removes the column.
 */
namespace Lab.Desktop.Database.Migrations;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

[DbContext(typeof(ConfigDbContext))]
[Migration("20260923120000_UnitProductivityOwnConfiguration")]
public partial class UnitProductivityOwnConfiguration : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Existing rows get 0 from the default, and the UPDATE below needs this column to exist
        // first.
        migrationBuilder.AddColumn<bool>(
            name: "ProductivityHasOwnConfiguration",
            table: "Units",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        // Sets the flag for units that don't follow the model, use any window but 24 Hour, or own
        // a QuantityIndicators row; for example, a unit with a 12 Hour window becomes 1.
        migrationBuilder.Sql("""
UPDATE "Units"
SET "ProductivityHasOwnConfiguration" = 1
WHERE "ProductivityFollowsModel" = 0
   OR "ProductivityWindowLength" <> 24
   OR "ProductivityWindowUnit" <> 'Hour'
   OR EXISTS (
       SELECT 1 FROM "QuantityIndicators"
       WHERE "QuantityIndicators"."UnitId" = "Units"."Id");
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column loses the values set here, and running Up again recomputes them.
        migrationBuilder.DropColumn(
            name: "ProductivityHasOwnConfiguration",
            table: "Units");
    }
}
