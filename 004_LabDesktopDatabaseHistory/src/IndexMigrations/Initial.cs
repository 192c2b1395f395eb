/*
 * Creates the run index's two SQLite tables and the indexes its queries lean on, and Down removes
 * them again. DaqSessions holds one row per run file, and ProductivityProjectionRows holds the
 * productivity rows of each session. Up must create DaqSessions before the rows table because that
 * table's foreign key names it, and Down drops them in reverse order for the same reason. Guids
 * are stored as TEXT, timestamps as INTEGER longs and flags as INTEGER, as the SQLite provider
 * maps them.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.History.IndexMigrations
{
    /// <summary>
    /// The first shape of the run index: the sessions and their productivity rows, before the
    /// metadata search text and the failure cause were added.
    /// </summary>
    [DbContext(typeof(HistoryIndexDbContext))]
    [Migration("20260902231806_Initial")]
    public partial class Initial : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The dependent table goes first, so DaqSessions is never dropped while rows still
            // reference it.
            migrationBuilder.DropTable(
                name: "ProductivityProjectionRows");

            migrationBuilder.DropTable(
                name: "DaqSessions");
        }

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Rows inserted without certain columns get fixed values: Origin Manual, StartedByKind
            // Station, LastCompletedCycleIndex -1 and IsProductivityProjectionCurrent true. The
            // unit, the starting user, the finish time and the import fields are nullable, so a
            // session can be stored without them.
            migrationBuilder.CreateTable(
                name: "DaqSessions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    DatabaseFileName = table.Column<string>(type: "TEXT", nullable: false),
                    ProcedureId = table.Column<Guid>(type: "TEXT", nullable: false),
                    UnitId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Origin = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "Manual"),
                    StartedByKind = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "Station"),
                    StartedByUserId = table.Column<Guid>(type: "TEXT", nullable: true),
                    StartedByUserName = table.Column<string>(type: "TEXT", nullable: true),
                    State = table.Column<string>(type: "TEXT", nullable: false),
                    Verdict = table.Column<string>(type: "TEXT", nullable: false),
                    TerminationReason = table.Column<string>(type: "TEXT", nullable: false),
                    CurrentSegmentIndex = table.Column<int>(type: "INTEGER", nullable: true),
                    CurrentCycleIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    FailedCycleCount = table.Column<int>(type: "INTEGER", nullable: false),
                    CycleCount = table.Column<int>(type: "INTEGER", nullable: false),
                    LastCompletedCycleIndex = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: -1),
                    IsProductivityProjectionCurrent = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    StartedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    LastUpdatedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    FinishedAt = table.Column<long>(type: "INTEGER", nullable: true),
                    ImportedFileName = table.Column<string>(type: "TEXT", nullable: true),
                    ImportedAt = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // The session Guid alone is the key, so a run can be indexed only once,
                    // whatever file name it sits under.
                    table.PrimaryKey("PK_DaqSessions", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ProductivityProjectionRows",
                columns: table => new
                {
                    OccurrenceKey = table.Column<string>(type: "TEXT", nullable: false),
                    SessionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SourceRecordId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ModelId = table.Column<Guid>(type: "TEXT", nullable: false),
                    UnitId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProcedureId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ModelName = table.Column<string>(type: "TEXT", nullable: false),
                    UnitName = table.Column<string>(type: "TEXT", nullable: false),
                    ProcedureName = table.Column<string>(type: "TEXT", nullable: false),
                    CycleIndex = table.Column<int>(type: "INTEGER", nullable: true),
                    StartedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    IsCompleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    CompletedAt = table.Column<long>(type: "INTEGER", nullable: true),
                    Quantity = table.Column<double>(type: "REAL", nullable: false),
                    OutputUnit = table.Column<string>(type: "TEXT", nullable: false),
                    ReferenceOutputRatePerHour = table.Column<double>(type: "REAL", nullable: true),
                    Outcome = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The key pairs the session with the occurrence key, so one occurrence key may
                    // appear under several sessions but only once within a session.
                    table.PrimaryKey("PK_ProductivityProjectionRows", x => new { x.SessionId, x.OccurrenceKey });
                    // Cascade delete removes a session's projection rows along with it, so
                    // deleting a DaqSessions row leaves no orphaned rows.
                    table.ForeignKey(
                        name: "FK_ProductivityProjectionRows_DaqSessions_SessionId",
                        column: x => x.SessionId,
                        principalTable: "DaqSessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Serves queries that order or page sessions by start time, with Id separating runs
            // that started at the same instant.
            migrationBuilder.CreateIndex(
                name: "IX_DaqSessions_StartedAt_Id",
                table: "DaqSessions",
                columns: new[] { "StartedAt", "Id" });

            // Serves lookups of the runs a given user started; sessions with no user are indexed
            // under null.
            migrationBuilder.CreateIndex(
                name: "IX_DaqSessions_StartedByUserId",
                table: "DaqSessions",
                column: "StartedByUserId");

            // Serves filtering sessions by their state text.
            migrationBuilder.CreateIndex(
                name: "IX_DaqSessions_State",
                table: "DaqSessions",
                column: "State");

            // Serves filtering projection rows by procedure.
            migrationBuilder.CreateIndex(
                name: "IX_ProductivityProjectionRows_ProcedureId",
                table: "ProductivityProjectionRows",
                column: "ProcedureId");

            // Unit first, then completion time, serves range queries over one unit's completions;
            // rows whose CompletedAt is still null are indexed too.
            migrationBuilder.CreateIndex(
                name: "IX_ProductivityProjectionRows_UnitId_CompletedAt",
                table: "ProductivityProjectionRows",
                columns: new[] { "UnitId", "CompletedAt" });
        }
    }
}
