using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20260903064743_DeviceCommands")]
    public partial class DeviceCommands : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }
    }
}
