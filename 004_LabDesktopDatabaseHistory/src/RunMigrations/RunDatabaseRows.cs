/*
 * Adds three tables to a run file. RunDatabaseRows holds one entry per row the run sends, with the
 * action, trigger, device and target table it came from. RunDatabaseRowValues holds that row's
 * column values in order, and RunDatabaseRowAttempts holds each try at writing it, with a status
 * and an error. Both child tables reference the row by RowId with cascade delete, so Up creates
 * the parent first and Down drops the children first.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.History.RunMigrations;

/// <summary>
/// The database rows a run sends, their values and each try at writing them, added to run files
/// once process actions could write a database row.
/// </summary>
[DbContext(typeof(DaqDbContext))]
[Migration("20261008001813_RunDatabaseRows")]
public partial class RunDatabaseRows : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // SourceCommandId is nullable, so a row can be stored with no command behind it; CreatedAt
        // is a long INTEGER like the other timestamps.
        migrationBuilder.CreateTable(
            name: "RunDatabaseRows",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                SourceCommandId = table.Column<Guid>(type: "TEXT", nullable: true),
                CreatedAt = table.Column<long>(type: "INTEGER", nullable: false),
                ActionName = table.Column<string>(type: "TEXT", nullable: false),
                Trigger = table.Column<string>(type: "TEXT", nullable: false),
                DeviceId = table.Column<Guid>(type: "TEXT", nullable: false),
                DeviceName = table.Column<string>(type: "TEXT", nullable: false),
                TableName = table.Column<string>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RunDatabaseRows", x => x.Id);
            });

        // Lets the rows of a run be read in the order they were created.
        migrationBuilder.CreateIndex(
            name: "IX_RunDatabaseRows_CreatedAt",
            table: "RunDatabaseRows",
            column: "CreatedAt");

        // Value is the only nullable column here, so a column can be stored with a null value and
        // still keep its Kind and position.
        migrationBuilder.CreateTable(
            name: "RunDatabaseRowValues",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                RowId = table.Column<Guid>(type: "TEXT", nullable: false),
                Order = table.Column<int>(type: "INTEGER", nullable: false),
                Column = table.Column<string>(type: "TEXT", nullable: false),
                Kind = table.Column<string>(type: "TEXT", nullable: false),
                Value = table.Column<string>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RunDatabaseRowValues", x => x.Id);
                // Deleting a row removes all of its values along with it.
                table.ForeignKey(
                    name: "FK_RunDatabaseRowValues_RunDatabaseRows_RowId",
                    column: x => x.RowId,
                    principalTable: "RunDatabaseRows",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // RowId and Order together are unique, so one row cannot hold two values at the same
        // position; a second value with Order 0 for the same row is refused by SQLite.
        migrationBuilder.CreateIndex(
            name: "IX_RunDatabaseRowValues_RowId_Order",
            table: "RunDatabaseRowValues",
            columns: new[] { "RowId", "Order" },
            unique: true);

        // An attempt inserted without a status starts as Sending. CompletedAt and Error are
        // nullable, so an attempt can be stored before it has either.
        migrationBuilder.CreateTable(
            name: "RunDatabaseRowAttempts",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                RowId = table.Column<Guid>(type: "TEXT", nullable: false),
                StartedAt = table.Column<long>(type: "INTEGER", nullable: false),
                CompletedAt = table.Column<long>(type: "INTEGER", nullable: true),
                Status = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "Sending"),
                Error = table.Column<string>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RunDatabaseRowAttempts", x => x.Id);
                // Deleting a row also removes every attempt at writing it.
                table.ForeignKey(
                    name: "FK_RunDatabaseRowAttempts_RunDatabaseRows_RowId",
                    column: x => x.RowId,
                    principalTable: "RunDatabaseRows",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // RowId first, then StartedAt, lists one row's attempts in the order they were tried.
        migrationBuilder.CreateIndex(
            name: "IX_RunDatabaseRowAttempts_RowId_StartedAt",
            table: "RunDatabaseRowAttempts",
            columns: new[] { "RowId", "StartedAt" });
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The child tables go before RunDatabaseRows, because both still reference its Id.
        migrationBuilder.DropTable(
            name: "RunDatabaseRowAttempts");

        migrationBuilder.DropTable(
            name: "RunDatabaseRowValues");

        migrationBuilder.DropTable(
            name: "RunDatabaseRows");
    }
}
