/*
 * Schema migration that adds an optional publish topic prefix to each MQTT broker and creates a
 * table of publish entries, each tied to one broker and to at most one source (tag, variable or
 * alarm) with a topic. Up builds the table, its constraint and its unique indexes; Down removes
 * the table and then the prefix column.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Lab.Desktop.Database.Migrations
{
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20261004113525_MqttPublication")]
    public partial class MqttPublication : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing broker rows stay valid with no prefix.
            migrationBuilder.AddColumn<string>(
                name: "PublishTopicPrefix",
                table: "MqttBrokers",
                type: "TEXT",
                nullable: true);

            migrationBuilder.CreateTable(
                name: "MqttPublishEntries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    BrokerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SourceTagId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SourceVariableId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SourceAlarmId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Topic = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MqttPublishEntries", x => x.Id);
                    // Counts the non-null source columns and allows at most one; zero sources also
                    // pass. For example, an entry with both a tag and an alarm set sums to 2 and
                    // is rejected.
                    table.CheckConstraint("CK_MqttPublishEntries_OneSource", "((CASE WHEN \"SourceTagId\" IS NULL THEN 0 ELSE 1 END) + (CASE WHEN \"SourceVariableId\" IS NULL THEN 0 ELSE 1 END) + (CASE WHEN \"SourceAlarmId\" IS NULL THEN 0 ELSE 1 END)) <= 1");
                    // Cascade delete means removing a broker also removes all its publish entries.
                    table.ForeignKey(
                        name: "FK_MqttPublishEntries_MqttBrokers_BrokerId",
                        column: x => x.BrokerId,
                        principalTable: "MqttBrokers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Keeps one entry per alarm per broker; where NULLs count as distinct in a unique
            // index, many rows with no alarm can share a broker.
            migrationBuilder.CreateIndex(
                name: "IX_MqttPublishEntries_BrokerId_SourceAlarmId",
                table: "MqttPublishEntries",
                columns: new[] { "BrokerId", "SourceAlarmId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_MqttPublishEntries_BrokerId_SourceTagId",
                table: "MqttPublishEntries",
                columns: new[] { "BrokerId", "SourceTagId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_MqttPublishEntries_BrokerId_SourceVariableId",
                table: "MqttPublishEntries",
                columns: new[] { "BrokerId", "SourceVariableId" },
                unique: true);

            // The filter leaves empty-topic rows out of the index, so only non-empty topics must
            // be unique per broker.
            migrationBuilder.CreateIndex(
                name: "IX_MqttPublishEntries_BrokerId_Topic",
                table: "MqttPublishEntries",
                columns: new[] { "BrokerId", "Topic" },
                unique: true,
                filter: "\"Topic\" <> ''");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the dependent table before the column, reversing Up in opposite order.
            migrationBuilder.DropTable(
                name: "MqttPublishEntries");

            migrationBuilder.DropColumn(
                name: "PublishTopicPrefix",
                table: "MqttBrokers");
        }
    }
}
