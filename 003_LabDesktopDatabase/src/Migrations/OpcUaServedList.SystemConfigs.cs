/*
 * An Entity Framework Core migration for ConfigDbContext that adds a nullable text column named
 * OpcUaServedList to the SystemConfigs table, and removes it when rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20261004053049_OpcUaServedList")]
    public partial class OpcUaServedList : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing SystemConfigs rows get null and no default
            // value is needed.
            migrationBuilder.AddColumn<string>(
                name: "OpcUaServedList",
                table: "SystemConfigs",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any values stored in it, which returns the table to the
            // schema it had before Up ran.
            migrationBuilder.DropColumn(
                name: "OpcUaServedList",
                table: "SystemConfigs");
        }
    }
}
