using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back this first migration drops every table and all rows in them. Nothing
            // here copies the data out first, so any configuration that is still needed has to be
            // exported before this runs.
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

            // From here on, the tables are ones that earlier tables may reference. They are
            // therefore dropped only after those dependents are gone.
            migrationBuilder.DropTable(
                name: "DashboardConnectionSegments");

            migrationBuilder.DropTable(
                name: "ProcessActionCommands");

            migrationBuilder.DropTable(
                name: "LocalRoles");

            migrationBuilder.DropTable(
                name: "MetadataFields");

            migrationBuilder.DropTable(
                name: "Occurrences");

            migrationBuilder.DropTable(
                name: "ProcessViews");

            migrationBuilder.DropTable(
                name: "Procedures");

            migrationBuilder.DropTable(
                name: "QuantityIndicators");

            migrationBuilder.DropTable(
                name: "RecipeSegments");

            migrationBuilder.DropTable(
                name: "ProcessChannels");

            migrationBuilder.DropTable(
                name: "Devices");

            migrationBuilder.DropTable(
                name: "UnitAutomations");

            migrationBuilder.DropTable(
                name: "DashboardConnectionNodes");

            migrationBuilder.DropTable(
                name: "LabelTemplates");

            migrationBuilder.DropTable(
                name: "ProcessActions");

            migrationBuilder.DropTable(
                name: "ReportTemplates");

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

            migrationBuilder.DropTable(
                name: "Units");

            migrationBuilder.DropTable(
                name: "DashboardComponents");

            migrationBuilder.DropTable(
                name: "DashboardConnectionNetworks");

            migrationBuilder.DropTable(
                name: "Dashboards");

            // This is the last drop, so any table that references this one must appear earlier in
            // the list.
            migrationBuilder.DropTable(
                name: "ProcessModels");
        }
    }
}
