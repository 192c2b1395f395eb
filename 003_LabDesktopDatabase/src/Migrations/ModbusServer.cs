#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Lab.Desktop.Database.Migrations
{
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20261004050000_ModbusServer")]
    public partial class ModbusServer : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "ModbusServers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    Port = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ModbusServers", x => x.Id);
                    table.CheckConstraint("CK_ModbusServers_Port", "\"Port\" BETWEEN 1 AND 65535");
                });

            migrationBuilder.CreateTable(
                name: "ModbusMapEntries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ServerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Area = table.Column<string>(type: "TEXT", nullable: false),
                    Register = table.Column<int>(type: "INTEGER", nullable: false),
                    DataType = table.Column<string>(type: "TEXT", nullable: false),
                    MostSignificantByte = table.Column<bool>(type: "INTEGER", nullable: false),
                    MostSignificantWord = table.Column<bool>(type: "INTEGER", nullable: false),
                    Length = table.Column<int>(type: "INTEGER", nullable: true),
                    Writable = table.Column<bool>(type: "INTEGER", nullable: false),
                    SourceTagId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SourceVariableId = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ModbusMapEntries", x => x.Id);
                    table.CheckConstraint("CK_ModbusMapEntries_Length", "\"Length\" IS NULL OR \"Length\" BETWEEN 1 AND 65535");
                    table.CheckConstraint("CK_ModbusMapEntries_Register", "\"Register\" BETWEEN 0 AND 65535");
                    table.CheckConstraint("CK_ModbusMapEntries_WritableClass", "\"Writable\" = 0 OR \"Area\" IN ('HoldingRegister', 'Coil')");
                    table.CheckConstraint("CK_ModbusMapEntries_OneSource", "\"SourceTagId\" IS NULL OR \"SourceVariableId\" IS NULL");
                    table.ForeignKey(
                        name: "FK_ModbusMapEntries_ModbusServers_ServerId",
                        column: x => x.ServerId,
                        principalTable: "ModbusServers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_ModbusMapEntries_ServerId_Area_Register",
                table: "ModbusMapEntries",
                columns: new[] { "ServerId", "Area", "Register" },
                unique: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ModbusMapEntries");

            migrationBuilder.DropTable(
                name: "ModbusServers");
        }
    }
}
