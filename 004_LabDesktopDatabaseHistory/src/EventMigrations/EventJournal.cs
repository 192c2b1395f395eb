/*
 * Creates the event journal's three tables for alarm, occurrence and stop-interlock events, then
 * their indexes; Down removes all three. Every table has the same spine: an autoincrementing
 * Sequence primary key, a unique Id, and an indexed At column holding the long form of the event
 * time. Enum values and Guids are stored as TEXT. Once a database has applied this migration,
 * editing it changes nothing there, so any column change needs a new migration.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.History.EventMigrations
{
    /// <inheritdoc />
    public partial class EventJournal : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // In AlarmEvents, Message is the only nullable column, so every other field must be
            // given on insert. From and To are plain TEXT, with no check on their values.
            migrationBuilder.CreateTable(
                name: "AlarmEvents",
                columns: table => new
                {
                    Sequence = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AlarmId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AlarmName = table.Column<string>(type: "TEXT", nullable: false),
                    Priority = table.Column<string>(type: "TEXT", nullable: false),
                    Message = table.Column<string>(type: "TEXT", nullable: true),
                    From = table.Column<string>(type: "TEXT", nullable: false),
                    To = table.Column<string>(type: "TEXT", nullable: false),
                    Source = table.Column<string>(type: "TEXT", nullable: false),
                    At = table.Column<long>(type: "INTEGER", nullable: false),
                    Id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The Sqlite:Autoincrement annotation produces INTEGER PRIMARY KEY
                    // AUTOINCREMENT. SQLite then never reuses a number, even after the newest rows
                    // are deleted, so Sequence only rises over the table's life.
                    table.PrimaryKey("PK_AlarmEvents", x => x.Sequence);
                });

            // In OccurrenceEvents, RunId, ProcedureName and Message are the only nullable columns.
            // ReferencedChannelIds is required text holding a JSON array, so an event with no
            // channels stores [] rather than null.
            migrationBuilder.CreateTable(
                name: "OccurrenceEvents",
                columns: table => new
                {
                    Sequence = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    OccurrenceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ObservationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ObservationSequence = table.Column<long>(type: "INTEGER", nullable: false),
                    ObservationStartedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    ObservationReason = table.Column<string>(type: "TEXT", nullable: false),
                    OccurrenceName = table.Column<string>(type: "TEXT", nullable: false),
                    ModelId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ModelName = table.Column<string>(type: "TEXT", nullable: false),
                    UnitId = table.Column<Guid>(type: "TEXT", nullable: false),
                    UnitName = table.Column<string>(type: "TEXT", nullable: false),
                    Scope = table.Column<string>(type: "TEXT", nullable: false),
                    RunId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ProcedureName = table.Column<string>(type: "TEXT", nullable: true),
                    Message = table.Column<string>(type: "TEXT", nullable: true),
                    Severity = table.Column<string>(type: "TEXT", nullable: false),
                    OnDelayMs = table.Column<int>(type: "INTEGER", nullable: false),
                    OffDelayMs = table.Column<int>(type: "INTEGER", nullable: false),
                    EventKind = table.Column<string>(type: "TEXT", nullable: false),
                    At = table.Column<long>(type: "INTEGER", nullable: false),
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Condition = table.Column<string>(type: "TEXT", nullable: false),
                    ReferencedChannelIds = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // No foreign key links these tables to each other or to anything else, so each
                    // can be filled or dropped independently.
                    table.PrimaryKey("PK_OccurrenceEvents", x => x.Sequence);
                });

            // In StopInterlockEvents, ObservedValue is a nullable INTEGER, so a row may carry no
            // observed value. TripWhenTrue and QualityGood are required and hold EF Core's 0 or 1.
            migrationBuilder.CreateTable(
                name: "StopInterlockEvents",
                columns: table => new
                {
                    Sequence = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    EventKind = table.Column<string>(type: "TEXT", nullable: false),
                    ModelId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ModelName = table.Column<string>(type: "TEXT", nullable: false),
                    UnitId = table.Column<Guid>(type: "TEXT", nullable: false),
                    UnitName = table.Column<string>(type: "TEXT", nullable: false),
                    SourceKey = table.Column<string>(type: "TEXT", nullable: false),
                    SourceName = table.Column<string>(type: "TEXT", nullable: false),
                    TripWhenTrue = table.Column<bool>(type: "INTEGER", nullable: false),
                    QualityGood = table.Column<bool>(type: "INTEGER", nullable: false),
                    ObservedValue = table.Column<bool>(type: "INTEGER", nullable: true),
                    Author = table.Column<string>(type: "TEXT", nullable: true),
                    Message = table.Column<string>(type: "TEXT", nullable: true),
                    At = table.Column<long>(type: "INTEGER", nullable: false),
                    Id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StopInterlockEvents", x => x.Sequence);
                });

            // The indexes come after all three tables because each one names its table. The At
            // indexes serve time-ordered and time-range reads.
            migrationBuilder.CreateIndex(
                name: "IX_AlarmEvents_At",
                table: "AlarmEvents",
                column: "At");

            // A second row with the same Id fails here, whereas the Sequence key alone would
            // accept it under a new number.
            migrationBuilder.CreateIndex(
                name: "IX_AlarmEvents_Id",
                table: "AlarmEvents",
                column: "Id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_OccurrenceEvents_At",
                table: "OccurrenceEvents",
                column: "At");

            migrationBuilder.CreateIndex(
                name: "IX_OccurrenceEvents_Id",
                table: "OccurrenceEvents",
                column: "Id",
                unique: true);

            // Only OccurrenceEvents has an ObservationId column, so only it gets this index.
            migrationBuilder.CreateIndex(
                name: "IX_OccurrenceEvents_ObservationId",
                table: "OccurrenceEvents",
                column: "ObservationId");

            // UnitId is indexed on the occurrence and stop-interlock tables; AlarmEvents has no
            // unit column.
            migrationBuilder.CreateIndex(
                name: "IX_OccurrenceEvents_UnitId",
                table: "OccurrenceEvents",
                column: "UnitId");

            // The stop-interlock table repeats the At, unique Id and UnitId pattern used above.
            migrationBuilder.CreateIndex(
                name: "IX_StopInterlockEvents_At",
                table: "StopInterlockEvents",
                column: "At");

            migrationBuilder.CreateIndex(
                name: "IX_StopInterlockEvents_Id",
                table: "StopInterlockEvents",
                column: "Id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_StopInterlockEvents_UnitId",
                table: "StopInterlockEvents",
                column: "UnitId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // With no foreign keys between the tables, the drop order does not matter. Dropping a
            // table in SQLite also removes its indexes, so no DropIndex calls are needed, but
            // every journal row is lost.
            migrationBuilder.DropTable(
                name: "AlarmEvents");

            migrationBuilder.DropTable(
                name: "OccurrenceEvents");

            migrationBuilder.DropTable(
                name: "StopInterlockEvents");
        }
    }
}
