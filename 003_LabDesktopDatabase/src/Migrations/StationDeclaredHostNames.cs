using Lab.Desktop.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    /// <summary>
    /// Schema for the declared public host name list: a single TEXT column
    /// with a '' default, so existing rows get ''.
    /// </summary>
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20260909081500_StationDeclaredHostNames")]
    public partial class StationDeclaredHostNames : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // NOT NULL with a '' default lets existing WebAccessSettings rows take the column;
            // without the default, adding a non-null column to a table that already holds rows
            // would fail.
            migrationBuilder.AddColumn<string>(
                name: "DeclaredHostNames",
                table: "WebAccessSettings",
                type: "TEXT",
                nullable: false,
                defaultValue: "");
        }

        /// <summary>
        /// Dropping the column discards any declared host names stored since Up ran.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "DeclaredHostNames",
                table: "WebAccessSettings");
        }
    }
}
