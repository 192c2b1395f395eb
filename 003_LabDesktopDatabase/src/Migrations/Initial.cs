/*
 * Creates the SQLite schema that ConfigDbContext maps to, and removes it again. Up creates 66
 * tables, always creating a table before any table whose foreign key points at it, and adds all
 * indexes only after every table exists. ProcessModels comes early because most per-model tables
 * hang off it. Down drops the same 66 tables: first tables no foreign key references, then each
 * remaining table only after all of its dependents are gone. Guids, strings and dates are stored
 * as TEXT, bools and whole numbers as INTEGER, doubles as REAL and byte arrays as BLOB.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20260902231806_Initial")]
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The first run of drops, ending with WebAccessSettings, holds tables that no foreign
            // key in this schema points at, in alphabetical order. Clearing them first leaves the
            // later principal tables with no dependents when their turn comes. SQLite drops a
            // table's indexes and check constraints along with it, so Down needs no DropIndex
            // calls to undo the CreateIndex calls in Up.
            migrationBuilder.DropTable(
                name: "Actions");

            migrationBuilder.DropTable(
                name: "Alarms");

            migrationBuilder.DropTable(
                name: "AliasSetEntries");

            migrationBuilder.DropTable(
                name: "ChannelBindings");

            migrationBuilder.DropTable(
                name: "ConnectionTypeOverrides");

            // Waypoints go in this first run, ahead of DashboardConnectionSegments further down,
            // because FK_DashboardConnectionWaypoints_DashboardConnectionSegments_SegmentId points
            // from them to segments.
            migrationBuilder.DropTable(
                name: "DashboardConnectionWaypoints");

            migrationBuilder.DropTable(
                name: "DatalogChannels");

            migrationBuilder.DropTable(
                name: "DeclaredFolders");

            migrationBuilder.DropTable(
                name: "DeveloperContactSettings");

            migrationBuilder.DropTable(
                name: "DriverSettings");

            migrationBuilder.DropTable(
                name: "EvaluationCriteria");

            migrationBuilder.DropTable(
                name: "LabelFieldMappings");

            migrationBuilder.DropTable(
                name: "LocalizationSettings");

            migrationBuilder.DropTable(
                name: "LocalUsers");

            migrationBuilder.DropTable(
                name: "LogicFolders");

            migrationBuilder.DropTable(
                name: "McpSettings");

            migrationBuilder.DropTable(
                name: "MetadataCounterStates");

            migrationBuilder.DropTable(
                name: "MetadataSequenceParts");

            migrationBuilder.DropTable(
                name: "ProcedureActions");

            migrationBuilder.DropTable(
                name: "ProcedureMetadataFields");

            migrationBuilder.DropTable(
                name: "ProcedureOccurrences");

            migrationBuilder.DropTable(
                name: "ProcessViewCards");

            migrationBuilder.DropTable(
                name: "QuantityIndicatorSources");

            migrationBuilder.DropTable(
                name: "RecipeSegmentTargets");

            migrationBuilder.DropTable(
                name: "RecipeSetpoints");

            migrationBuilder.DropTable(
                name: "ReportTemplateSections");

            migrationBuilder.DropTable(
                name: "RetainedVariableValues");

            migrationBuilder.DropTable(
                name: "ServerConfigurations");

            migrationBuilder.DropTable(
                name: "StartupSettings");

            migrationBuilder.DropTable(
                name: "StopInterlockLatches");

            // Tags is dropped here, ahead of Devices below, since FK_Tags_Devices_DeviceId points
            // from Tags to Devices.
            migrationBuilder.DropTable(
                name: "Tags");

            migrationBuilder.DropTable(
                name: "Triggers");

            migrationBuilder.DropTable(
                name: "UnitAutomationCommandSources");

            migrationBuilder.DropTable(
                name: "UnitAutomationMetadataMappings");

            migrationBuilder.DropTable(
                name: "UnitAutomationProcedureSelections");

            migrationBuilder.DropTable(
                name: "UnitAutomationReturnMappings");

            migrationBuilder.DropTable(
                name: "UnitHomeFilings");

            migrationBuilder.DropTable(
                name: "UserAssets");

            migrationBuilder.DropTable(
                name: "Variables");

            migrationBuilder.DropTable(
                name: "WebAccessSettings");

            // From here on, each table is dropped only after every table whose foreign keys point
            // at it. Segments reference both nodes and networks, so DashboardConnectionSegments
            // goes before DashboardConnectionNodes and DashboardConnectionNetworks.
            migrationBuilder.DropTable(
                name: "DashboardConnectionSegments");

            migrationBuilder.DropTable(
                name: "ProcessActionCommands");

            // No foreign key references LocalRoles, because LocalUsers.RoleId declares none, so no
            // dependency fixes its place in this run.
            migrationBuilder.DropTable(
                name: "LocalRoles");

            migrationBuilder.DropTable(
                name: "MetadataFields");

            migrationBuilder.DropTable(
                name: "Occurrences");

            migrationBuilder.DropTable(
                name: "ProcessViews");

            // Procedures goes after the four tables that reference it (ProcedureActions,
            // ProcedureMetadataFields, ProcedureOccurrences, QuantityIndicatorSources). It goes
            // before AliasSets, Datalogs, Evaluations and Recipes, which it references itself.
            migrationBuilder.DropTable(
                name: "Procedures");

            migrationBuilder.DropTable(
                name: "QuantityIndicators");

            migrationBuilder.DropTable(
                name: "RecipeSegments");

            // ProcessChannels is referenced by six tables: AliasSetEntries, ChannelBindings,
            // DatalogChannels, EvaluationCriteria, RecipeSegmentTargets and RecipeSetpoints. All
            // of them were dropped in the first run.
            migrationBuilder.DropTable(
                name: "ProcessChannels");

            // Devices leaves after Tags and before ModbusRtuLines, which its ModbusRtuLineId
            // references.
            migrationBuilder.DropTable(
                name: "Devices");

            migrationBuilder.DropTable(
                name: "UnitAutomations");

            // Nodes can go now that DashboardConnectionSegments, the only table pointing at them,
            // is gone. They must go before DashboardComponents and DashboardConnectionNetworks,
            // which they reference.
            migrationBuilder.DropTable(
                name: "DashboardConnectionNodes");

            migrationBuilder.DropTable(
                name: "LabelTemplates");

            migrationBuilder.DropTable(
                name: "ProcessActions");

            migrationBuilder.DropTable(
                name: "ReportTemplates");

            // AliasSets, Datalogs, Evaluations and Recipes are each referenced by Procedures,
            // dropped above, and by child tables from the first run.
            migrationBuilder.DropTable(
                name: "AliasSets");

            migrationBuilder.DropTable(
                name: "Datalogs");

            migrationBuilder.DropTable(
                name: "Evaluations");

            migrationBuilder.DropTable(
                name: "Recipes");

            migrationBuilder.DropTable(
                name: "ModbusRtuLines");

            // Units comes after its three dependents, ChannelBindings, QuantityIndicators and
            // UnitAutomations.
            migrationBuilder.DropTable(
                name: "Units");

            migrationBuilder.DropTable(
                name: "DashboardComponents");

            migrationBuilder.DropTable(
                name: "DashboardConnectionNetworks");

            // Dashboards goes after DashboardComponents and DashboardConnectionNetworks, the two
            // tables that reference it.
            migrationBuilder.DropTable(
                name: "Dashboards");

            // ProcessModels is the principal table of thirteen foreign keys, so it is dropped
            // last.
            migrationBuilder.DropTable(
                name: "ProcessModels");
        }

        /// <summary>
        /// Each CreateTable emits a plain CREATE TABLE, so Up assumes none of these tables exist
        /// and fails on the first name already taken. Tables come first and indexes last. The
        /// tables are ordered so that every principalTable named in a ForeignKey call has already
        /// been created above it.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // FolderId has no foreign key, so SQLite accepts any Guid there, including one that
            // matches no LogicFolders row. Deleting a folder leaves the value unchanged. Alarms,
            // Triggers and Variables repeat this Name, Description, FolderId shape with the same
            // unchecked FolderId.
            migrationBuilder.CreateTable(
                name: "Actions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    FolderId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    Script = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Guid keys are TEXT and compared as text. EF Core's SQLite provider writes
                    // Guids as upper-case hex, so a row inserted by hand with lower-case hex is
                    // not found by a Guid query for the same value. This applies to every Guid key
                    // and Guid foreign key in the schema.
                    table.PrimaryKey("PK_Actions", x => x.Id);
                });

            // OnDelayMs and OffDelayMs are millisecond counts in a 32-bit int, so the largest
            // storable delay is 2,147,483,647 ms, about 24.8 days. No check constraint limits
            // them, so negative values are stored too. Priority and Notification are required
            // text, while Message may be null.
            migrationBuilder.CreateTable(
                name: "Alarms",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    FolderId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    Condition = table.Column<string>(type: "TEXT", nullable: false),
                    Priority = table.Column<string>(type: "TEXT", nullable: false),
                    Message = table.Column<string>(type: "TEXT", nullable: true),
                    OnDelayMs = table.Column<int>(type: "INTEGER", nullable: false),
                    OffDelayMs = table.Column<int>(type: "INTEGER", nullable: false),
                    RequiresAck = table.Column<bool>(type: "INTEGER", nullable: false),
                    Notification = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Alarms", x => x.Id);
                });

            // Thirteen later tables carry a ModelId foreign key to this table: AliasSets,
            // ProcessChannels, Units, Dashboards, Datalogs, Evaluations, ProcessActions,
            // MetadataFields, Occurrences, Recipes, Procedures, ProcessViews and
            // QuantityIndicators. An insert that omits the defaulted columns gets
            // StopInterlockTripWhenTrue = 1 and a productivity window of length 24 with unit
            // "Hour". StopInterlockTagId and StopInterlockVariableId have no foreign key.
            migrationBuilder.CreateTable(
                name: "ProcessModels",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    FolderPath = table.Column<string>(type: "TEXT", nullable: true),
                    Revision = table.Column<string>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    StopInterlockEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    StopInterlockTripWhenTrue = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    ProductivityWindowLength = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 24),
                    ProductivityWindowUnit = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "Hour"),
                    LabelStartPrinterQueue = table.Column<string>(type: "TEXT", nullable: true),
                    LabelCompletionPrinterQueue = table.Column<string>(type: "TEXT", nullable: true),
                    ReportStartPrinterQueue = table.Column<string>(type: "TEXT", nullable: true),
                    ReportCompletionPrinterQueue = table.Column<string>(type: "TEXT", nullable: true),
                    StopInterlockTagId = table.Column<Guid>(type: "TEXT", nullable: true),
                    StopInterlockVariableId = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProcessModels", x => x.Id);
                });

            // A set holds only a name under one model; the aliases themselves live in
            // AliasSetEntries, so a set with no entries is valid.
            migrationBuilder.CreateTable(
                name: "AliasSets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ModelId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AliasSets", x => x.Id);
                    // This cascade starts a chain. Deleting a ProcessModel deletes its alias sets,
                    // which deletes their AliasSetEntries. It also sets AliasSetId to null on any
                    // remaining Procedures row that used those sets.
                    table.ForeignKey(
                        name: "FK_AliasSets_ProcessModels_ModelId",
                        column: x => x.ModelId,
                        principalTable: "ProcessModels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Number and Order are separate integers, and no index makes either unique per model,
            // so two channels of one model may share a Number or an Order. Role and DataType are
            // required text, and AllowUnitAlias is a required bool.
            migrationBuilder.CreateTable(
                name: "ProcessChannels",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ModelId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Number = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Alias = table.Column<string>(type: "TEXT", nullable: true),
                    AllowUnitAlias = table.Column<bool>(type: "INTEGER", nullable: false),
                    Role = table.Column<string>(type: "TEXT", nullable: false),
                    DataType = table.Column<string>(type: "TEXT", nullable: false),
                    EngineeringUnit = table.Column<string>(type: "TEXT", nullable: true),
                    ColorHex = table.Column<string>(type: "TEXT", nullable: true),
                    ChartGroup = table.Column<string>(type: "TEXT", nullable: true),
                    Order = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProcessChannels", x => x.Id);
                    // Deleting a channel deletes its rows in AliasSetEntries, ChannelBindings,
                    // DatalogChannels, EvaluationCriteria (through ChannelId),
                    // RecipeSegmentTargets and RecipeSetpoints. The one exception is
                    // EvaluationCriteria rows that name the channel only as ReferenceChannelId:
                    // they survive with that column set to null.
                    table.ForeignKey(
                        name: "FK_ProcessChannels_ProcessModels_ModelId",
                        column: x => x.ModelId,
                        principalTable: "ProcessModels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row gives one channel an alias inside one set. The unique index added at the
            // end of Up allows one row per (AliasSetId, ChannelId). Alias is nullable, so an entry
            // can exist without alias text.
            migrationBuilder.CreateTable(
                name: "AliasSetEntries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AliasSetId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ChannelId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Alias = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AliasSetEntries", x => x.Id);
                    table.ForeignKey(
                        name: "FK_AliasSetEntries_AliasSets_AliasSetId",
                        column: x => x.AliasSetId,
                        principalTable: "AliasSets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Both links cascade, so an entry disappears when either its alias set or its
                    // channel is deleted. Deleting a model can reach the same entry along both
                    // paths; SQLite still deletes the row once.
                    table.ForeignKey(
                        name: "FK_AliasSetEntries_ProcessChannels_ChannelId",
                        column: x => x.ChannelId,
                        principalTable: "ProcessChannels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Units repeats the productivity, stop-interlock and printer-queue columns of
            // ProcessModels and adds FollowsModel flags. An insert that omits the defaulted
            // columns gets ProductivityFollowsModel = 1, StopInterlockFollowsModel = 0,
            // PrintersFollowModel = 0 and a window of 24 "Hour". Unlike on ProcessModels,
            // StopInterlockTripWhenTrue has no default here, so an insert that omits it fails the
            // NOT NULL rule.
            migrationBuilder.CreateTable(
                name: "Units",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ModelId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    Order = table.Column<int>(type: "INTEGER", nullable: false),
                    ProductivityFollowsModel = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    ProductivityWindowUnit = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "Hour"),
                    ProductivityWindowLength = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 24),
                    StopInterlockFollowsModel = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    StopInterlockTagId = table.Column<Guid>(type: "TEXT", nullable: true),
                    StopInterlockVariableId = table.Column<Guid>(type: "TEXT", nullable: true),
                    StopInterlockTripWhenTrue = table.Column<bool>(type: "INTEGER", nullable: false),
                    PrintersFollowModel = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    LabelStartPrinterQueue = table.Column<string>(type: "TEXT", nullable: true),
                    LabelCompletionPrinterQueue = table.Column<string>(type: "TEXT", nullable: true),
                    ReportStartPrinterQueue = table.Column<string>(type: "TEXT", nullable: true),
                    ReportCompletionPrinterQueue = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Units", x => x.Id);
                    // Deleting a model deletes its units. That cascades to their ChannelBindings,
                    // their QuantityIndicators and their UnitAutomations, and through the
                    // automations to four child tables. StopInterlockLatches and UnitHomeFilings
                    // rows carrying the unit's Guid have no foreign key and stay.
                    table.ForeignKey(
                        name: "FK_Units_ProcessModels_ModelId",
                        column: x => x.ModelId,
                        principalTable: "ProcessModels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A binding ties a channel to a TagKey and/or VariableKey string, optionally for one
            // unit. Both keys are plain text with no foreign key, and the schema allows both to be
            // null. A row with null UnitId belongs to no unit and goes only when its channel is
            // deleted.
            migrationBuilder.CreateTable(
                name: "ChannelBindings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ChannelId = table.Column<Guid>(type: "TEXT", nullable: false),
                    UnitId = table.Column<Guid>(type: "TEXT", nullable: true),
                    TagKey = table.Column<string>(type: "TEXT", nullable: true),
                    VariableKey = table.Column<string>(type: "TEXT", nullable: true),
                    Alias = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ChannelBindings", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ChannelBindings_ProcessChannels_ChannelId",
                        column: x => x.ChannelId,
                        principalTable: "ProcessChannels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a unit removes only the bindings that name it; bindings with null
                    // UnitId on the same channel remain.
                    table.ForeignKey(
                        name: "FK_ChannelBindings_Units_UnitId",
                        column: x => x.UnitId,
                        principalTable: "Units",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This table is keyed by the TypeKey string rather than a Guid. SQLite does not
            // enforce the maxLength of a TEXT column, so a 100-character TypeKey or a 40-character
            // Color is stored as given. StrokeWidth is a REAL with no range check.
            migrationBuilder.CreateTable(
                name: "ConnectionTypeOverrides",
                columns: table => new
                {
                    TypeKey = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Color = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    StrokeWidth = table.Column<double>(type: "REAL", nullable: false)
                },
                constraints: table =>
                {
                    // The key compares with SQLite's default BINARY collation, so "Pipe" and
                    // "pipe" are two distinct rows.
                    table.PrimaryKey("PK_ConnectionTypeOverrides", x => x.TypeKey);
                });

            // ModelId is optional, so a dashboard may belong to one model or to none.
            // VisibleRoleIds is one required TEXT column, not a link table, so SQLite neither
            // checks those ids against LocalRoles nor changes them when a role is deleted. No
            // unique index covers IsStartup, so several rows may have it set.
            migrationBuilder.CreateTable(
                name: "Dashboards",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Icon = table.Column<string>(type: "TEXT", nullable: true),
                    FolderPath = table.Column<string>(type: "TEXT", nullable: true),
                    Order = table.Column<int>(type: "INTEGER", nullable: false),
                    ModelId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Columns = table.Column<int>(type: "INTEGER", nullable: false),
                    Rows = table.Column<int>(type: "INTEGER", nullable: false),
                    IsStartup = table.Column<bool>(type: "INTEGER", nullable: false),
                    ShowOnHome = table.Column<bool>(type: "INTEGER", nullable: false),
                    ShowStatusBarInFullScreen = table.Column<bool>(type: "INTEGER", nullable: false),
                    VisibleRoleIds = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Dashboards", x => x.Id);
                    // Unlike the other ModelId links, this one is Restrict. Deleting a
                    // ProcessModel fails as a whole while any dashboard still references it, and
                    // none of that model's cascades take effect. Such dashboards must be deleted,
                    // or have ModelId set to null, before their model can go.
                    table.ForeignKey(
                        name: "FK_Dashboards_ProcessModels_ModelId",
                        column: x => x.ModelId,
                        principalTable: "ProcessModels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Components are placed on a dashboard by the integer X, Y, W, H and Z columns, and
            // PropertiesJson is required text. The color columns have a 7-character limit, enough
            // for a "#RRGGBB" string such as the defaults "#FFFFFF" and "#2B2B2B", though SQLite
            // does not enforce it. An insert that omits the other defaulted columns gets
            // CaptionFontSizePx 0, FrameThickness 1 and ContentScale 1.0.
            migrationBuilder.CreateTable(
                name: "DashboardComponents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DashboardId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    PropertiesJson = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Caption = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    X = table.Column<int>(type: "INTEGER", nullable: false),
                    Y = table.Column<int>(type: "INTEGER", nullable: false),
                    W = table.Column<int>(type: "INTEGER", nullable: false),
                    H = table.Column<int>(type: "INTEGER", nullable: false),
                    Z = table.Column<int>(type: "INTEGER", nullable: false),
                    BackgroundColorLight = table.Column<string>(type: "TEXT", maxLength: 7, nullable: false, defaultValue: "#FFFFFF"),
                    BackgroundColorDark = table.Column<string>(type: "TEXT", maxLength: 7, nullable: false, defaultValue: "#2B2B2B"),
                    CaptionColorLight = table.Column<string>(type: "TEXT", maxLength: 7, nullable: false, defaultValue: "#6B6B6B"),
                    CaptionColorDark = table.Column<string>(type: "TEXT", maxLength: 7, nullable: false, defaultValue: "#A0A0A0"),
                    CaptionFontSizePx = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    FrameThickness = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    ShowFrame = table.Column<bool>(type: "INTEGER", nullable: false),
                    ShowBackground = table.Column<bool>(type: "INTEGER", nullable: false),
                    ContentScale = table.Column<double>(type: "REAL", nullable: false, defaultValue: 1.0)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DashboardComponents", x => x.Id);
                    // Deleting a dashboard deletes the components whose DashboardId names it.
                    table.ForeignKey(
                        name: "FK_DashboardComponents_Dashboards_DashboardId",
                        column: x => x.DashboardId,
                        principalTable: "Dashboards",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ConnectionTypeKey has the same 64-character limit as ConnectionTypeOverrides.TypeKey
            // but no foreign key, so it may name a type with no override row. Revision is a 64-bit
            // integer.
            migrationBuilder.CreateTable(
                name: "DashboardConnectionNetworks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DashboardId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ConnectionTypeKey = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    Revision = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DashboardConnectionNetworks", x => x.Id);
                    table.ForeignKey(
                        name: "FK_DashboardConnectionNetworks_Dashboards_DashboardId",
                        column: x => x.DashboardId,
                        principalTable: "Dashboards",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Only NetworkId and ComponentId have foreign keys. DashboardId is checked by nothing,
            // so it may differ from the DashboardId of the node's network. ComponentId and
            // AnchorId are each optional. X and Y are REAL here, while DashboardComponents uses
            // integer positions.
            migrationBuilder.CreateTable(
                name: "DashboardConnectionNodes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DashboardId = table.Column<Guid>(type: "TEXT", nullable: false),
                    NetworkId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ComponentId = table.Column<Guid>(type: "TEXT", nullable: true),
                    AnchorId = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    Role = table.Column<int>(type: "INTEGER", nullable: false),
                    Direction = table.Column<int>(type: "INTEGER", nullable: false),
                    ConnectionTypeKeySnapshot = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    X = table.Column<double>(type: "REAL", nullable: false),
                    Y = table.Column<double>(type: "REAL", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DashboardConnectionNodes", x => x.Id);
                    // Restrict means deleting a DashboardComponents row fails while any node still
                    // names it in ComponentId. Those nodes must be deleted or have ComponentId set
                    // to null first.
                    table.ForeignKey(
                        name: "FK_DashboardConnectionNodes_DashboardComponents_ComponentId",
                        column: x => x.ComponentId,
                        principalTable: "DashboardComponents",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Deleting a network deletes the nodes whose NetworkId names it.
                    table.ForeignKey(
                        name: "FK_DashboardConnectionNodes_DashboardConnectionNetworks_NetworkId",
                        column: x => x.NetworkId,
                        principalTable: "DashboardConnectionNetworks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A segment names a start node and an end node of a network. RouteMode is an int and
            // NeedsAdjustment a flag. As on nodes, DashboardId has no foreign key.
            migrationBuilder.CreateTable(
                name: "DashboardConnectionSegments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DashboardId = table.Column<Guid>(type: "TEXT", nullable: false),
                    NetworkId = table.Column<Guid>(type: "TEXT", nullable: false),
                    StartNodeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    EndNodeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    RouteMode = table.Column<int>(type: "INTEGER", nullable: false),
                    Revision = table.Column<long>(type: "INTEGER", nullable: false),
                    NeedsAdjustment = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DashboardConnectionSegments", x => x.Id);
                    // The check compares the two Guid texts, so a segment whose StartNodeId and
                    // EndNodeId hold the same Guid is rejected on insert or update. Nothing here
                    // requires both nodes to belong to the segment's NetworkId.
                    table.CheckConstraint("CK_DashboardConnectionSegments_DistinctNodes", "\"StartNodeId\" <> \"EndNodeId\"");
                    // Deleting a network deletes the segments whose NetworkId names it, and those
                    // segments' waypoints with them.
                    table.ForeignKey(
                        name: "FK_DashboardConnectionSegments_DashboardConnectionNetworks_NetworkId",
                        column: x => x.NetworkId,
                        principalTable: "DashboardConnectionNetworks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_DashboardConnectionSegments_DashboardConnectionNodes_EndNodeId",
                        column: x => x.EndNodeId,
                        principalTable: "DashboardConnectionNodes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Both node links are Restrict, so a node cannot be deleted while any segment
                    // starts or ends at it. Delete those segments first.
                    table.ForeignKey(
                        name: "FK_DashboardConnectionSegments_DashboardConnectionNodes_StartNodeId",
                        column: x => x.StartNodeId,
                        principalTable: "DashboardConnectionNodes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Waypoints are ordered points of a segment. Order gives their position and X, Y are
            // REAL coordinates.
            migrationBuilder.CreateTable(
                name: "DashboardConnectionWaypoints",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SegmentId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Order = table.Column<int>(type: "INTEGER", nullable: false),
                    X = table.Column<double>(type: "REAL", nullable: false),
                    Y = table.Column<double>(type: "REAL", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DashboardConnectionWaypoints", x => x.Id);
                    // Deleting a segment deletes all of its waypoints.
                    table.ForeignKey(
                        name: "FK_DashboardConnectionWaypoints_DashboardConnectionSegments_SegmentId",
                        column: x => x.SegmentId,
                        principalTable: "DashboardConnectionSegments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // IntervalMs has no check constraint, so 0 or a negative interval is stored as given.
            migrationBuilder.CreateTable(
                name: "Datalogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ModelId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    IntervalMs = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Datalogs", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Datalogs_ProcessModels_ModelId",
                        column: x => x.ModelId,
                        principalTable: "ProcessModels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row places one channel in one datalog at position Order. No unique index covers
            // (DatalogId, ChannelId), so the schema lets a channel appear twice in the same
            // datalog. The schema does not require the channel and the datalog to share a model.
            migrationBuilder.CreateTable(
                name: "DatalogChannels",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DatalogId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ChannelId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Order = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DatalogChannels", x => x.Id);
                    table.ForeignKey(
                        name: "FK_DatalogChannels_Datalogs_DatalogId",
                        column: x => x.DatalogId,
                        principalTable: "Datalogs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // A row goes when either its datalog or its channel is deleted.
                    table.ForeignKey(
                        name: "FK_DatalogChannels_ProcessChannels_ChannelId",
                        column: x => x.ChannelId,
                        principalTable: "ProcessChannels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Scope and Path use SQLite's NOCASE collation, so equality, sorting and the unique
            // index on these columns ignore ASCII letter case there. Area keeps the default
            // collation and is compared case-sensitively.
            migrationBuilder.CreateTable(
                name: "DeclaredFolders",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Area = table.Column<string>(type: "TEXT", nullable: false),
                    Scope = table.Column<string>(type: "TEXT", nullable: true, collation: "NOCASE"),
                    Path = table.Column<string>(type: "TEXT", nullable: false, collation: "NOCASE")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DeclaredFolders", x => x.Id);
                });

            // This integer key lacks the Sqlite:Autoincrement annotation that the other int-keyed
            // settings tables carry. SQLite still assigns a value when an insert leaves it out,
            // but may reuse the highest value after that row is deleted. IntegratorId's
            // 32-character limit is not enforced by SQLite.
            migrationBuilder.CreateTable(
                name: "DeveloperContactSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    Contact = table.Column<string>(type: "TEXT", nullable: true),
                    IntegratorId = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DeveloperContactSettings", x => x.Id);
                });

            // Check constraints below restrict a line's values before any device can reference it
            // through Devices.ModbusRtuLineId.
            migrationBuilder.CreateTable(
                name: "ModbusRtuLines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    SerialPort = table.Column<string>(type: "TEXT", nullable: false),
                    BaudRate = table.Column<int>(type: "INTEGER", nullable: false),
                    SerialFormat = table.Column<string>(type: "TEXT", nullable: false),
                    ResponseTimeoutMs = table.Column<int>(type: "INTEGER", nullable: false),
                    MinimumTransactionIntervalMs = table.Column<int>(type: "INTEGER", nullable: false),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SerialLines", x => x.Id);
                    // trim removes leading and trailing spaces only for the test. A value of three
                    // spaces trims to length 0 and is rejected, while " port " passes and is
                    // stored with its spaces.
                    table.CheckConstraint("CK_ModbusRtuLines_SerialPort", "length(trim(\"SerialPort\")) > 0");
                    // BETWEEN is inclusive on both ends: 100 and 60000 are accepted, 99 and 60001
                    // are rejected.
                    table.CheckConstraint("CK_ModbusRtuLines_ResponseTimeoutMs", "\"ResponseTimeoutMs\" BETWEEN 100 AND 60000");
                    // The range is inclusive 0 to 1000: 1000 passes, while 1001 and -1 fail.
                    // Devices applies the same range to its own MinimumTransactionIntervalMs.
                    table.CheckConstraint("CK_ModbusRtuLines_MinimumTransactionIntervalMs", "\"MinimumTransactionIntervalMs\" BETWEEN 0 AND 1000");
                    // Zero and negative rates are rejected; there is no upper bound and no list of
                    // allowed rates.
                    table.CheckConstraint("CK_ModbusRtuLines_BaudRate", "\"BaudRate\" > 0");
                    // SerialFormat must equal one of exactly six strings. Under the default BINARY
                    // collation the match is case-sensitive, so "8n1" in lower case is rejected.
                    table.CheckConstraint("CK_ModbusRtuLines_SerialFormat", "\"SerialFormat\" IN ('8N1', '8N2', '8E1', '8E2', '8O1', '8O2')");
                });

            // Driver-specific settings sit side by side in one row, and most are nullable; the
            // database checks only the ModbusRtu combination. UnitId is a byte in .NET (0 to 255)
            // and is not a foreign key to Units. An insert that omits the defaulted columns gets
            // LoRaWanSilenceTimeoutSeconds 3600 (one hour) and MinimumTransactionIntervalMs 0.
            migrationBuilder.CreateTable(
                name: "Devices",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    FolderPath = table.Column<string>(type: "TEXT", nullable: true),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    Driver = table.Column<string>(type: "TEXT", nullable: false),
                    Host = table.Column<string>(type: "TEXT", nullable: true),
                    Port = table.Column<int>(type: "INTEGER", nullable: false),
                    MinimumTransactionIntervalMs = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    LoRaWanSilenceTimeoutSeconds = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 3600),
                    UnitId = table.Column<byte>(type: "INTEGER", nullable: false),
                    ModbusRtuLineId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Rack = table.Column<int>(type: "INTEGER", nullable: false),
                    Slot = table.Column<int>(type: "INTEGER", nullable: false),
                    AmsNetId = table.Column<string>(type: "TEXT", nullable: true),
                    DeviceId = table.Column<int>(type: "INTEGER", nullable: false),
                    ServerId = table.Column<string>(type: "TEXT", nullable: true),
                    ResourcePath = table.Column<string>(type: "TEXT", nullable: true),
                    Identifier = table.Column<string>(type: "TEXT", nullable: true),
                    MatterNetworkName = table.Column<string>(type: "TEXT", nullable: true),
                    UsePlainHttp = table.Column<bool>(type: "INTEGER", nullable: false),
                    Username = table.Column<string>(type: "TEXT", nullable: true),
                    Password = table.Column<string>(type: "TEXT", nullable: true),
                    BearerToken = table.Column<string>(type: "TEXT", nullable: true),
                    PollingIntervalMs = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Devices", x => x.Id);
                    // The default of 0 lies inside this inclusive 0 to 1000 range, so an insert
                    // that omits the column passes.
                    table.CheckConstraint("CK_Devices_MinimumTransactionIntervalMs", "\"MinimumTransactionIntervalMs\" BETWEEN 0 AND 1000");
                    // Each row must satisfy one of two branches. With Driver 'ModbusRtu',
                    // ModbusRtuLineId must be set and UnitId must lie in 1..247: UnitId 17 passes,
                    // while 0, 248 or a null line id fails. With any other Driver, ModbusRtuLineId
                    // must be null and UnitId is unchecked. The match is case-sensitive, so
                    // 'modbusrtu' falls into the second branch and then must have no line.
                    table.CheckConstraint("CK_Devices_ModbusRtuLine", "(\"Driver\" = 'ModbusRtu' AND \"ModbusRtuLineId\" IS NOT NULL AND \"UnitId\" BETWEEN 1 AND 247) OR (\"Driver\" <> 'ModbusRtu' AND \"ModbusRtuLineId\" IS NULL)");
                    // Deleting a serial line deletes every device on it and, through
                    // FK_Tags_Devices_DeviceId, every tag of those devices.
                    table.ForeignKey(
                        name: "FK_Devices_ModbusRtuLines_ModbusRtuLineId",
                        column: x => x.ModbusRtuLineId,
                        principalTable: "ModbusRtuLines",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The table has only its key column. AUTOINCREMENT makes each new id larger than any
            // id used before, even after deletes.
            migrationBuilder.CreateTable(
                name: "DriverSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DriverSettings", x => x.Id);
                });

            // Procedures may point at an evaluation through EvaluationId; deleting the evaluation
            // sets that to null.
            migrationBuilder.CreateTable(
                name: "Evaluations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ModelId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Evaluations", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Evaluations_ProcessModels_ModelId",
                        column: x => x.ModelId,
                        principalTable: "ProcessModels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A criterion names a ChannelId, an optional ReferenceChannelId and a millisecond
            // window. WindowStartMs and WindowEndMs are independent ints with no check that start
            // comes before end. Min and Max are nullable REALs while Tolerance is required, and
            // Mode, LimitKind, Anchor and Severity are required text.
            migrationBuilder.CreateTable(
                name: "EvaluationCriteria",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    EvaluationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    ChannelId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Anchor = table.Column<string>(type: "TEXT", nullable: false),
                    SegmentIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    StabilizationMs = table.Column<int>(type: "INTEGER", nullable: false),
                    WindowStartMs = table.Column<int>(type: "INTEGER", nullable: false),
                    WindowEndMs = table.Column<int>(type: "INTEGER", nullable: false),
                    Mode = table.Column<string>(type: "TEXT", nullable: false),
                    LimitKind = table.Column<string>(type: "TEXT", nullable: false),
                    Min = table.Column<double>(type: "REAL", nullable: true),
                    Max = table.Column<double>(type: "REAL", nullable: true),
                    ReferenceChannelId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Tolerance = table.Column<double>(type: "REAL", nullable: false),
                    Severity = table.Column<string>(type: "TEXT", nullable: false),
                    Order = table.Column<int>(type: "INTEGER", nullable: false),
                    EvaluationDefinitionId = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EvaluationCriteria", x => x.Id);
                    table.ForeignKey(
                        name: "FK_EvaluationCriteria_Evaluations_EvaluationDefinitionId",
                        column: x => x.EvaluationDefinitionId,
                        principalTable: "Evaluations",
                        principalColumn: "Id");
                    // Deleting an evaluation deletes the criteria whose EvaluationId names it.
                    table.ForeignKey(
                        name: "FK_EvaluationCriteria_Evaluations_EvaluationId",
                        column: x => x.EvaluationId,
                        principalTable: "Evaluations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a channel deletes the criteria measured on it through ChannelId.
                    table.ForeignKey(
                        name: "FK_EvaluationCriteria_ProcessChannels_ChannelId",
                        column: x => x.ChannelId,
                        principalTable: "ProcessChannels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // SetNull keeps the criterion when its reference channel goes. A row with
                    // ReferenceChannelId = X survives the delete of channel X with
                    // ReferenceChannelId now null, which the nullable column permits.
                    table.ForeignKey(
                        name: "FK_EvaluationCriteria_ProcessChannels_ReferenceChannelId",
                        column: x => x.ReferenceChannelId,
                        principalTable: "ProcessChannels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Commands is a required BLOB of raw bytes, with Encoding stored beside it as an int.
            // UpdatedAt is a DateTimeOffset stored as TEXT, so SQL comparisons and ORDER BY
            // compare strings. Values with different offsets can sort in a different order than
            // the instants they stand for.
            migrationBuilder.CreateTable(
                name: "LabelTemplates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    FolderPath = table.Column<string>(type: "TEXT", nullable: true),
                    SourceFileName = table.Column<string>(type: "TEXT", nullable: true),
                    Commands = table.Column<byte[]>(type: "BLOB", nullable: false),
                    Encoding = table.Column<int>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LabelTemplates", x => x.Id);
                });

            // Actions are ordered per model by Order. The (ModelId, Order) index created later is
            // not unique, so two actions of one model may share an Order.
            migrationBuilder.CreateTable(
                name: "ProcessActions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ModelId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Order = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProcessActions", x => x.Id);
                    // Deleting a model deletes its process actions, their ProcessActionCommands
                    // and ProcedureActions rows, and through the commands their
                    // LabelFieldMappings.
                    table.ForeignKey(
                        name: "FK_ProcessActions_ProcessModels_ModelId",
                        column: x => x.ModelId,
                        principalTable: "ProcessModels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // LogoAssetId has no foreign key to UserAssets, so deleting that asset leaves the id
            // in place. ChartWindow and ChartWindowMinutes are separate required ints, and the
            // Include flags are required bools. Section rows for a template live in
            // ReportTemplateSections.
            migrationBuilder.CreateTable(
                name: "ReportTemplates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    FolderPath = table.Column<string>(type: "TEXT", nullable: true),
                    Title = table.Column<string>(type: "TEXT", nullable: true),
                    HeaderText = table.Column<string>(type: "TEXT", nullable: true),
                    FooterNote = table.Column<string>(type: "TEXT", nullable: true),
                    LogoAssetId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ChartWindow = table.Column<int>(type: "INTEGER", nullable: false),
                    ChartWindowMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    IncludeOccurrenceAudit = table.Column<bool>(type: "INTEGER", nullable: false),
                    LogoPlacement = table.Column<int>(type: "INTEGER", nullable: false),
                    IncludeSignatureBlock = table.Column<bool>(type: "INTEGER", nullable: false),
                    IncludeEndOfReport = table.Column<bool>(type: "INTEGER", nullable: false),
                    IncludeAnnotations = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ReportTemplates", x => x.Id);
                });

            // An insert that omits the defaulted columns gets Kind "Label", Trigger "Start" and
            // VerdictFilter 1. Nothing in the schema ties Kind to which template id is set, so a
            // row may carry both, one or neither of LabelTemplateId and ReportTemplateId.
            migrationBuilder.CreateTable(
                name: "ProcessActionCommands",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ActionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Order = table.Column<int>(type: "INTEGER", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "Label"),
                    Trigger = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "Start"),
                    LabelTemplateId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ReportTemplateId = table.Column<Guid>(type: "TEXT", nullable: true),
                    AutoPrint = table.Column<bool>(type: "INTEGER", nullable: false),
                    FreezeInRun = table.Column<bool>(type: "INTEGER", nullable: false),
                    VerdictFilter = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProcessActionCommands", x => x.Id);
                    // Deleting a label template keeps the commands that used it, with
                    // LabelTemplateId set to null.
                    table.ForeignKey(
                        name: "FK_ProcessActionCommands_LabelTemplates_LabelTemplateId",
                        column: x => x.LabelTemplateId,
                        principalTable: "LabelTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // Deleting a process action deletes its commands and, through the next table's
                    // cascade, their LabelFieldMappings.
                    table.ForeignKey(
                        name: "FK_ProcessActionCommands_ProcessActions_ActionId",
                        column: x => x.ActionId,
                        principalTable: "ProcessActions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a report template likewise keeps its commands, with
                    // ReportTemplateId set to null.
                    table.ForeignKey(
                        name: "FK_ProcessActionCommands_ReportTemplates_ReportTemplateId",
                        column: x => x.ReportTemplateId,
                        principalTable: "ReportTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // A mapping ties a Marker string of one command to a source. SourceKind and
            // ValueFormat are required ints, SourceId is a Guid with no foreign key, and
            // SourceCycleIndex and DecimalPlaces may be null. No unique index stops two mappings
            // of one command from sharing a Marker.
            migrationBuilder.CreateTable(
                name: "LabelFieldMappings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CommandId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Marker = table.Column<string>(type: "TEXT", nullable: false),
                    SourceKind = table.Column<int>(type: "INTEGER", nullable: false),
                    SourceId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SourceCycleIndex = table.Column<int>(type: "INTEGER", nullable: true),
                    ValueFormat = table.Column<int>(type: "INTEGER", nullable: false),
                    DecimalPlaces = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LabelFieldMappings", x => x.Id);
                    // Deleting a command deletes its mappings.
                    table.ForeignKey(
                        name: "FK_LabelFieldMappings_ProcessActionCommands_CommandId",
                        column: x => x.CommandId,
                        principalTable: "ProcessActionCommands",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Permissions is a 64-bit INTEGER and Kind an int. Description is required here,
            // unlike the nullable Description on Actions. No foreign key in the schema points at
            // LocalRoles.
            migrationBuilder.CreateTable(
                name: "LocalRoles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    Permissions = table.Column<long>(type: "INTEGER", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocalRoles", x => x.Id);
                });

            // RoleId has no foreign key, so SQLite accepts a RoleId with no matching role and
            // leaves users untouched when a role is deleted. PinHash/PinSalt and
            // RecoveryKeyHash/RecoveryKeySalt are nullable TEXT pairs. LastAccessAt is a nullable
            // DateTimeOffset stored as text.
            migrationBuilder.CreateTable(
                name: "LocalUsers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    RoleId = table.Column<Guid>(type: "TEXT", nullable: false),
                    IsMaster = table.Column<bool>(type: "INTEGER", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    PinHash = table.Column<string>(type: "TEXT", nullable: true),
                    PinSalt = table.Column<string>(type: "TEXT", nullable: true),
                    RecoveryKeyHash = table.Column<string>(type: "TEXT", nullable: true),
                    RecoveryKeySalt = table.Column<string>(type: "TEXT", nullable: true),
                    LastAccessAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocalUsers", x => x.Id);
                });

            // The ids are AUTOINCREMENT. The format, separator, decimal-place and theme columns
            // are required ints without defaults, so an insert must supply each one.
            migrationBuilder.CreateTable(
                name: "LocalizationSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DateFormat = table.Column<int>(type: "INTEGER", nullable: false),
                    TimeFormat = table.Column<int>(type: "INTEGER", nullable: false),
                    DecimalPlaces = table.Column<int>(type: "INTEGER", nullable: false),
                    DecimalSeparator = table.Column<int>(type: "INTEGER", nullable: false),
                    Theme = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocalizationSettings", x => x.Id);
                });

            // ParentId is a Guid with no foreign key. SQLite accepts any value there, including
            // the row's own id or an id that matches no row, and deleting a folder does not touch
            // rows that name it. Section is a required int.
            migrationBuilder.CreateTable(
                name: "LogicFolders",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Section = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    ParentId = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LogicFolders", x => x.Id);
                });

            // Every flag is a required bool without a default, except ServerReadEnabled, which
            // defaults to 1. An insert that omits any other flag fails its NOT NULL rule. Port has
            // no range check.
            migrationBuilder.CreateTable(
                name: "McpSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    Port = table.Column<int>(type: "INTEGER", nullable: false),
                    ConnectorReadEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    ConnectorConfigureEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    LogicReadEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    LogicConfigureEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    LogsReadEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    LogicOperateEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    ServerOperateEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    ProcessReadEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    ProcessOperateEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    ProcessConfigureEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    DashboardConfigureEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    SettingsManageEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    BackupManageEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    UiAutomateEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    BackupRestoreEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    ServerReadEnabled = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_McpSettings", x => x.Id);
                });

            // None of MetadataFieldId, UnitId or ProcedureId has a foreign key, so these rows
            // outlive the field, unit or procedure they name. LastEmitted is nullable while
            // NextValue is required; both are 64-bit.
            migrationBuilder.CreateTable(
                name: "MetadataCounterStates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    MetadataFieldId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ScopeKey = table.Column<string>(type: "TEXT", nullable: false),
                    UnitId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ProcedureId = table.Column<Guid>(type: "TEXT", nullable: true),
                    LastEmitted = table.Column<long>(type: "INTEGER", nullable: true),
                    NextValue = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MetadataCounterStates", x => x.Id);
                });

            // Counter settings are CounterScope (required text), a 64-bit InitialCounterValue,
            // CounterDigits and the PadCounterWithZeros flag.
            migrationBuilder.CreateTable(
                name: "MetadataFields",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ModelId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    Required = table.Column<bool>(type: "INTEGER", nullable: false),
                    Order = table.Column<int>(type: "INTEGER", nullable: false),
                    CounterScope = table.Column<string>(type: "TEXT", nullable: false),
                    InitialCounterValue = table.Column<long>(type: "INTEGER", nullable: false),
                    CounterDigits = table.Column<int>(type: "INTEGER", nullable: false),
                    PadCounterWithZeros = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MetadataFields", x => x.Id);
                    // Deleting a model deletes its metadata fields, their MetadataSequenceParts
                    // and their ProcedureMetadataFields rows. MetadataCounterStates and
                    // UnitAutomationMetadataMappings rows naming the field have no foreign key to
                    // it and stay.
                    table.ForeignKey(
                        name: "FK_MetadataFields_ProcessModels_ModelId",
                        column: x => x.ModelId,
                        principalTable: "ProcessModels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Parts are ordered within a field by Order, which no unique index enforces. Kind and
            // YearDigits are required ints and Text is optional.
            migrationBuilder.CreateTable(
                name: "MetadataSequenceParts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    MetadataFieldId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    Text = table.Column<string>(type: "TEXT", nullable: true),
                    YearDigits = table.Column<int>(type: "INTEGER", nullable: false),
                    Order = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MetadataSequenceParts", x => x.Id);
                    table.ForeignKey(
                        name: "FK_MetadataSequenceParts_MetadataFields_MetadataFieldId",
                        column: x => x.MetadataFieldId,
                        principalTable: "MetadataFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // OnDelayMs and OffDelayMs have the same unchecked 32-bit range as on Alarms.
            // Condition, Severity and ArmedMode are required text.
            migrationBuilder.CreateTable(
                name: "Occurrences",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ModelId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Message = table.Column<string>(type: "TEXT", nullable: true),
                    Condition = table.Column<string>(type: "TEXT", nullable: false),
                    Severity = table.Column<string>(type: "TEXT", nullable: false),
                    ArmedMode = table.Column<string>(type: "TEXT", nullable: false),
                    OnDelayMs = table.Column<int>(type: "INTEGER", nullable: false),
                    OffDelayMs = table.Column<int>(type: "INTEGER", nullable: false),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Occurrences", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Occurrences_ProcessModels_ModelId",
                        column: x => x.ModelId,
                        principalTable: "ProcessModels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Kind and FailureAction are required text. Segments and setpoints reference a recipe
            // through RecipeSegments and RecipeSetpoints.
            migrationBuilder.CreateTable(
                name: "Recipes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ModelId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    FailureAction = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Recipes", x => x.Id);
                    // Deleting a model deletes its recipes, their segments and setpoints, and the
                    // segments' targets. Procedures that pointed at a deleted recipe get RecipeId
                    // set to null.
                    table.ForeignKey(
                        name: "FK_Recipes_ProcessModels_ModelId",
                        column: x => x.ModelId,
                        principalTable: "ProcessModels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // With five foreign keys, Procedures has more than any other table: a required ModelId
            // plus four optional links. An insert that omits the defaulted columns gets
            // ProductiveOutputMode "Disabled", ProductiveOutputQuantity 1.0 and
            // ReferenceRateTimeUnit "Hour". ReferenceOutputRate, ProductiveOutputUnit and
            // AbortOnNokSeverity may be null.
            migrationBuilder.CreateTable(
                name: "Procedures",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ModelId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    Mode = table.Column<string>(type: "TEXT", nullable: false),
                    DatalogId = table.Column<Guid>(type: "TEXT", nullable: true),
                    RecipeId = table.Column<Guid>(type: "TEXT", nullable: true),
                    EvaluationId = table.Column<Guid>(type: "TEXT", nullable: true),
                    DurationMs = table.Column<int>(type: "INTEGER", nullable: false),
                    CycleCount = table.Column<int>(type: "INTEGER", nullable: false),
                    ProductiveOutputMode = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "Disabled"),
                    ProductiveOutputQuantity = table.Column<double>(type: "REAL", nullable: false, defaultValue: 1.0),
                    ProductiveOutputUnit = table.Column<string>(type: "TEXT", nullable: true),
                    ReferenceOutputRate = table.Column<double>(type: "REAL", nullable: true),
                    ReferenceRateTimeUnit = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "Hour"),
                    AliasSetId = table.Column<Guid>(type: "TEXT", nullable: true),
                    AbortOnNokSeverity = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Procedures", x => x.Id);
                    // The alias-set, datalog, evaluation and recipe links all use SetNull.
                    // Deleting one of those rows keeps the procedure and clears only that column;
                    // for example, deleting datalog D turns DatalogId = D into null.
                    table.ForeignKey(
                        name: "FK_Procedures_AliasSets_AliasSetId",
                        column: x => x.AliasSetId,
                        principalTable: "AliasSets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_Procedures_Datalogs_DatalogId",
                        column: x => x.DatalogId,
                        principalTable: "Datalogs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_Procedures_Evaluations_EvaluationId",
                        column: x => x.EvaluationId,
                        principalTable: "Evaluations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // Of the five foreign keys, only ModelId cascades a delete into Procedures.
                    table.ForeignKey(
                        name: "FK_Procedures_ProcessModels_ModelId",
                        column: x => x.ModelId,
                        principalTable: "ProcessModels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_Procedures_Recipes_RecipeId",
                        column: x => x.RecipeId,
                        principalTable: "Recipes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // A link row between a procedure and a process action. No unique index covers the
            // pair, so the same action can be linked to a procedure twice. Single-column indexes
            // on each side are added later.
            migrationBuilder.CreateTable(
                name: "ProcedureActions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProcedureId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ActionId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProcedureActions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ProcedureActions_Procedures_ProcedureId",
                        column: x => x.ProcedureId,
                        principalTable: "Procedures",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting either the procedure or the process action removes the link.
                    table.ForeignKey(
                        name: "FK_ProcedureActions_ProcessActions_ActionId",
                        column: x => x.ActionId,
                        principalTable: "ProcessActions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Links a procedure to a metadata field; like ProcedureActions, the pair is not unique
            // and each side has its own index.
            migrationBuilder.CreateTable(
                name: "ProcedureMetadataFields",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProcedureId = table.Column<Guid>(type: "TEXT", nullable: false),
                    MetadataFieldId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProcedureMetadataFields", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ProcedureMetadataFields_MetadataFields_MetadataFieldId",
                        column: x => x.MetadataFieldId,
                        principalTable: "MetadataFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting the procedure or the metadata field removes the link.
                    table.ForeignKey(
                        name: "FK_ProcedureMetadataFields_Procedures_ProcedureId",
                        column: x => x.ProcedureId,
                        principalTable: "Procedures",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Links a procedure to an occurrence, with the same non-unique pair and cascades on
            // both sides.
            migrationBuilder.CreateTable(
                name: "ProcedureOccurrences",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProcedureId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OccurrenceId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProcedureOccurrences", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ProcedureOccurrences_Occurrences_OccurrenceId",
                        column: x => x.OccurrenceId,
                        principalTable: "Occurrences",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ProcedureOccurrences_Procedures_ProcedureId",
                        column: x => x.ProcedureId,
                        principalTable: "Procedures",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Views are ordered per model by Order. ShowOnHome is a required bool.
            migrationBuilder.CreateTable(
                name: "ProcessViews",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ModelId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Icon = table.Column<string>(type: "TEXT", nullable: true),
                    Order = table.Column<int>(type: "INTEGER", nullable: false),
                    ShowOnHome = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProcessViews", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ProcessViews_ProcessModels_ModelId",
                        column: x => x.ModelId,
                        principalTable: "ProcessModels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A row names a Card string, a ScreenId, both or neither, since both are nullable and
            // nothing requires exactly one. HeightPx and Order are required ints and Enabled a
            // required bool.
            migrationBuilder.CreateTable(
                name: "ProcessViewCards",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ViewId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Card = table.Column<string>(type: "TEXT", nullable: true),
                    ScreenId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Order = table.Column<int>(type: "INTEGER", nullable: false),
                    HeightPx = table.Column<int>(type: "INTEGER", nullable: false),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProcessViewCards", x => x.Id);
                    // Deleting a view deletes its cards.
                    table.ForeignKey(
                        name: "FK_ProcessViewCards_ProcessViews_ViewId",
                        column: x => x.ViewId,
                        principalTable: "ProcessViews",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ModelId and UnitId are both nullable, so an indicator may reference a model, a unit,
            // both or neither. Deleting whichever of them it references deletes the indicator and,
            // by cascade, its QuantityIndicatorSources rows.
            migrationBuilder.CreateTable(
                name: "QuantityIndicators",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ModelId = table.Column<Guid>(type: "TEXT", nullable: true),
                    UnitId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Order = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_QuantityIndicators", x => x.Id);
                    table.ForeignKey(
                        name: "FK_QuantityIndicators_ProcessModels_ModelId",
                        column: x => x.ModelId,
                        principalTable: "ProcessModels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_QuantityIndicators_Units_UnitId",
                        column: x => x.UnitId,
                        principalTable: "Units",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row adds one procedure as a source of one indicator. The unique index created
            // later allows each pair once.
            migrationBuilder.CreateTable(
                name: "QuantityIndicatorSources",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    IndicatorId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProcedureId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_QuantityIndicatorSources", x => x.Id);
                    table.ForeignKey(
                        name: "FK_QuantityIndicatorSources_Procedures_ProcedureId",
                        column: x => x.ProcedureId,
                        principalTable: "Procedures",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting an indicator or a procedure deletes the source rows that name it.
                    table.ForeignKey(
                        name: "FK_QuantityIndicatorSources_QuantityIndicators_IndicatorId",
                        column: x => x.IndicatorId,
                        principalTable: "QuantityIndicators",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // DurationMs is a 32-bit millisecond count, at most about 24.8 days.
            // FailureActionOverride is optional text, while the recipe's own FailureAction is
            // required.
            migrationBuilder.CreateTable(
                name: "RecipeSegments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    RecipeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Order = table.Column<int>(type: "INTEGER", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    DurationMs = table.Column<int>(type: "INTEGER", nullable: false),
                    FailureActionOverride = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RecipeSegments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_RecipeSegments_Recipes_RecipeId",
                        column: x => x.RecipeId,
                        principalTable: "Recipes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Value is required text. No unique index stops two targets for the same channel in
            // one segment.
            migrationBuilder.CreateTable(
                name: "RecipeSegmentTargets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SegmentId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ChannelId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RecipeSegmentTargets", x => x.Id);
                    table.ForeignKey(
                        name: "FK_RecipeSegmentTargets_ProcessChannels_ChannelId",
                        column: x => x.ChannelId,
                        principalTable: "ProcessChannels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_RecipeSegmentTargets_RecipeSegments_SegmentId",
                        column: x => x.SegmentId,
                        principalTable: "RecipeSegments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Value is required text, IsFinalization a required flag, and Order a position within
            // the recipe. Deleting either the recipe or the channel deletes the setpoint.
            migrationBuilder.CreateTable(
                name: "RecipeSetpoints",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    RecipeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ChannelId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false),
                    IsFinalization = table.Column<bool>(type: "INTEGER", nullable: false),
                    Order = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RecipeSetpoints", x => x.Id);
                    table.ForeignKey(
                        name: "FK_RecipeSetpoints_ProcessChannels_ChannelId",
                        column: x => x.ChannelId,
                        principalTable: "ProcessChannels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_RecipeSetpoints_Recipes_RecipeId",
                        column: x => x.RecipeId,
                        principalTable: "Recipes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Section is an int with its own Order and Enabled flag. No unique index stops the
            // same Section appearing twice in one template.
            migrationBuilder.CreateTable(
                name: "ReportTemplateSections",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ReportTemplateId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Section = table.Column<int>(type: "INTEGER", nullable: false),
                    Order = table.Column<int>(type: "INTEGER", nullable: false),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ReportTemplateSections", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ReportTemplateSections_ReportTemplates_ReportTemplateId",
                        column: x => x.ReportTemplateId,
                        principalTable: "ReportTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Keyed by VariableId, so a variable has at most one retained row, and saving a new
            // value for it must update rather than insert. There is no foreign key to Variables,
            // so deleting a variable leaves its row. UpdatedAt is a DateTimeOffset stored as text.
            migrationBuilder.CreateTable(
                name: "RetainedVariableValues",
                columns: table => new
                {
                    VariableId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ValueText = table.Column<string>(type: "TEXT", nullable: true),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RetainedVariableValues", x => x.VariableId);
                });

            // The ids are AUTOINCREMENT, and AuthMode defaults to 0 when an insert omits it. Port,
            // ApplicationName, Username and Password are required with no defaults.
            migrationBuilder.CreateTable(
                name: "ServerConfigurations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Port = table.Column<int>(type: "INTEGER", nullable: false),
                    ApplicationName = table.Column<string>(type: "TEXT", nullable: false),
                    AuthMode = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    Username = table.Column<string>(type: "TEXT", nullable: false),
                    Password = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ServerConfigurations", x => x.Id);
                });

            // The five flags are required bools without defaults. The version strings and
            // LegalAcceptedAtUtc are nullable.
            migrationBuilder.CreateTable(
                name: "StartupSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CloseToTray = table.Column<bool>(type: "INTEGER", nullable: false),
                    TrayHintShown = table.Column<bool>(type: "INTEGER", nullable: false),
                    AutoSendCrashReports = table.Column<bool>(type: "INTEGER", nullable: false),
                    ReceivePreviewUpdates = table.Column<bool>(type: "INTEGER", nullable: false),
                    AutomaticUpdates = table.Column<bool>(type: "INTEGER", nullable: false),
                    IgnoredUpdateVersion = table.Column<string>(type: "TEXT", nullable: true),
                    TermsAcceptedVersion = table.Column<string>(type: "TEXT", nullable: true),
                    PrivacyAcknowledgedVersion = table.Column<string>(type: "TEXT", nullable: true),
                    LegalAcceptedAtUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StartupSettings", x => x.Id);
                });

            // Keyed by UnitId, so a unit has at most one latch row, and a second write for the
            // same unit must update it. UnitId has no foreign key to Units, so deleting a unit
            // leaves its latch.
            migrationBuilder.CreateTable(
                name: "StopInterlockLatches",
                columns: table => new
                {
                    UnitId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TrippedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StopInterlockLatches", x => x.UnitId);
                });

            // Addressing fields for the various drivers sit side by side, and each driver family's
            // columns are nullable. The scaling, calibration, limit and replacement values are
            // required REALs without defaults, so an insert must supply them all. BacnetInstance
            // is a uint in .NET stored as INTEGER, and Length is required whatever the driver.
            migrationBuilder.CreateTable(
                name: "Tags",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DeviceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Alias = table.Column<string>(type: "TEXT", nullable: true),
                    Address = table.Column<string>(type: "TEXT", nullable: false),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    AccessType = table.Column<string>(type: "TEXT", nullable: false),
                    OpcUaType = table.Column<string>(type: "TEXT", nullable: false),
                    EngineeringUnit = table.Column<string>(type: "TEXT", nullable: true),
                    PollingIntervalMs = table.Column<int>(type: "INTEGER", nullable: false),
                    ScaleEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    ScaleFactor = table.Column<double>(type: "REAL", nullable: false),
                    ScaleOffset = table.Column<double>(type: "REAL", nullable: false),
                    CalibrationEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    CalibrationFactor = table.Column<double>(type: "REAL", nullable: false),
                    CalibrationOffset = table.Column<double>(type: "REAL", nullable: false),
                    LimitsEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    MinValue = table.Column<double>(type: "REAL", nullable: false),
                    MaxValue = table.Column<double>(type: "REAL", nullable: false),
                    DecimalsEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    Decimals = table.Column<int>(type: "INTEGER", nullable: false),
                    NaNReplacement = table.Column<double>(type: "REAL", nullable: false),
                    ReadFailureReplacement = table.Column<double>(type: "REAL", nullable: false),
                    InvertBool = table.Column<bool>(type: "INTEGER", nullable: false),
                    SubstringStart = table.Column<int>(type: "INTEGER", nullable: true),
                    SubstringLength = table.Column<int>(type: "INTEGER", nullable: true),
                    SignalKind = table.Column<string>(type: "TEXT", nullable: true),
                    LimitAction = table.Column<string>(type: "TEXT", nullable: false),
                    NaNAction = table.Column<string>(type: "TEXT", nullable: false),
                    ReadFailureAction = table.Column<string>(type: "TEXT", nullable: false),
                    ModbusEntity = table.Column<string>(type: "TEXT", nullable: true),
                    ModbusRegister = table.Column<int>(type: "INTEGER", nullable: true),
                    WireQuantity = table.Column<int>(type: "INTEGER", nullable: true),
                    Length = table.Column<int>(type: "INTEGER", nullable: false),
                    S7Target = table.Column<string>(type: "TEXT", nullable: true),
                    S7DbNumber = table.Column<int>(type: "INTEGER", nullable: true),
                    S7StartByte = table.Column<int>(type: "INTEGER", nullable: true),
                    S7BitPosition = table.Column<int>(type: "INTEGER", nullable: true),
                    S7MaxLength = table.Column<int>(type: "INTEGER", nullable: true),
                    MostSignificantByte = table.Column<bool>(type: "INTEGER", nullable: true),
                    MostSignificantWord = table.Column<bool>(type: "INTEGER", nullable: true),
                    BacnetObjectType = table.Column<string>(type: "TEXT", nullable: true),
                    BacnetInstance = table.Column<uint>(type: "INTEGER", nullable: true),
                    EipPath = table.Column<int>(type: "INTEGER", nullable: true),
                    OcppConnector = table.Column<int>(type: "INTEGER", nullable: true),
                    JsonPointer = table.Column<string>(type: "TEXT", nullable: true),
                    GatewayKey = table.Column<string>(type: "TEXT", nullable: true),
                    MatterEndpoint = table.Column<int>(type: "INTEGER", nullable: true),
                    MatterAttribute = table.Column<int>(type: "INTEGER", nullable: true),
                    LoRaChannel = table.Column<int>(type: "INTEGER", nullable: true),
                    LoRaLppType = table.Column<int>(type: "INTEGER", nullable: true),
                    LoRaBitMask = table.Column<string>(type: "TEXT", nullable: true),
                    LoRaMultiplier = table.Column<double>(type: "REAL", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Tags", x => x.Id);
                    // Deleting a device deletes all its tags. No other foreign key points at Tags,
                    // so TagId columns elsewhere, such as UnitAutomationReturnMappings.TagId or
                    // Units.StopInterlockTagId, keep the id of a deleted tag.
                    table.ForeignKey(
                        name: "FK_Tags_Devices_DeviceId",
                        column: x => x.DeviceId,
                        principalTable: "Devices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Kind is required text and IntervalMs a required int. ActionId is an optional Guid
            // with no foreign key to any table, so SQLite accepts any value.
            migrationBuilder.CreateTable(
                name: "Triggers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    FolderId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    IntervalMs = table.Column<int>(type: "INTEGER", nullable: false),
                    ActionId = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Triggers", x => x.Id);
                });

            // The unique index on UnitId created later allows one automation per unit.
            // SelectionMode is required text. FixedProcedureId, SelectorTagId and
            // SelectorVariableId are optional Guids without foreign keys.
            migrationBuilder.CreateTable(
                name: "UnitAutomations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    UnitId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    SelectionMode = table.Column<string>(type: "TEXT", nullable: false),
                    FixedProcedureId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SelectorTagId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SelectorVariableId = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UnitAutomations", x => x.Id);
                    // Deleting a unit deletes its automation and, through their own cascades, the
                    // rows of the four UnitAutomation child tables for it.
                    table.ForeignKey(
                        name: "FK_UnitAutomations_Units_UnitId",
                        column: x => x.UnitId,
                        principalTable: "Units",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row ties one Command to a TagId or VariableId; neither is checked, and both may
            // be set or both null. The unique (AutomationId, Command) index allows each command
            // once per automation.
            migrationBuilder.CreateTable(
                name: "UnitAutomationCommandSources",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AutomationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Command = table.Column<string>(type: "TEXT", nullable: false),
                    TagId = table.Column<Guid>(type: "TEXT", nullable: true),
                    VariableId = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UnitAutomationCommandSources", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UnitAutomationCommandSources_UnitAutomations_AutomationId",
                        column: x => x.AutomationId,
                        principalTable: "UnitAutomations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The unique index allows one row per (AutomationId, ProcedureId, MetadataFieldId).
            // ProcedureId and MetadataFieldId have no foreign keys, so deleting a procedure or
            // field leaves these rows.
            migrationBuilder.CreateTable(
                name: "UnitAutomationMetadataMappings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AutomationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProcedureId = table.Column<Guid>(type: "TEXT", nullable: false),
                    MetadataFieldId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SourceKind = table.Column<string>(type: "TEXT", nullable: false),
                    FixedValue = table.Column<string>(type: "TEXT", nullable: true),
                    TagId = table.Column<Guid>(type: "TEXT", nullable: true),
                    VariableId = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UnitAutomationMetadataMappings", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UnitAutomationMetadataMappings_UnitAutomations_AutomationId",
                        column: x => x.AutomationId,
                        principalTable: "UnitAutomations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Code is a 64-bit number mapped to a ProcedureId without a foreign key. Code is
            // unique per automation, so code 3 maps to one procedure per automation, while two
            // codes may map to the same procedure.
            migrationBuilder.CreateTable(
                name: "UnitAutomationProcedureSelections",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AutomationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Code = table.Column<long>(type: "INTEGER", nullable: false),
                    ProcedureId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UnitAutomationProcedureSelections", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UnitAutomationProcedureSelections_UnitAutomations_AutomationId",
                        column: x => x.AutomationId,
                        principalTable: "UnitAutomations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // TagId is required here, unlike in the other automation tables, but it still has no
            // foreign key. Kind is unique per automation through the index created later.
            migrationBuilder.CreateTable(
                name: "UnitAutomationReturnMappings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AutomationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    TagId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UnitAutomationReturnMappings", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UnitAutomationReturnMappings_UnitAutomations_AutomationId",
                        column: x => x.AutomationId,
                        principalTable: "UnitAutomations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // UnitId, SurfaceId and FolderPath are all required, with no foreign key and no index.
            // Finding a unit's rows scans the table, and deleting a unit leaves them.
            migrationBuilder.CreateTable(
                name: "UnitHomeFilings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    UnitId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SurfaceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    FolderPath = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UnitHomeFilings", x => x.Id);
                });

            // IsOrganizationLogo defaults to 0, and the filtered unique index at the end of Up
            // allows at most one row with it set. CreatedAt is a DateTimeOffset stored as text.
            migrationBuilder.CreateTable(
                name: "UserAssets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    IsSystem = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    IsOrganizationLogo = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserAssets", x => x.Id);
                });

            // Expression is required text and InitialValue optional. Kind and OutputType are ints
            // and Retentive a required bool. No foreign key links this table to
            // RetainedVariableValues.
            migrationBuilder.CreateTable(
                name: "Variables",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    FolderId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    OutputType = table.Column<int>(type: "INTEGER", nullable: false),
                    EngineeringUnit = table.Column<string>(type: "TEXT", nullable: true),
                    InitialValue = table.Column<string>(type: "TEXT", nullable: true),
                    Expression = table.Column<string>(type: "TEXT", nullable: false),
                    Retentive = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Variables", x => x.Id);
                });

            // The ids are AUTOINCREMENT, and RemoteEnabled, WebPort and RequireTls are all
            // required without defaults.
            migrationBuilder.CreateTable(
                name: "WebAccessSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    RemoteEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    WebPort = table.Column<int>(type: "INTEGER", nullable: false),
                    RequireTls = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WebAccessSettings", x => x.Id);
                });

            // Indexes are created only after all tables exist. This one rejects a second entry for
            // the same channel in the same set, while the same channel in two different sets is
            // accepted.
            migrationBuilder.CreateIndex(
                name: "IX_AliasSetEntries_AliasSetId_ChannelId",
                table: "AliasSetEntries",
                columns: new[] { "AliasSetId", "ChannelId" },
                unique: true);

            // The composite index above leads with AliasSetId, so it serves lookups by set but not
            // by ChannelId alone. This index covers the channel side, which SQLite also uses to
            // find entries when a channel delete cascades.
            migrationBuilder.CreateIndex(
                name: "IX_AliasSetEntries_ChannelId",
                table: "AliasSetEntries",
                column: "ChannelId");

            migrationBuilder.CreateIndex(
                name: "IX_AliasSets_ModelId",
                table: "AliasSets",
                column: "ModelId");

            migrationBuilder.CreateIndex(
                name: "IX_ChannelBindings_ChannelId",
                table: "ChannelBindings",
                column: "ChannelId");

            migrationBuilder.CreateIndex(
                name: "IX_ChannelBindings_UnitId",
                table: "ChannelBindings",
                column: "UnitId");

            migrationBuilder.CreateIndex(
                name: "IX_DashboardComponents_DashboardId",
                table: "DashboardComponents",
                column: "DashboardId");

            migrationBuilder.CreateIndex(
                name: "IX_DashboardConnectionNetworks_DashboardId",
                table: "DashboardConnectionNetworks",
                column: "DashboardId");

            // Lets SQLite find nodes by ComponentId, including the Restrict check it runs when a
            // component is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_DashboardConnectionNodes_ComponentId",
                table: "DashboardConnectionNodes",
                column: "ComponentId");

            migrationBuilder.CreateIndex(
                name: "IX_DashboardConnectionNodes_DashboardId",
                table: "DashboardConnectionNodes",
                column: "DashboardId");

            // Only rows where both ComponentId and AnchorId are non-null enter this index, so a
            // dashboard holds at most one node per component anchor. Two nodes on component C at
            // anchor "left" clash. Free nodes with null ComponentId never clash, nor do nodes with
            // the same anchor on different components.
            migrationBuilder.CreateIndex(
                name: "IX_DashboardConnectionNodes_DashboardId_ComponentId_AnchorId",
                table: "DashboardConnectionNodes",
                columns: new[] { "DashboardId", "ComponentId", "AnchorId" },
                unique: true,
                filter: "\"ComponentId\" IS NOT NULL AND \"AnchorId\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_DashboardConnectionNodes_NetworkId",
                table: "DashboardConnectionNodes",
                column: "NetworkId");

            migrationBuilder.CreateIndex(
                name: "IX_DashboardConnectionSegments_DashboardId",
                table: "DashboardConnectionSegments",
                column: "DashboardId");

            // Lets the Restrict check on EndNodeId find segments quickly when a node is deleted;
            // StartNodeId gets the same index below.
            migrationBuilder.CreateIndex(
                name: "IX_DashboardConnectionSegments_EndNodeId",
                table: "DashboardConnectionSegments",
                column: "EndNodeId");

            migrationBuilder.CreateIndex(
                name: "IX_DashboardConnectionSegments_NetworkId",
                table: "DashboardConnectionSegments",
                column: "NetworkId");

            migrationBuilder.CreateIndex(
                name: "IX_DashboardConnectionSegments_StartNodeId",
                table: "DashboardConnectionSegments",
                column: "StartNodeId");

            // A segment cannot have two waypoints with the same Order. Each row write is checked
            // at once, so swapping positions 1 and 2 with two plain updates fails on the first.
            // Move one to a spare value first, for example 1 to -1, then 2 to 1, then -1 to 2.
            migrationBuilder.CreateIndex(
                name: "IX_DashboardConnectionWaypoints_SegmentId_Order",
                table: "DashboardConnectionWaypoints",
                columns: new[] { "SegmentId", "Order" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Dashboards_ModelId",
                table: "Dashboards",
                column: "ModelId");

            migrationBuilder.CreateIndex(
                name: "IX_DatalogChannels_ChannelId",
                table: "DatalogChannels",
                column: "ChannelId");

            migrationBuilder.CreateIndex(
                name: "IX_DatalogChannels_DatalogId",
                table: "DatalogChannels",
                column: "DatalogId");

            migrationBuilder.CreateIndex(
                name: "IX_Datalogs_ModelId",
                table: "Datalogs",
                column: "ModelId");

            // The NOCASE collation of Scope and Path carries into this index, so "Plant/Line1" and
            // "plant/LINE1" with the same Area and Scope clash. SQLite treats NULLs as distinct in
            // unique indexes, so rows with a null Scope never clash, even with equal Area and
            // Path.
            migrationBuilder.CreateIndex(
                name: "IX_DeclaredFolders_Area_Scope_Path",
                table: "DeclaredFolders",
                columns: new[] { "Area", "Scope", "Path" },
                unique: true);

            // Together with CK_Devices_ModbusRtuLine, this allows each serial line at most one
            // device per UnitId; a second device with UnitId 17 on the same line fails. Other
            // drivers' devices have a null ModbusRtuLineId, and since NULLs are distinct here, any
            // number of them may share a UnitId.
            migrationBuilder.CreateIndex(
                name: "IX_Devices_ModbusRtuLineId_UnitId",
                table: "Devices",
                columns: new[] { "ModbusRtuLineId", "UnitId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_EvaluationCriteria_ChannelId",
                table: "EvaluationCriteria",
                column: "ChannelId");

            migrationBuilder.CreateIndex(
                name: "IX_EvaluationCriteria_EvaluationDefinitionId",
                table: "EvaluationCriteria",
                column: "EvaluationDefinitionId");

            migrationBuilder.CreateIndex(
                name: "IX_EvaluationCriteria_EvaluationId",
                table: "EvaluationCriteria",
                column: "EvaluationId");

            migrationBuilder.CreateIndex(
                name: "IX_EvaluationCriteria_ReferenceChannelId",
                table: "EvaluationCriteria",
                column: "ReferenceChannelId");

            migrationBuilder.CreateIndex(
                name: "IX_Evaluations_ModelId",
                table: "Evaluations",
                column: "ModelId");

            migrationBuilder.CreateIndex(
                name: "IX_LabelFieldMappings_CommandId",
                table: "LabelFieldMappings",
                column: "CommandId");

            migrationBuilder.CreateIndex(
                name: "IX_MetadataFields_ModelId",
                table: "MetadataFields",
                column: "ModelId");

            migrationBuilder.CreateIndex(
                name: "IX_MetadataSequenceParts_MetadataFieldId",
                table: "MetadataSequenceParts",
                column: "MetadataFieldId");

            // Under BINARY collation, two lines cannot share exactly the same SerialPort text.
            // Values that differ only in letter case or surrounding spaces count as different.
            migrationBuilder.CreateIndex(
                name: "IX_ModbusRtuLines_SerialPort",
                table: "ModbusRtuLines",
                column: "SerialPort",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Occurrences_ModelId",
                table: "Occurrences",
                column: "ModelId");

            migrationBuilder.CreateIndex(
                name: "IX_ProcedureActions_ActionId",
                table: "ProcedureActions",
                column: "ActionId");

            migrationBuilder.CreateIndex(
                name: "IX_ProcedureActions_ProcedureId",
                table: "ProcedureActions",
                column: "ProcedureId");

            migrationBuilder.CreateIndex(
                name: "IX_ProcedureMetadataFields_MetadataFieldId",
                table: "ProcedureMetadataFields",
                column: "MetadataFieldId");

            migrationBuilder.CreateIndex(
                name: "IX_ProcedureMetadataFields_ProcedureId",
                table: "ProcedureMetadataFields",
                column: "ProcedureId");

            migrationBuilder.CreateIndex(
                name: "IX_ProcedureOccurrences_OccurrenceId",
                table: "ProcedureOccurrences",
                column: "OccurrenceId");

            migrationBuilder.CreateIndex(
                name: "IX_ProcedureOccurrences_ProcedureId",
                table: "ProcedureOccurrences",
                column: "ProcedureId");

            migrationBuilder.CreateIndex(
                name: "IX_Procedures_AliasSetId",
                table: "Procedures",
                column: "AliasSetId");

            migrationBuilder.CreateIndex(
                name: "IX_Procedures_DatalogId",
                table: "Procedures",
                column: "DatalogId");

            migrationBuilder.CreateIndex(
                name: "IX_Procedures_EvaluationId",
                table: "Procedures",
                column: "EvaluationId");

            migrationBuilder.CreateIndex(
                name: "IX_Procedures_ModelId",
                table: "Procedures",
                column: "ModelId");

            migrationBuilder.CreateIndex(
                name: "IX_Procedures_RecipeId",
                table: "Procedures",
                column: "RecipeId");

            // Not unique: it finds and orders an action's commands by ActionId, but two commands
            // of one action may share an Order. Because ActionId leads, it also serves the cascade
            // lookup from ProcessActions, so ActionId has no separate index.
            migrationBuilder.CreateIndex(
                name: "IX_ProcessActionCommands_ActionId_Order",
                table: "ProcessActionCommands",
                columns: new[] { "ActionId", "Order" });

            migrationBuilder.CreateIndex(
                name: "IX_ProcessActionCommands_LabelTemplateId",
                table: "ProcessActionCommands",
                column: "LabelTemplateId");

            migrationBuilder.CreateIndex(
                name: "IX_ProcessActionCommands_ReportTemplateId",
                table: "ProcessActionCommands",
                column: "ReportTemplateId");

            // Likewise not unique, and its leading ModelId serves the cascade from ProcessModels
            // in place of a single-column index.
            migrationBuilder.CreateIndex(
                name: "IX_ProcessActions_ModelId_Order",
                table: "ProcessActions",
                columns: new[] { "ModelId", "Order" });

            migrationBuilder.CreateIndex(
                name: "IX_ProcessChannels_ModelId",
                table: "ProcessChannels",
                column: "ModelId");

            // Within one view, a given Card string appears at most once. Rows with a null Card
            // never clash, so a view may hold many rows that name only a ScreenId.
            migrationBuilder.CreateIndex(
                name: "IX_ProcessViewCards_ViewId_Card",
                table: "ProcessViewCards",
                columns: new[] { "ViewId", "Card" },
                unique: true);

            // Likewise, each ScreenId appears at most once per view, while rows with a null
            // ScreenId coexist freely.
            migrationBuilder.CreateIndex(
                name: "IX_ProcessViewCards_ViewId_ScreenId",
                table: "ProcessViewCards",
                columns: new[] { "ViewId", "ScreenId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ProcessViews_ModelId",
                table: "ProcessViews",
                column: "ModelId");

            // Each (indicator, procedure) pair may be recorded once; a repeat insert fails.
            migrationBuilder.CreateIndex(
                name: "IX_QuantityIndicatorSources_IndicatorId_ProcedureId",
                table: "QuantityIndicatorSources",
                columns: new[] { "IndicatorId", "ProcedureId" },
                unique: true);

            // The composite index above leads with IndicatorId, so this index serves lookups and
            // the cascade from the Procedures side.
            migrationBuilder.CreateIndex(
                name: "IX_QuantityIndicatorSources_ProcedureId",
                table: "QuantityIndicatorSources",
                column: "ProcedureId");

            migrationBuilder.CreateIndex(
                name: "IX_QuantityIndicators_ModelId",
                table: "QuantityIndicators",
                column: "ModelId");

            migrationBuilder.CreateIndex(
                name: "IX_QuantityIndicators_UnitId",
                table: "QuantityIndicators",
                column: "UnitId");

            migrationBuilder.CreateIndex(
                name: "IX_RecipeSegmentTargets_ChannelId",
                table: "RecipeSegmentTargets",
                column: "ChannelId");

            migrationBuilder.CreateIndex(
                name: "IX_RecipeSegmentTargets_SegmentId",
                table: "RecipeSegmentTargets",
                column: "SegmentId");

            migrationBuilder.CreateIndex(
                name: "IX_RecipeSegments_RecipeId",
                table: "RecipeSegments",
                column: "RecipeId");

            migrationBuilder.CreateIndex(
                name: "IX_RecipeSetpoints_ChannelId",
                table: "RecipeSetpoints",
                column: "ChannelId");

            migrationBuilder.CreateIndex(
                name: "IX_RecipeSetpoints_RecipeId",
                table: "RecipeSetpoints",
                column: "RecipeId");

            migrationBuilder.CreateIndex(
                name: "IX_Recipes_ModelId",
                table: "Recipes",
                column: "ModelId");

            migrationBuilder.CreateIndex(
                name: "IX_ReportTemplateSections_ReportTemplateId",
                table: "ReportTemplateSections",
                column: "ReportTemplateId");

            // Lets SQLite find a device's tags, for queries and for the cascade when the device is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Tags_DeviceId",
                table: "Tags",
                column: "DeviceId");

            // Each Command value can have at most one source row per automation.
            migrationBuilder.CreateIndex(
                name: "IX_UnitAutomationCommandSources_AutomationId_Command",
                table: "UnitAutomationCommandSources",
                columns: new[] { "AutomationId", "Command" },
                unique: true);

            // Within one automation, a given procedure and metadata field pair can be mapped only
            // once.
            migrationBuilder.CreateIndex(
                name: "IX_UnitAutomationMetadataMappings_AutomationId_ProcedureId_MetadataFieldId",
                table: "UnitAutomationMetadataMappings",
                columns: new[] { "AutomationId", "ProcedureId", "MetadataFieldId" },
                unique: true);

            // Each Code selects at most one row per automation, so looking up a code yields zero
            // or one procedure.
            migrationBuilder.CreateIndex(
                name: "IX_UnitAutomationProcedureSelections_AutomationId_Code",
                table: "UnitAutomationProcedureSelections",
                columns: new[] { "AutomationId", "Code" },
                unique: true);

            // Each Kind has at most one return mapping per automation.
            migrationBuilder.CreateIndex(
                name: "IX_UnitAutomationReturnMappings_AutomationId_Kind",
                table: "UnitAutomationReturnMappings",
                columns: new[] { "AutomationId", "Kind" },
                unique: true);

            // A unit has at most one automation; a second insert for the same UnitId fails.
            migrationBuilder.CreateIndex(
                name: "IX_UnitAutomations_UnitId",
                table: "UnitAutomations",
                column: "UnitId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Units_ModelId",
                table: "Units",
                column: "ModelId");

            // Only rows with IsOrganizationLogo = 1 enter this index, so at most one asset can be
            // the organization logo while any number have 0. Switching the logo to another asset
            // needs the current one cleared first, since setting the flag on the second row while
            // the first still has it fails.
            migrationBuilder.CreateIndex(
                name: "IX_UserAssets_IsOrganizationLogo",
                table: "UserAssets",
                column: "IsOrganizationLogo",
                unique: true,
                filter: "[IsOrganizationLogo] = 1");
        }
    }
}
