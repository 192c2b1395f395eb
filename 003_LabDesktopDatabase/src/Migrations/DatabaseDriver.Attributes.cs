using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Lab.Desktop.Database.Migrations;

[DbContext(typeof(ConfigDbContext))]
[Migration("20261003103742_DatabaseDriver")]
public partial class DatabaseDriver : Migration { }
