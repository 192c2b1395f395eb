/*
 * Schema migration that removes the IsOrganizationLogo flag and its index from UserAssets, with
 * Down putting both back; each direction handles the index and the column in opposite order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;



namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20261004061939_UserAssetsDropOrganizationLogo")]
    public partial class UserAssetsDropOrganizationLogo : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {

            // The index is removed first because it is built on the column that is dropped next.
            migrationBuilder.DropIndex(
                name: "IX_UserAssets_IsOrganizationLogo",
                table: "UserAssets");

            migrationBuilder.DropColumn(
                name: "IsOrganizationLogo",
                table: "UserAssets");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable with a default of false, so every existing row comes back
            // with the flag cleared.
            migrationBuilder.AddColumn<bool>(
                name: "IsOrganizationLogo",
                table: "UserAssets",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // The index is created only after its column exists; the filter limits uniqueness to
            // flagged rows, so at most one row can hold the value 1.
            migrationBuilder.CreateIndex(
                name: "IX_UserAssets_IsOrganizationLogo",
                table: "UserAssets",
                column: "IsOrganizationLogo",
                unique: true,
                filter: "[IsOrganizationLogo] = 1");
        }
    }
}
