/*
 * An Entity Framework Core migration that sets one fixed bit in the Permissions value of every
 * LocalRoles row through raw SQL.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Lab.Desktop.Database.Migrations
{
	[DbContext(typeof(ConfigDbContext))]
	[Migration("20261003061727_RolesSendReports")]
	public partial class RolesSendReports : Migration
	{
		protected override void Up(MigrationBuilder migrationBuilder)
		{
			// Bitwise OR keeps each role's existing bits and makes reapplying harmless; for
			// example, Permissions 5 becomes 4194309.
			migrationBuilder.Sql(
				"UPDATE \"LocalRoles\"\r\nSET \"Permissions\" = \"Permissions\" | 4194304;"
			);
		}

		protected override void Down(MigrationBuilder migrationBuilder)
		{
		}
	}
}
