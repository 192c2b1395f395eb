/*
 * Entity Framework Core migration for ConfigDbContext that extends the MqttBrokers table with a
 * publish format column and a Sparkplug group id column. Up adds both columns and Down removes
 * them, so rolling back returns the table to its earlier shape.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20261004162603_MqttSparkplugPublication")]
    public partial class MqttSparkplugPublication : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Add columns with defaults so existing rows are populated
            // automatically — every pre-Sparkplug broker keeps
            // publishing JSON.
            migrationBuilder.AddColumn<string>(
                name: "PublishFormat",
                table: "MqttBrokers",
                type: "TEXT",
                nullable: false,
                defaultValue: "Json");

            // Nullable with no default value, so rows that already exist get NULL here until a
            // group id is set.
            migrationBuilder.AddColumn<string>(
                name: "SparkplugGroupId",
                table: "MqttBrokers",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored publish format, so a rollback cannot be
            // undone without data loss.
            migrationBuilder.DropColumn(
                name: "PublishFormat",
                table: "MqttBrokers");

            // Any group ids saved after Up are lost here as well.
            migrationBuilder.DropColumn(
                name: "SparkplugGroupId",
                table: "MqttBrokers");
        }
    }
}
