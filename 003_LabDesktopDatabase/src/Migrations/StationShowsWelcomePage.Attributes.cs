using Lab.Desktop.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations;

/// <inheritdoc />
[DbContext(typeof(ConfigDbContext))]
[Migration("20260923203019_StationShowsWelcomePage")]
public partial class StationShowsWelcomePage : Migration
{
}
