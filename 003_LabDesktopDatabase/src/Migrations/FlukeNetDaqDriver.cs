/*
 * Adds two NetDaq columns to the Devices table and removes them again on rollback. The nullable
 * integer base channel is limited to 1–99 by a check constraint, and the required text scan speed
 * defaults to "Slow".
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#pragma warning disable CA1861

#nullable disable

namespace Lab.Desktop.Database.Migrations;

[DbContext(typeof(ConfigDbContext))]
[Migration("20261009074522_FlukeNetDaqDriver")]
public partial class FlukeNetDaqDriver : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<int>(
            name: "NetDaqBaseChannel",
            table: "Devices",
            type: "INTEGER",
            nullable: true);

        // The column is non-nullable, so existing Devices rows receive "Slow" when it is added.
        migrationBuilder.AddColumn<string>(
            name: "NetDaqScanSpeed",
            table: "Devices",
            type: "TEXT",
            nullable: false,
            defaultValue: "Slow");

        // NULL passes, so devices without a base channel stay valid, while 0 or 100 is rejected.
        migrationBuilder.AddCheckConstraint(
            name: "CK_Devices_NetDaqBaseChannel",
            table: "Devices",
            sql: "\"NetDaqBaseChannel\" IS NULL OR \"NetDaqBaseChannel\" BETWEEN 1 AND 99");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The constraint is dropped before the column it references.
        migrationBuilder.DropCheckConstraint(
            name: "CK_Devices_NetDaqBaseChannel",
            table: "Devices");

        migrationBuilder.DropColumn(
            name: "NetDaqBaseChannel",
            table: "Devices");

        migrationBuilder.DropColumn(
            name: "NetDaqScanSpeed",
            table: "Devices");
    }
}
