/*
 * Adds a nullable integer MatterCluster column to Tags and fills it for tags whose device has the
 * Driver 'Matter', by matching the text after the last colon in each tag name against a fixed
 * name-to-number catalogue. Up must add the column before the update can write to it, and Down
 * removes the column with every value stored in it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20260928213013_MatterPointsNameTheirCluster")]
    public partial class MatterPointsNameTheirCluster : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable because only tags whose name matches the catalogue get a
            // number; every other tag keeps NULL.
            migrationBuilder.AddColumn<int>(
                name: "MatterCluster",
                table: "Tags",
                type: "INTEGER",
                nullable: true);

            // The rtrim call strips every trailing character that is not a colon, so its length is
            // the position of the last colon. For example, 'Kitchen: On/Off ' gives 8, substr
            // starts at 9, and trimming and lower-casing leave 'on/off', which maps to 6. A name
            // without a colon gives 0, so the whole name is matched. The scalar subquery yields
            // NULL when no catalogue name matches. Setting suppressTransaction to false keeps this
            // statement inside the migration's transaction.
            migrationBuilder.Sql("""
WITH "Catalogue" ("Cluster", "Name") AS (
    VALUES
        (3, 'identify'),
        (4, 'groups'),
        (5, 'scenes'),
        (6, 'on/off'),
        (8, 'level control'),
        (29, 'descriptor'),
        (30, 'binding'),
        (31, 'access control'),
        (37, 'actions'),
        (40, 'basic information'),
        (41, 'ota software update provider'),
        (42, 'ota software update requestor'),
        (43, 'localization configuration'),
        (44, 'time format localization'),
        (45, 'unit localization'),
        (46, 'power source configuration'),
        (47, 'power source'),
        (48, 'general commissioning'),
        (49, 'network commissioning'),
        (50, 'diagnostic logs'),
        (51, 'general diagnostics'),
        (52, 'software diagnostics'),
        (53, 'thread network diagnostics'),
        (54, 'wi-fi network diagnostics'),
        (55, 'ethernet network diagnostics'),
        (56, 'time synchronization'),
        (57, 'bridged device basic information'),
        (59, 'switch'),
        (60, 'administrator commissioning'),
        (62, 'operational credentials'),
        (63, 'group key management'),
        (64, 'fixed label'),
        (65, 'user label'),
        (66, 'proxy configuration'),
        (67, 'proxy discovery'),
        (68, 'valid proxies'),
        (69, 'boolean state'),
        (70, 'icd management'),
        (72, 'oven cavity operational state'),
        (73, 'oven mode'),
        (74, 'laundry dryer controls'),
        (80, 'mode select'),
        (81, 'laundry washer mode'),
        (82, 'refrigerator and temperature controlled cabinet mode'),
        (83, 'laundry washer controls'),
        (84, 'rvc run mode'),
        (85, 'rvc clean mode'),
        (86, 'temperature control'),
        (87, 'refrigerator alarm'),
        (89, 'dishwasher mode'),
        (91, 'air quality'),
        (92, 'smoke co alarm'),
        (93, 'dishwasher alarm'),
        (94, 'microwave oven mode'),
        (768, 'color control'),
        (257, 'door lock'),
        (258, 'window covering'),
        (513, 'thermostat'),
        (514, 'fan control'),
        (515, 'pump configuration and control'),
        (516, 'thermostat user interface configuration'),
        (1024, 'illuminance measurement'),
        (1026, 'temperature measurement'),
        (1027, 'pressure measurement'),
        (1028, 'flow measurement'),
        (1029, 'relative humidity measurement'),
        (1030, 'occupancy sensing')
)
UPDATE "Tags"
SET "MatterCluster" = (
    SELECT "Catalogue"."Cluster"
    FROM "Catalogue"
    WHERE "Catalogue"."Name" = lower(trim(
        substr(
            "Tags"."Name",
            length(rtrim("Tags"."Name", replace("Tags"."Name", ':', ''))) + 1),
        char(
            9, 10, 11, 12, 13, 32, 133, 160, 5760,
            8192, 8193, 8194, 8195, 8196, 8197, 8198, 8199, 8200, 8201, 8202,
            8232, 8233, 8239, 8287, 12288))))
WHERE "DeviceId" IN (SELECT "Id" FROM "Devices" WHERE "Driver" = 'Matter');
""", suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards the derived numbers, but running Up again recomputes
            // them from the tag names.
            migrationBuilder.DropColumn(
                name: "MatterCluster",
                table: "Tags");
        }
    }
}
