using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20260925033526_DevicesWithoutHostKeepLocalhost")]
    public partial class DevicesWithoutHostKeepLocalhost : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {

        }
    }
}
