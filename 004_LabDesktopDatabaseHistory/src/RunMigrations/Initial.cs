using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Sqlite;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Lab.Desktop.Database.History.RunMigrations
{
    /// <inheritdoc />
    public partial class Initial : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <summary>
        /// Rollback of the first schema version. It removes every table this migration created and
        /// leaves an empty schema.
        /// </summary>
        protected override void Down(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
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

            // Histories is dropped only after the Acquisitions, snapshot, receipt and Run tables
            // above. That way any of them that still point at it are already gone.
            migrationBuilder.DropTable(
                name: "Histories");

            // Both artifact tables go last, after the label and report print attempts and resolved
            // values. Any rows that refer to them are dropped first.
            migrationBuilder.DropTable(
                name: "RunLabelArtifacts");

            migrationBuilder.DropTable(
                name: "RunReportArtifacts");
        }
    }
}
