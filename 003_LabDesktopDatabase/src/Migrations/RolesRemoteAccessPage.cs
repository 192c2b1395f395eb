/*
 * Upgrades existing local roles by running two raw SQL updates that OR extra permission flags into
 * rows already holding certain flags.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20261007202608_RolesRemoteAccessPage")]
    public partial class RolesRemoteAccessPage : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Example: Permissions 8 becomes 8 | 8388608 = 8388616, while rows without the 8 flag
            // stay unchanged.
            migrationBuilder.Sql("""
UPDATE "LocalRoles"
SET "Permissions" = "Permissions" | 8388608
WHERE ("Permissions" & 8) <> 0;
""");
            migrationBuilder.Sql("""
UPDATE "LocalRoles"
SET "Permissions" = "Permissions" | 25165824
WHERE ("Permissions" & 32) <> 0;
""");
        }

        /// <summary>
        /// Rolling back leaves the added flags in place.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
