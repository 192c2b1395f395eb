using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Lab.Desktop.Database.Migrations;

public partial class DatabaseDriver : Migration { }
