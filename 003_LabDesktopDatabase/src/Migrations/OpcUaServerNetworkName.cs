/*
 * Adds a required text column, NetworkName, to ServerConfigurations and removes it on rollback;
 * Entity Framework Core calls Up when applying this migration and Down when reverting it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations;

[DbContext(typeof(ConfigDbContext))]
[Migration("20260909234500_OpcUaServerNetworkName")]
public partial class OpcUaServerNetworkName : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Because the column is non-nullable, existing rows receive the empty default, which the
        // column comment treats as the computer's own name.
        migrationBuilder.AddColumn<string>(
            name: "NetworkName",
            table: "ServerConfigurations",
            type: "TEXT",
            maxLength: 253,
            nullable: false,
            defaultValue: "",
            comment: "Name the endpoint address carries; empty means this computer's own name");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards every stored network name.
        migrationBuilder.DropColumn(
            name: "NetworkName",
            table: "ServerConfigurations");
    }
}
