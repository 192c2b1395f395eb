using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20261002141343_KnownDrivers")]
    public partial class KnownDrivers : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Adding a NOT NULL column to a table that already has rows needs a default, so every
            // existing row briefly holds "" until the update below replaces it.
            migrationBuilder.AddColumn<string>(
                name: "KnownDrivers",
                table: "DriverSettings",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // The new column carries the EF default "" on old databases; fill it with the full
            // driver catalog so existing rows list every known driver.
            migrationBuilder.Sql(
                "UPDATE \"DriverSettings\" SET \"KnownDrivers\" = " +
                "'Simulated,ModbusTcp,ModbusRtu,OpcUa,OpcDa,Siemens,Rockwell,Beckhoff,Mitsubishi," +
                "BacNet,Iec61850,Ocpp,Redfish,Matter,LoRaWan,AvevaPi,Http';");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any per-row driver lists. Running Up again restores the
            // full catalog on every row, not the earlier values.
            migrationBuilder.DropColumn(
                name: "KnownDrivers",
                table: "DriverSettings");
        }
    }
}
