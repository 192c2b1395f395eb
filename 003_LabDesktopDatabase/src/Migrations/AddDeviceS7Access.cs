/*
 * Adds a required text column S7Access to the Devices table on upgrade and removes it on
 * downgrade, so the schema matches the ConfigDbContext model.
 */
using Lab.Desktop.Database;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace Lab.Desktop.Database.Migrations;

/// <inheritdoc />
[DbContext(typeof(ConfigDbContext))]
[Migration("20261011085007_AddDeviceS7Access")]
public partial class AddDeviceS7Access : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is non-nullable, so rows already in Devices need a value; each one receives
        // "ByAddress".
        migrationBuilder.AddColumn<string>(
            name: "S7Access",
            table: "Devices",
            type: "TEXT",
            nullable: false,
            defaultValue: "ByAddress");
    }

    /// <summary>
    /// Dropping the column discards every stored S7Access value.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) =>
        migrationBuilder.DropColumn(name: "S7Access", table: "Devices");
}
