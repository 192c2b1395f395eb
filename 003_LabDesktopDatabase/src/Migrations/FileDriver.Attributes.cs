using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20261003064302_FileDriver")]
    public partial class FileDriver : Migration
    {
    }
}
