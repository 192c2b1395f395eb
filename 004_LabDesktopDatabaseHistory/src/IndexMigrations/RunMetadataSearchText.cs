/*
 * Adds the nullable MetadataSearchText column to DaqSessions, together with a partial index over
 * the rows where that column is NULL, and records the resulting model. Up creates the column
 * before the index that refers to it, and Down removes them in reverse order. BuildTargetModel is
 * the snapshot EF Core compares the next migration against, and it is not executed. It lacks
 * FailureCause, which is added by RunFailureCause, whose migration id sorts later.
 */
using System;
using Lab.Desktop.Database.History.IndexMigrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.History.IndexMigrations
{
    /// <inheritdoc />
    [DbContext(typeof(HistoryIndexDbContext))]
    [Migration("20260925213549_RunMetadataSearchText")]
    public partial class RunMetadataSearchText : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All existing sessions get NULL in the new column, so right after Up every existing
            // row falls inside the filtered index created next.
            migrationBuilder.AddColumn<string>(
                name: "MetadataSearchText",
                table: "DaqSessions",
                type: "TEXT",
                nullable: true);

            // The filter keeps only rows whose MetadataSearchText IS NULL, and a row drops out of
            // the index once it is given text. A query for rows still lacking search text can
            // therefore read a small index instead of scanning the table, but a search on text
            // values cannot use it.
            migrationBuilder.CreateIndex(
                name: "IX_DaqSessions_MetadataSearchText",
                table: "DaqSessions",
                column: "MetadataSearchText",
                filter: "\"MetadataSearchText\" IS NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped first because it depends on the column that is dropped next.
            migrationBuilder.DropIndex(
                name: "IX_DaqSessions_MetadataSearchText",
                table: "DaqSessions");

            // Dropping the column also discards any search text stored in it and returns the table
            // to its previous shape.
            migrationBuilder.DropColumn(
                name: "MetadataSearchText",
                table: "DaqSessions");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

            modelBuilder.Entity("Lab.Desktop.Domain.Features.Process.History.ProductivityProjectionRow", b =>
                {
                    // Guid values, including this key part, are stored in SQLite as TEXT.
                    b.Property<Guid>("SessionId")
                        .HasColumnType("TEXT");

                    b.Property<string>("OccurrenceKey")
                        .HasColumnType("TEXT");

                    // Timestamps are stored as INTEGER from long values, and because CompletedAt
                    // is nullable, a row can be stored without a completion time.
                    b.Property<long?>("CompletedAt")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("CycleIndex")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("ModelId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ModelName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Outcome")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("OutputUnit")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ProcedureId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ProcedureName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Quantity is a required double stored as REAL, while
                    // ReferenceOutputRatePerHour may be null.
                    b.Property<double>("Quantity")
                        .HasColumnType("REAL");

                    b.Property<double?>("ReferenceOutputRatePerHour")
                        .HasColumnType("REAL");

                    b.Property<Guid>("SourceRecordId")
                        .HasColumnType("TEXT");

                    b.Property<long>("StartedAt")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("UnitId")
                        .HasColumnType("TEXT");

                    b.Property<string>("UnitName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("SessionId", "OccurrenceKey");

                    // This single-column index on ProcedureId speeds lookups by procedure and does
                    // not enforce uniqueness.
                    b.HasIndex("ProcedureId");

                    b.HasIndex("UnitId", "CompletedAt");

                    b.ToTable("ProductivityProjectionRows", (string)null);
                });

            modelBuilder.Entity("Lab.Desktop.Domain.Features.Process.Sessions.DaqSession", b =>
                {
                    // Id is generated on add: for a Guid key, EF Core creates the value on the
                    // client when the entity is added with an empty Guid.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("CurrentCycleIndex")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("CurrentSegmentIndex")
                        .HasColumnType("INTEGER");

                    b.Property<int>("CycleCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DatabaseFileName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("FailedCycleCount")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("FinishedAt")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("ImportedAt")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ImportedFileName")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsProductivityProjectionCurrent")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    // A new session saved with LastCompletedCycleIndex 0, the int default, is
                    // inserted without this column and reads back as -1.
                    b.Property<int>("LastCompletedCycleIndex")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(-1);

                    b.Property<long>("LastUpdatedAt")
                        .HasColumnType("INTEGER");

                    b.Property<string>("MetadataSearchText")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // With ValueGeneratedOnAdd and a default, a null Origin is left out of the
                    // INSERT and stored as Manual, and the same applies to StartedByKind with
                    // Station below.
                    b.Property<string>("Origin")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("Manual");

                    b.Property<Guid>("ProcedureId")
                        .HasColumnType("TEXT");

                    b.Property<long>("StartedAt")
                        .HasColumnType("INTEGER");

                    b.Property<string>("StartedByKind")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("Station");

                    b.Property<Guid?>("StartedByUserId")
                        .HasColumnType("TEXT");

                    b.Property<string>("StartedByUserName")
                        .HasColumnType("TEXT");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("TerminationReason")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("UnitId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Verdict")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("StartedByUserId");

                    b.HasIndex("State");

                    // Ordering sessions by StartedAt and then Id matches this composite index,
                    // with Id breaking ties between sessions that share a StartedAt value.
                    b.HasIndex("StartedAt", "Id");

                    // The snapshot keeps the same filter as in Up, so the next diff sees no change
                    // to this index.
                    b.HasIndex("MetadataSearchText")
                        .HasFilter("\"MetadataSearchText\" IS NULL");

                    // The null second argument leaves the schema unset, so the default schema is
                    // used.
                    b.ToTable("DaqSessions", (string)null);
                });

            modelBuilder.Entity("Lab.Desktop.Domain.Features.Process.History.ProductivityProjectionRow", b =>
                {
                    // Deleting a DaqSession cascades to its ProductivityProjectionRows, and the
                    // foreign key is required, so a projection row cannot outlive its session or
                    // exist without one.
                    b.HasOne("Lab.Desktop.Domain.Features.Process.Sessions.DaqSession", null)
                        .WithMany()
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });
#pragma warning restore 612, 618
        }
    }
}
