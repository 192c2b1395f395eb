using Lab.Desktop.Database; // for ConfigDbContext

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

// Backfill: every report template that has no logo yet gets pointed at the

// `UserAssets` row marked IsOrganizationLogo, if such a row exists.

//

// Down() leaves the backfilled rows as they are.

//

namespace Lab.Desktop.Database.Migrations;

#pragma warning disable CA1861 // Analyzer over-fires on Migration subclasses

[DbContext(typeof(ConfigDbContext))]

[Migration("20261004061423_ReportLayoutsNameTheOrganizationLogo")]

public partial class ReportLayoutsNameTheOrganizationLogo : Migration

{

    /// <summary>
    /// Intentionally empty, so rolling back keeps any logo references written by Up.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)

    {

        // No-op Down: the backfilled logo references are kept.

    }

    protected override void Up(MigrationBuilder migrationBuilder)

    {

        // The EXISTS guard matters: without it, when no asset is flagged, the subquery yields NULL
        // and rows stay NULL anyway, but rows are still touched. LIMIT 1 without ORDER BY means
        // several flagged assets give an unspecified pick.
        migrationBuilder.Sql(

            @"UPDATE ""ReportTemplates""
SET ""LogoAssetId"" = (SELECT ""Id"" FROM ""UserAssets"" WHERE ""IsOrganizationLogo"" = 1 LIMIT 1)
WHERE ""LogoAssetId"" IS NULL
  AND EXISTS (SELECT 1 FROM ""UserAssets"" WHERE ""IsOrganizationLogo"" = 1);");
    }
}
