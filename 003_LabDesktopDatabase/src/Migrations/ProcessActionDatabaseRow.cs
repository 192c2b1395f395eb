using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20261008001813_ProcessActionDatabaseRow")]
    public partial class ProcessActionDatabaseRow : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "DatabaseColumnMappings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CommandId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Column = table.Column<string>(type: "TEXT", nullable: false),
                    Order = table.Column<int>(type: "INTEGER", nullable: false),
                    TypeName = table.Column<string>(type: "TEXT", nullable: true),
                    Required = table.Column<bool>(type: "INTEGER", nullable: false),
                    SourceKind = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "None"),
                    SourceId = table.Column<Guid>(type: "TEXT", nullable: true),
                    FixedText = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DatabaseColumnMappings", x => x.Id);
                    table.ForeignKey(
                        name: "FK_DatabaseColumnMappings_ProcessActionCommands_CommandId",
                        column: x => x.CommandId,
                        principalTable: "ProcessActionCommands",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_DatabaseColumnMappings_CommandId_Column",
                table: "DatabaseColumnMappings",
                columns: new[] { "CommandId", "Column" },
                unique: true);

            migrationBuilder.AddColumn<Guid>(
                name: "DatabaseDeviceId",
                table: "ProcessActionCommands",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DatabaseTable",
                table: "ProcessActionCommands",
                type: "TEXT",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "DatabaseColumnMappings");

            migrationBuilder.DropColumn(
                name: "DatabaseDeviceId",
                table: "ProcessActionCommands");

            migrationBuilder.DropColumn(
                name: "DatabaseTable",
                table: "ProcessActionCommands");
        }
    }
}
