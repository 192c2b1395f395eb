using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations;

/// <summary>
/// Brokers can be switched off, and the session flag that no code reads is gone, so a broker
/// saved without it is accepted.
/// </summary>
[DbContext(typeof(ConfigDbContext))]
[Migration("20261004162700_MqttBrokerEnabled")]
public partial class MqttBrokerEnabled : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Brokers stored before the switch were in use, so they come out switched on.
        migrationBuilder.AddColumn<bool>(
            name: "Enabled",
            table: "MqttBrokers",
            type: "INTEGER",
            nullable: false,
            defaultValue: true);

        migrationBuilder.DropColumn(
            name: "CleanSession",
            table: "MqttBrokers");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "Enabled",
            table: "MqttBrokers");

        migrationBuilder.AddColumn<bool>(
            name: "CleanSession",
            table: "MqttBrokers",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);
    }
}
