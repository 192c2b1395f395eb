/*
 * Defines a SQLite database schema as an Entity Framework Core migration: Up creates nineteen
 * tables and fifteen indexes, and Down drops the same nineteen tables. Up creates each table that
 * others point to before the tables that reference it, and adds all indexes only after every table
 * exists. Down drops the referencing tables before the tables they point to. Five foreign keys are
 * declared, all with cascade delete: two from snapshot tables to Histories and three from
 * print-attempt and resolved-value tables to the two artifact tables. Guids are stored as TEXT,
 * most times as INTEGER longs, flags as INTEGER and measurements as REAL.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Sqlite;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Lab.Desktop.Database.History.RunMigrations
{
    /// <inheritdoc />
    public partial class Initial : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <summary>
        /// Reverses Up by dropping every table it creates. The order matters only for the five
        /// tables that carry foreign keys: ChannelSnapshots and GroupSnapshots go before Histories,
        /// and the print-attempt and resolved-value tables go before RunLabelArtifacts and
        /// RunReportArtifacts. No DropIndex calls are needed, because SQLite removes a table's
        /// indexes and constraints together with the table.
        /// </summary>
        protected override void Down(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Tables with no foreign keys in either direction can be dropped at any point in this
            // sequence. Acquisitions is one of them, and its Timestamp index goes with it.
            migrationBuilder.DropTable(
                name: "Acquisitions");

            migrationBuilder.DropTable(
                name: "ChannelSnapshots");

            migrationBuilder.DropTable(
                name: "GroupSnapshots");

            migrationBuilder.DropTable(
                name: "ImportReceipts");

            migrationBuilder.DropTable(
                name: "RunAnnotations");

            migrationBuilder.DropTable(
                name: "RunComments");

            migrationBuilder.DropTable(
                name: "RunCriterionResults");

            migrationBuilder.DropTable(
                name: "RunCriterionWindowMarkers");

            migrationBuilder.DropTable(
                name: "RunLabelPrintAttempts");

            migrationBuilder.DropTable(
                name: "RunLabelResolvedValues");

            migrationBuilder.DropTable(
                name: "RunMetadataValues");

            migrationBuilder.DropTable(
                name: "RunOccurrenceEvents");

            migrationBuilder.DropTable(
                name: "RunOccurrenceObservationMarkers");

            migrationBuilder.DropTable(
                name: "RunProductivityRecords");

            migrationBuilder.DropTable(
                name: "RunRecipeWrites");

            migrationBuilder.DropTable(
                name: "RunReportPrintAttempts");

            // Histories is dropped only after ChannelSnapshots and GroupSnapshots. By this point
            // no remaining table still holds a foreign key into it.
            migrationBuilder.DropTable(
                name: "Histories");

            // RunLabelArtifacts comes after RunLabelPrintAttempts and RunLabelResolvedValues, its
            // two referencing tables, for the same reason as Histories.
            migrationBuilder.DropTable(
                name: "RunLabelArtifacts");

            // RunReportArtifacts is the last drop, after RunReportPrintAttempts, the only table
            // that references it.
            migrationBuilder.DropTable(
                name: "RunReportArtifacts");
        }

        /// <summary>
        /// Creates the tables in an order where each principal (Histories, RunLabelArtifacts,
        /// RunReportArtifacts) exists before the tables whose foreign keys point to it, then adds
        /// the secondary indexes. Moving a dependent CreateTable above its principal would declare
        /// a foreign key to a table that does not exist yet.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Unlike most tables, Acquisitions uses a long key that SQLite generates. The
            // Sqlite:Autoincrement annotation makes the column INTEGER PRIMARY KEY AUTOINCREMENT,
            // so SQLite never reissues an id, even after the highest row is deleted. Values and
            // Qualities are required TEXT columns whose layout is decided by the code that writes
            // them.
            migrationBuilder.CreateTable(
                name: "Acquisitions",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Timestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    Values = table.Column<string>(type: "TEXT", nullable: false),
                    Qualities = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is the generated Id and not Timestamp, so two rows may share
                    // a timestamp. Timestamp gets its own non-unique index further down.
                    table.PrimaryKey("PK_Acquisitions", x => x.Id);
                });

            // Histories holds one row per saved run. Every Guid key is written by the application,
            // because TEXT Guid columns get no database-generated value. Names and codes of the
            // model, unit, procedure and users are stored next to their ids, and all of them
            // except Name are nullable. FinishedAt, StoppedByKind and the stopped-by user columns
            // are nullable, while StartedAt, SavedAt, Verdict, TerminalState and TerminationReason
            // are required.
            migrationBuilder.CreateTable(
                name: "Histories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SessionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    ProcedureId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ModelId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ModelName = table.Column<string>(type: "TEXT", nullable: true),
                    ModelRevision = table.Column<string>(type: "TEXT", nullable: true),
                    UnitId = table.Column<Guid>(type: "TEXT", nullable: true),
                    UnitName = table.Column<string>(type: "TEXT", nullable: true),
                    UnitCode = table.Column<string>(type: "TEXT", nullable: true),
                    ProcedureName = table.Column<string>(type: "TEXT", nullable: true),
                    ProcedureCode = table.Column<string>(type: "TEXT", nullable: true),
                    Origin = table.Column<string>(type: "TEXT", nullable: false),
                    StartedByKind = table.Column<string>(type: "TEXT", nullable: false),
                    StartedByUserId = table.Column<Guid>(type: "TEXT", nullable: true),
                    StartedByUserName = table.Column<string>(type: "TEXT", nullable: true),
                    StoppedByKind = table.Column<string>(type: "TEXT", nullable: true),
                    StoppedByUserId = table.Column<Guid>(type: "TEXT", nullable: true),
                    StoppedByUserName = table.Column<string>(type: "TEXT", nullable: true),
                    Verdict = table.Column<string>(type: "TEXT", nullable: false),
                    TerminalState = table.Column<string>(type: "TEXT", nullable: false),
                    TerminationReason = table.Column<string>(type: "TEXT", nullable: false),
                    IntervalMs = table.Column<int>(type: "INTEGER", nullable: false),
                    StartedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    FinishedAt = table.Column<long>(type: "INTEGER", nullable: true),
                    SavedAt = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Histories is the principal for ChannelSnapshots and GroupSnapshots. Its Id
                    // must exist before a snapshot row with that HistoryId can be inserted.
                    table.PrimaryKey("PK_Histories", x => x.Id);
                });

            // ChannelSnapshots stores per-history copies of channel settings. The bool
            // VisibleOnChart is kept as INTEGER (0 or 1), and ChannelIndex, ChannelNumber and
            // Order are separate required integers. No unique constraint is placed on any of them
            // within a history.
            migrationBuilder.CreateTable(
                name: "ChannelSnapshots",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HistoryId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ChartGroup = table.Column<string>(type: "TEXT", nullable: true),
                    ChannelIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    TagKey = table.Column<string>(type: "TEXT", nullable: true),
                    ChannelNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Alias = table.Column<string>(type: "TEXT", nullable: true),
                    EngineeringUnit = table.Column<string>(type: "TEXT", nullable: true),
                    Color = table.Column<string>(type: "TEXT", nullable: true),
                    VisibleOnChart = table.Column<bool>(type: "INTEGER", nullable: false),
                    Order = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ChannelSnapshots", x => x.Id);
                    // Cascade delete means that deleting a Histories row also deletes its channel
                    // snapshots. SQLite enforces this only on connections where foreign key
                    // checking is enabled.
                    table.ForeignKey(
                        name: "FK_ChannelSnapshots_Histories_HistoryId",
                        column: x => x.HistoryId,
                        principalTable: "Histories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // GroupSnapshots has the same shape and lifetime as ChannelSnapshots: it is keyed by
            // its own Guid, tied to one history and ordered by a non-unique Order.
            migrationBuilder.CreateTable(
                name: "GroupSnapshots",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HistoryId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    EngineeringUnit = table.Column<string>(type: "TEXT", nullable: true),
                    Order = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GroupSnapshots", x => x.Id);
                    // Cascade delete ties group snapshots to their history in the same way as
                    // channel snapshots. Deleting one history removes both kinds of snapshot rows.
                    table.ForeignKey(
                        name: "FK_GroupSnapshots_Histories_HistoryId",
                        column: x => x.HistoryId,
                        principalTable: "Histories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ImportReceipts stands alone, with no foreign keys and no secondary index. A lookup
            // by ReceivedFileName or ImportedAt therefore scans the whole table.
            migrationBuilder.CreateTable(
                name: "ImportReceipts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ImportedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    ReceivedFileName = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ImportReceipts", x => x.Id);
                });

            // RunAnnotations stores At as a DateTimeOffset in TEXT, while the other tables keep
            // their times as INTEGER longs. Code that compares or sorts annotation times together
            // with other times has to convert between the two encodings.
            migrationBuilder.CreateTable(
                name: "RunAnnotations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Text = table.Column<string>(type: "TEXT", nullable: false),
                    At = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RunAnnotations", x => x.Id);
                });

            // RunComments keeps At and the nullable EditedAt as INTEGER longs. The author columns
            // are all nullable, so a comment can exist with no author recorded. IsPostRun is a
            // required 0 or 1 flag.
            migrationBuilder.CreateTable(
                name: "RunComments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Text = table.Column<string>(type: "TEXT", nullable: false),
                    At = table.Column<long>(type: "INTEGER", nullable: false),
                    AuthorKind = table.Column<string>(type: "TEXT", nullable: true),
                    AuthorUserId = table.Column<Guid>(type: "TEXT", nullable: true),
                    AuthorUserName = table.Column<string>(type: "TEXT", nullable: true),
                    IsPostRun = table.Column<bool>(type: "INTEGER", nullable: false),
                    EditedAt = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RunComments", x => x.Id);
                });

            // RunCriterionResults holds one evaluated outcome per criterion and cycle; the unique
            // index created later enforces that. The four Samples counters are required integers.
            // WorstExcursion, Value, MinValue, MaxValue, WindowStartedAt and Error are nullable,
            // so a result can be stored without them. Limits and AffectedChannelNames are required
            // TEXT whose format belongs to the writer.
            migrationBuilder.CreateTable(
                name: "RunCriterionResults",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SourceCriterionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CycleIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    CriterionName = table.Column<string>(type: "TEXT", nullable: false),
                    ChannelName = table.Column<string>(type: "TEXT", nullable: false),
                    Limits = table.Column<string>(type: "TEXT", nullable: false),
                    Severity = table.Column<string>(type: "TEXT", nullable: false),
                    Outcome = table.Column<string>(type: "TEXT", nullable: false),
                    Error = table.Column<string>(type: "TEXT", nullable: true),
                    WindowStartedAt = table.Column<long>(type: "INTEGER", nullable: true),
                    ClosedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    SamplesEvaluated = table.Column<int>(type: "INTEGER", nullable: false),
                    SamplesOut = table.Column<int>(type: "INTEGER", nullable: false),
                    SamplesUnavailable = table.Column<int>(type: "INTEGER", nullable: false),
                    SamplesInvalid = table.Column<int>(type: "INTEGER", nullable: false),
                    WorstExcursion = table.Column<double>(type: "REAL", nullable: true),
                    Value = table.Column<double>(type: "REAL", nullable: true),
                    MinValue = table.Column<double>(type: "REAL", nullable: true),
                    MaxValue = table.Column<double>(type: "REAL", nullable: true),
                    AffectedChannelNames = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RunCriterionResults", x => x.Id);
                });

            // RunCriterionWindowMarkers records when a window opened for a criterion and cycle.
            // Its unique (SourceCriterionId, CycleIndex) index matches the one on
            // RunCriterionResults, so each pair can have at most one marker and at most one
            // result.
            migrationBuilder.CreateTable(
                name: "RunCriterionWindowMarkers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SourceCriterionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CycleIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    OpenedAt = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RunCriterionWindowMarkers", x => x.Id);
                });

            // RunLabelArtifacts is the principal for label print attempts and resolved values.
            // Commands is a nullable BLOB next to a nullable GenerationError, so a row can record
            // a failed generation with no command bytes.
            migrationBuilder.CreateTable(
                name: "RunLabelArtifacts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SourceCommandId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SourceTemplateId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ActionName = table.Column<string>(type: "TEXT", nullable: false),
                    TemplateName = table.Column<string>(type: "TEXT", nullable: false),
                    TemplateSourceFileName = table.Column<string>(type: "TEXT", nullable: true),
                    TemplateContentHash = table.Column<string>(type: "TEXT", nullable: true),
                    Trigger = table.Column<string>(type: "TEXT", nullable: false),
                    GeneratedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    Commands = table.Column<byte[]>(type: "BLOB", nullable: true),
                    GenerationError = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RunLabelArtifacts", x => x.Id);
                });

            // RunLabelPrintAttempts records sends of one label artifact to a printer queue. Status
            // is required, with a database default of Sending. For example, an INSERT that omits
            // Status stores Sending, and CompletedAt and Error stay NULL until something updates
            // the row.
            migrationBuilder.CreateTable(
                name: "RunLabelPrintAttempts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ArtifactId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PrinterQueueName = table.Column<string>(type: "TEXT", nullable: false),
                    StartedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    CompletedAt = table.Column<long>(type: "INTEGER", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "Sending"),
                    Error = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RunLabelPrintAttempts", x => x.Id);
                    // Cascade delete removes every print attempt when its label artifact is
                    // deleted. An attempt cannot be inserted for an ArtifactId that has no
                    // artifact while foreign key checking is on.
                    table.ForeignKey(
                        name: "FK_RunLabelPrintAttempts_RunLabelArtifacts_ArtifactId",
                        column: x => x.ArtifactId,
                        principalTable: "RunLabelArtifacts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // RunLabelResolvedValues lists the marker-to-value substitutions for one label
            // artifact. Order is made unique per artifact by an index created later, so two values
            // for the same artifact cannot share an Order.
            migrationBuilder.CreateTable(
                name: "RunLabelResolvedValues",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ArtifactId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Marker = table.Column<string>(type: "TEXT", nullable: false),
                    SourceDescription = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false),
                    Order = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RunLabelResolvedValues", x => x.Id);
                    // Resolved values also cascade with their label artifact, so deleting an
                    // artifact removes both its attempts and its values.
                    table.ForeignKey(
                        name: "FK_RunLabelResolvedValues_RunLabelArtifacts_ArtifactId",
                        column: x => x.ArtifactId,
                        principalTable: "RunLabelArtifacts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // RunMetadataValues keeps Kind as required TEXT with a database default of Text, used
            // when an INSERT leaves it out. Value is nullable, and SourceMetadataFieldId is
            // nullable, so a value row need not point to a field.
            migrationBuilder.CreateTable(
                name: "RunMetadataValues",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SourceMetadataFieldId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Kind = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "Text"),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    Order = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RunMetadataValues", x => x.Id);
                });

            // RunOccurrenceEvents repeats the observation data (ObservationId,
            // ObservationStartedAt, ObservationReason) on each event row instead of referencing
            // RunOccurrenceObservationMarkers through a foreign key. OnDelayMs and OffDelayMs are
            // required integers, and ReferencedChannelIds is required TEXT.
            migrationBuilder.CreateTable(
                name: "RunOccurrenceEvents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    OccurrenceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ObservationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ObservationSequence = table.Column<long>(type: "INTEGER", nullable: false),
                    ObservationStartedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    ObservationReason = table.Column<string>(type: "TEXT", nullable: false),
                    OccurrenceName = table.Column<string>(type: "TEXT", nullable: false),
                    Condition = table.Column<string>(type: "TEXT", nullable: false),
                    At = table.Column<long>(type: "INTEGER", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    Message = table.Column<string>(type: "TEXT", nullable: true),
                    Severity = table.Column<string>(type: "TEXT", nullable: false),
                    OnDelayMs = table.Column<int>(type: "INTEGER", nullable: false),
                    OffDelayMs = table.Column<int>(type: "INTEGER", nullable: false),
                    ReferencedChannelIds = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RunOccurrenceEvents", x => x.Id);
                });

            // RunOccurrenceObservationMarkers is the one table keyed by a SQLite-generated
            // Sequence instead of its Guid. Because the column is AUTOINCREMENT, the values only
            // grow and are never reused, which gives the insertion order of the markers.
            migrationBuilder.CreateTable(
                name: "RunOccurrenceObservationMarkers",
                columns: table => new
                {
                    Sequence = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    OccurrenceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ObservationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ObservationStartedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    ObservationReason = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is Sequence, so the Guid Id column is kept unique only by a
                    // separate unique index created later.
                    table.PrimaryKey("PK_RunOccurrenceObservationMarkers", x => x.Sequence);
                });

            // RunProductivityRecords requires the model, unit and procedure ids and names, unlike
            // Histories, where they are nullable. CycleIndex and CompletedAt are nullable,
            // IsCompleted is a 0 or 1 flag, and Quantity and ReferenceOutputRatePerHour are REAL.
            migrationBuilder.CreateTable(
                name: "RunProductivityRecords",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SessionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OccurrenceKey = table.Column<string>(type: "TEXT", nullable: false),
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
                    table.PrimaryKey("PK_RunProductivityRecords", x => x.Id);
                });

            // RunRecipeWrites has two flags: Succeeded must be supplied on insert, while
            // Superseded defaults to false (stored as 0) when an INSERT omits it. Error is
            // nullable.
            migrationBuilder.CreateTable(
                name: "RunRecipeWrites",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ChannelName = table.Column<string>(type: "TEXT", nullable: false),
                    TargetKey = table.Column<string>(type: "TEXT", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: false),
                    WrittenAt = table.Column<long>(type: "INTEGER", nullable: false),
                    Succeeded = table.Column<bool>(type: "INTEGER", nullable: false),
                    Superseded = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    Error = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RunRecipeWrites", x => x.Id);
                });

            // RunReportArtifacts is the principal for RunReportPrintAttempts. Content is a
            // nullable BLOB, and unlike the label artifacts there is no generation-error column.
            migrationBuilder.CreateTable(
                name: "RunReportArtifacts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SourceCommandId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SourceTemplateId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ActionName = table.Column<string>(type: "TEXT", nullable: false),
                    TemplateName = table.Column<string>(type: "TEXT", nullable: false),
                    ReportFileName = table.Column<string>(type: "TEXT", nullable: false),
                    Trigger = table.Column<string>(type: "TEXT", nullable: false),
                    GeneratedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    Content = table.Column<byte[]>(type: "BLOB", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RunReportArtifacts", x => x.Id);
                });

            // RunReportPrintAttempts mirrors RunLabelPrintAttempts column for column, including
            // the Sending default for Status, but points at report artifacts.
            migrationBuilder.CreateTable(
                name: "RunReportPrintAttempts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ArtifactId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PrinterQueueName = table.Column<string>(type: "TEXT", nullable: false),
                    StartedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    CompletedAt = table.Column<long>(type: "INTEGER", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "Sending"),
                    Error = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RunReportPrintAttempts", x => x.Id);
                    // Deleting a report artifact cascades to all of its print attempts.
                    table.ForeignKey(
                        name: "FK_RunReportPrintAttempts_RunReportArtifacts_ArtifactId",
                        column: x => x.ArtifactId,
                        principalTable: "RunReportArtifacts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This non-unique index lets range queries and ordering on Acquisitions.Timestamp
            // avoid a full scan. Equal timestamps are allowed.
            migrationBuilder.CreateIndex(
                name: "IX_Acquisitions_Timestamp",
                table: "Acquisitions",
                column: "Timestamp");

            // The index on the foreign key column lets the database find a history's snapshots,
            // and carry out the cascade delete, without scanning ChannelSnapshots.
            migrationBuilder.CreateIndex(
                name: "IX_ChannelSnapshots_HistoryId",
                table: "ChannelSnapshots",
                column: "HistoryId");

            // The same foreign key index is created for GroupSnapshots.HistoryId.
            migrationBuilder.CreateIndex(
                name: "IX_GroupSnapshots_HistoryId",
                table: "GroupSnapshots",
                column: "HistoryId");

            // A unique index on (SourceCriterionId, CycleIndex) makes a second insert for the same
            // criterion and cycle fail. Both columns are NOT NULL, so the NULL exemption of SQLite
            // unique indexes never applies here.
            migrationBuilder.CreateIndex(
                name: "IX_RunCriterionResults_SourceCriterionId_CycleIndex",
                table: "RunCriterionResults",
                columns: new[] { "SourceCriterionId", "CycleIndex" },
                unique: true);

            // The window-marker table gets the same unique pair as RunCriterionResults, allowing
            // one marker per criterion per cycle.
            migrationBuilder.CreateIndex(
                name: "IX_RunCriterionWindowMarkers_SourceCriterionId_CycleIndex",
                table: "RunCriterionWindowMarkers",
                columns: new[] { "SourceCriterionId", "CycleIndex" },
                unique: true);

            // This non-unique index on GeneratedAt serves time-ordered or time-ranged lookups of
            // label artifacts.
            migrationBuilder.CreateIndex(
                name: "IX_RunLabelArtifacts_GeneratedAt",
                table: "RunLabelArtifacts",
                column: "GeneratedAt");

            // ArtifactId leads this composite index, so it serves both the foreign key lookup used
            // by cascade deletes and listing an artifact's attempts by StartedAt. That is why no
            // separate ArtifactId index is created. Attempts may share a start time.
            migrationBuilder.CreateIndex(
                name: "IX_RunLabelPrintAttempts_ArtifactId_StartedAt",
                table: "RunLabelPrintAttempts",
                columns: new[] { "ArtifactId", "StartedAt" });

            // ArtifactId leads here as well, so this unique index also covers the foreign key. For
            // example, two values with Order 0 for one artifact are rejected, while Order 0 under
            // two different artifacts is allowed.
            migrationBuilder.CreateIndex(
                name: "IX_RunLabelResolvedValues_ArtifactId_Order",
                table: "RunLabelResolvedValues",
                columns: new[] { "ArtifactId", "Order" },
                unique: true);

            // Each (ObservationId, ObservationSequence) pair can appear only once. A repeated
            // event with the same sequence in one observation fails to insert instead of being
            // stored twice.
            migrationBuilder.CreateIndex(
                name: "IX_RunOccurrenceEvents_ObservationId_ObservationSequence",
                table: "RunOccurrenceEvents",
                columns: new[] { "ObservationId", "ObservationSequence" },
                unique: true);

            // This unique index makes Id behave as an alternate key next to the Sequence primary
            // key, so two markers cannot share a Guid.
            migrationBuilder.CreateIndex(
                name: "IX_RunOccurrenceObservationMarkers_Id",
                table: "RunOccurrenceObservationMarkers",
                column: "Id",
                unique: true);

            // Each occurrence and observation pair gets at most one marker row. Inserting the same
            // pair again fails rather than adding a new Sequence.
            migrationBuilder.CreateIndex(
                name: "IX_RunOccurrenceObservationMarkers_OccurrenceId_ObservationId",
                table: "RunOccurrenceObservationMarkers",
                columns: new[] { "OccurrenceId", "ObservationId" },
                unique: true);

            // This index on the nullable CompletedAt supports queries by completion time. Rows
            // that are not yet completed have NULL here.
            migrationBuilder.CreateIndex(
                name: "IX_RunProductivityRecords_CompletedAt",
                table: "RunProductivityRecords",
                column: "CompletedAt");

            // A unique (SessionId, OccurrenceKey) pair allows only one productivity record per
            // occurrence key within a session. Both columns are NOT NULL, so every row takes part
            // in the check.
            migrationBuilder.CreateIndex(
                name: "IX_RunProductivityRecords_SessionId_OccurrenceKey",
                table: "RunProductivityRecords",
                columns: new[] { "SessionId", "OccurrenceKey" },
                unique: true);

            // This is the report-side counterpart of the label artifacts' GeneratedAt index.
            migrationBuilder.CreateIndex(
                name: "IX_RunReportArtifacts_GeneratedAt",
                table: "RunReportArtifacts",
                column: "GeneratedAt");

            // As with label attempts, ArtifactId leads this index, so it also covers the foreign
            // key and its cascade deletes. It is not unique, so repeated attempts for one artifact
            // at the same StartedAt are allowed.
            migrationBuilder.CreateIndex(
                name: "IX_RunReportPrintAttempts_ArtifactId_StartedAt",
                table: "RunReportPrintAttempts",
                columns: new[] { "ArtifactId", "StartedAt" });
        }
    }
}
