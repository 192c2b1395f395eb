/*
 * Entity Framework Core migration that adds SNMP connection settings to the Devices table as eight
 * new columns, plus a check constraint bounding the timeout and retry count. Up adds the columns
 * first and then the constraint that refers to them. Down undoes this in reverse, removing the
 * constraint before the columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20261002114301_SnmpDriver")]
    public partial class SnmpDriver : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable columns need a default so that rows already in Devices get a value when
            // the column is added; here every existing device gets "Sha1".
            migrationBuilder.AddColumn<string>(
                name: "SnmpAuthProtocol",
                table: "Devices",
                type: "TEXT",
                nullable: false,
                defaultValue: "Sha1");

            // Nullable with no default, so existing rows hold null here until a value is written.
            migrationBuilder.AddColumn<string>(
                name: "SnmpCommunity",
                table: "Devices",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SnmpPrivacyPassword",
                table: "Devices",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SnmpPrivacyProtocol",
                table: "Devices",
                type: "TEXT",
                nullable: false,
                defaultValue: "Aes128");

            // The default of 0 lies inside the 0 to 5 range enforced by CK_Devices_Snmp, so
            // existing rows pass the constraint added at the end of Up.
            migrationBuilder.AddColumn<int>(
                name: "SnmpRetries",
                table: "Devices",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "SnmpSecurityLevel",
                table: "Devices",
                type: "TEXT",
                nullable: false,
                defaultValue: "AuthPriv");

            // The default of 2000 lies inside the 100 to 60000 range, so existing rows satisfy the
            // constraint added below.
            migrationBuilder.AddColumn<int>(
                name: "SnmpTimeoutMs",
                table: "Devices",
                type: "INTEGER",
                nullable: false,
                defaultValue: 2000);

            migrationBuilder.AddColumn<string>(
                name: "SnmpVersion",
                table: "Devices",
                type: "TEXT",
                nullable: false,
                defaultValue: "V2c");

            // Added last because it references SnmpTimeoutMs and SnmpRetries. Both bounds must
            // hold: a timeout of 50 or a retry count of 6 is rejected, while 2000 with 0 retries
            // passes.
            migrationBuilder.AddCheckConstraint(
                name: "CK_Devices_Snmp",
                table: "Devices",
                sql: "\"SnmpTimeoutMs\" BETWEEN 100 AND 60000 AND \"SnmpRetries\" BETWEEN 0 AND 5");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removed before any column, so no column it refers to is dropped while it still
            // exists.
            migrationBuilder.DropCheckConstraint(
                name: "CK_Devices_Snmp",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "SnmpAuthProtocol",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "SnmpCommunity",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "SnmpPrivacyPassword",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "SnmpPrivacyProtocol",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "SnmpRetries",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "SnmpSecurityLevel",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "SnmpTimeoutMs",
                table: "Devices");

            // Dropping the columns discards their stored values; running Up again restores only
            // the defaults.
            migrationBuilder.DropColumn(
                name: "SnmpVersion",
                table: "Devices");
        }
    }
}
#pragma warning restore CA1814 // Prefer jagged arrays over multidimensional
