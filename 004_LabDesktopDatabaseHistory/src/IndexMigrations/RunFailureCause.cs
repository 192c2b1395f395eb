/*
 * Adds a nullable text column, FailureCause, to the DaqSessions table and records the full model
 * as it stands once that column exists. Up adds the column and Down drops it again.
 * BuildTargetModel describes both tables so EF Core can compare the next model change against it,
 * and it is never run against the database. Its target model equals the one in
 * RunMetadataSearchText plus the FailureCause property. This matches the order of the migration
 * ids, where RunMetadataSearchText sorts first.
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
    [Migration("20261009030029_RunFailureCause")]
    public partial class RunFailureCause : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable and has no default, so every session row that exists when Up
            // runs gets NULL here, and no row needs a value for the migration to succeed.
            migrationBuilder.AddColumn<string>(
                name: "FailureCause",
                table: "DaqSessions",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up. Any failure causes stored since then are lost with the column, and the
            // model returns to the preceding snapshot, where FailureCause is absent.
            migrationBuilder.DropColumn(
                name: "FailureCause",
                table: "DaqSessions");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // This annotation only stamps the snapshot with a tool version string and changes no
            // schema.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

            modelBuilder.Entity("Lab.Desktop.Domain.Features.Process.History.ProductivityProjectionRow", b =>
                {
                    // SessionId and OccurrenceKey have no value generation, and together they form
                    // the key declared below, so both must be set before insert.
                    b.Property<Guid>("SessionId")
                        .HasColumnType("TEXT");

                    b.Property<string>("OccurrenceKey")
                        .HasColumnType("TEXT");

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

                    // The composite key allows one row per occurrence key within a session, so a
                    // second row with the same SessionId and OccurrenceKey pair is rejected.
                    b.HasKey("SessionId", "OccurrenceKey");

                    b.HasIndex("ProcedureId");

                    // UnitId leads this two-column index, so it serves lookups by UnitId alone or
                    // by UnitId with a CompletedAt range, but a filter on CompletedAt alone cannot
                    // seek through it.
                    b.HasIndex("UnitId", "CompletedAt");

                    b.ToTable("ProductivityProjectionRows", (string)null);
                });

            modelBuilder.Entity("Lab.Desktop.Domain.Features.Process.Sessions.DaqSession", b =>
                {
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

                    // This mirrors the column added in Up and has no IsRequired, so the property
                    // may be null.
                    b.Property<string>("FailureCause")
                        .HasColumnType("TEXT");

                    b.Property<long?>("FinishedAt")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("ImportedAt")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ImportedFileName")
                        .HasColumnType("TEXT");

                    // With ValueGeneratedOnAdd and a database default, EF Core leaves the column
                    // out of an INSERT when the property holds its CLR default, so a session saved
                    // with this flag false reads back as true.
                    b.Property<bool>("IsProductivityProjectionCurrent")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    // The same rule applies here: a new session whose LastCompletedCycleIndex is
                    // still 0 is inserted without the column and stored as -1, while any non-zero
                    // value is written as given.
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

                    b.HasIndex("StartedAt", "Id");

                    // This index is filtered to rows whose MetadataSearchText IS NULL, so only
                    // sessions without search text are indexed, matching the index created in
                    // RunMetadataSearchText.
                    b.HasIndex("MetadataSearchText")
                        .HasFilter("\"MetadataSearchText\" IS NULL");

                    b.ToTable("DaqSessions", (string)null);
                });

            // The relationship sits in a second block for the same entity type because it refers
            // to DaqSession, which has to be defined first.
            modelBuilder.Entity("Lab.Desktop.Domain.Features.Process.History.ProductivityProjectionRow", b =>
                {
                    // Cascade delete removes a session's projection rows along with the session,
                    // and IsRequired makes SessionId non-optional, so every projection row must
                    // point to an existing DaqSession.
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
