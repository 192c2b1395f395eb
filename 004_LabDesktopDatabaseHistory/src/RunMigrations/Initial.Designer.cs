using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.History.RunMigrations;

/// <inheritdoc />
[DbContext(typeof(DaqDbContext))]
[Migration("20260902231806_Initial")]
public partial class Initial : Migration
{
}
