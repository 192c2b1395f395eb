/*
 * Replaces the "AuthMode 0 means disabled" convention with a separate Enabled flag on
 * ServerConfigurations, and drops ServerReadEnabled from McpSettings. Up adds Enabled, fills it
 * from each row's old AuthMode, and only then moves leftover AuthMode values to 1. Down writes the
 * flag back into AuthMode before dropping it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20261003071905_OpcUaServerSwitch")]
    public partial class OpcUaServerSwitch : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The stored values are lost here; Down re-adds the column with true in every row.
            migrationBuilder.DropColumn(
                name: "ServerReadEnabled",
                table: "McpSettings");

            // This changes only the default for new rows. Existing rows that hold 0 are rewritten
            // by the second UPDATE below.
            migrationBuilder.AlterColumn<int>(
                name: "AuthMode",
                table: "ServerConfigurations",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1,
                oldClrType: typeof(int),
                oldType: "INTEGER",
                oldDefaultValue: 0,
                comment: "Client authentication mode: 1=Anonymous, 2=UsernamePassword",
                oldComment: "Client authentication mode: 0=Disabled, 1=Anonymous, 2=UsernamePassword");

            migrationBuilder.AddColumn<bool>(
                name: "Enabled",
                table: "ServerConfigurations",
                type: "INTEGER",
                nullable: false,
                defaultValue: false,
                comment: "Whether the embedded server is turned on; it listens only while on");

            // This must run before the AuthMode rewrite because it reads the original values. For
            // example, AuthMode 0 gives Enabled 0, and AuthMode 2 gives Enabled 1.
            migrationBuilder.Sql(
                """
                UPDATE "ServerConfigurations"
                SET "Enabled" = CASE WHEN "AuthMode" IN (1, 2) THEN 1 ELSE 0 END;
                """);

            // This turns 0 and any other out-of-range value into 1. It keeps the row's on/off
            // state, which now lives in Enabled.
            migrationBuilder.Sql(
                """
                UPDATE "ServerConfigurations"
                SET "AuthMode" = 1
                WHERE "AuthMode" NOT IN (1, 2);
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This must run before Enabled is dropped. A disabled row with AuthMode 2 becomes 0,
            // so its 2 is not kept.
            migrationBuilder.Sql(
                """
                UPDATE "ServerConfigurations"
                SET "AuthMode" = 0
                WHERE "Enabled" = 0;
                """);

            migrationBuilder.DropColumn(
                name: "Enabled",
                table: "ServerConfigurations");

            migrationBuilder.AlterColumn<int>(
                name: "AuthMode",
                table: "ServerConfigurations",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(int),
                oldType: "INTEGER",
                oldDefaultValue: 1,
                comment: "Client authentication mode: 0=Disabled, 1=Anonymous, 2=UsernamePassword",
                oldComment: "Client authentication mode: 1=Anonymous, 2=UsernamePassword");

            migrationBuilder.AddColumn<bool>(
                name: "ServerReadEnabled",
                table: "McpSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);
        }
    }
}
