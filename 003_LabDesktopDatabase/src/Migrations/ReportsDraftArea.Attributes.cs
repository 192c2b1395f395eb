using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lab.Desktop.Database;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20261003081642_ReportsDraftArea")]
    /// <inheritdoc />
    public partial class ReportsDraftArea : Migration
    {
    }
}
