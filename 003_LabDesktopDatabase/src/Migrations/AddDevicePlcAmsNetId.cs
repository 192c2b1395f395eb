using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations;

[DbContext(typeof(ConfigDbContext))]
[Migration("20261011061719_AddDevicePlcAmsNetId")]
public partial class AddDevicePlcAmsNetId : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<string>(
            name: "PlcAmsNetId",
            table: "Devices",
            type: "TEXT",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "PlcAmsNetId",
            table: "Devices");
    }
}
