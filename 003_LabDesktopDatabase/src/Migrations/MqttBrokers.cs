/*
 * Extends the configuration schema for MQTT devices. Up creates an MqttBrokers table, adds MQTT
 * and Sparkplug settings to Devices and Tags, and ties each MQTT device to exactly one broker
 * through a foreign key and a check constraint. Down undoes these steps, removing the foreign key
 * before the table it points to and dropping the added columns last.
 */
using System;
using Lab.Desktop.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20261002060609_MqttBrokers")]
    public partial class MqttBrokers : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The three Tags columns are nullable, so existing tag rows get null values and need
            // no backfill.
            migrationBuilder.AddColumn<string>(
                name: "MqttCommandTopic",
                table: "Tags",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "MqttPayloadTemplate",
                table: "Tags",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "MqttValuePath",
                table: "Tags",
                type: "TEXT",
                nullable: true);

            // The broker reference is a Guid stored as TEXT, matching the type of MqttBrokers.Id.
            // It is nullable because devices that do not use MQTT must leave it empty, as enforced
            // by CK_Devices_MqttBroker below.
            migrationBuilder.AddColumn<Guid>(
                name: "MqttBrokerId",
                table: "Devices",
                type: "TEXT",
                nullable: true);

            // The column is non-nullable with a default, so every device row that already exists
            // is filled with "Plain" when the column is added.
            migrationBuilder.AddColumn<string>(
                name: "MqttMode",
                table: "Devices",
                type: "TEXT",
                nullable: false,
                defaultValue: "Plain");

            migrationBuilder.AddColumn<string>(
                name: "SparkplugDeviceId",
                table: "Devices",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SparkplugEdgeNodeId",
                table: "Devices",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SparkplugGroupId",
                table: "Devices",
                type: "TEXT",
                nullable: true);

            // Port and KeepAliveSeconds have database defaults of 1883 and 60. Both defaults fall
            // inside the ranges that the check constraints below allow. Booleans are stored as
            // INTEGER.
            migrationBuilder.CreateTable(
                name: "MqttBrokers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Host = table.Column<string>(type: "TEXT", nullable: false),
                    Port = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1883),
                    UseTls = table.Column<bool>(type: "INTEGER", nullable: false),
                    Username = table.Column<string>(type: "TEXT", nullable: true),
                    Password = table.Column<string>(type: "TEXT", nullable: true),
                    ClientId = table.Column<string>(type: "TEXT", nullable: false),
                    KeepAliveSeconds = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 60),
                    CleanSession = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MqttBrokers", x => x.Id);
                    // The ClientId is trimmed before its length is checked, so a value of "  "
                    // becomes "" with length 0 and is rejected, while " a " passes.
                    table.CheckConstraint("CK_MqttBrokers_ClientId", "length(trim(\"ClientId\")) > 0");
                    // BETWEEN includes both ends, so 5 and 3600 are accepted and 4 or 3601 are
                    // rejected.
                    table.CheckConstraint("CK_MqttBrokers_KeepAliveSeconds", "\"KeepAliveSeconds\" BETWEEN 5 AND 3600");
                    table.CheckConstraint("CK_MqttBrokers_Port", "\"Port\" BETWEEN 1 AND 65535");
                });

            // This index on the foreign key column speeds up lookups of the devices that belong to
            // a broker.
            migrationBuilder.CreateIndex(
                name: "IX_Devices_MqttBrokerId",
                table: "Devices",
                column: "MqttBrokerId");

            // The broker link must match the driver. A device whose Driver is 'Mqtt' must have a
            // broker, and any other device must have a null MqttBrokerId. For example, a 'Mqtt'
            // device with no broker is rejected, and so is a device with another driver that
            // points to a broker.
            migrationBuilder.AddCheckConstraint(
                name: "CK_Devices_MqttBroker",
                table: "Devices",
                sql: "(\"Driver\" = 'Mqtt' AND \"MqttBrokerId\" IS NOT NULL) OR (\"Driver\" <> 'Mqtt' AND \"MqttBrokerId\" IS NULL)");

            // Together with the ClientId check constraint, this makes each broker's client id
            // non-blank and different from every other broker's.
            migrationBuilder.CreateIndex(
                name: "IX_MqttBrokers_ClientId",
                table: "MqttBrokers",
                column: "ClientId",
                unique: true);

            // Cascade means deleting a broker also deletes every device row that references it.
            migrationBuilder.AddForeignKey(
                name: "FK_Devices_MqttBrokers_MqttBrokerId",
                table: "Devices",
                column: "MqttBrokerId",
                principalTable: "MqttBrokers",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key is dropped first so that MqttBrokers can be dropped without leaving
            // Devices pointing at a missing table.
            migrationBuilder.DropForeignKey(
                name: "FK_Devices_MqttBrokers_MqttBrokerId",
                table: "Devices");

            migrationBuilder.DropTable(
                name: "MqttBrokers");

            migrationBuilder.DropIndex(
                name: "IX_Devices_MqttBrokerId",
                table: "Devices");

            migrationBuilder.DropCheckConstraint(
                name: "CK_Devices_MqttBroker",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "MqttCommandTopic",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "MqttPayloadTemplate",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "MqttValuePath",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "MqttBrokerId",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "MqttMode",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "SparkplugDeviceId",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "SparkplugEdgeNodeId",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "SparkplugGroupId",
                table: "Devices");
        }
    }
}
