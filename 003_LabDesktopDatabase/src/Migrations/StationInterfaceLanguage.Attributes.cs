using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20260903102323_StationInterfaceLanguage")]
    public partial class StationInterfaceLanguage : Migration
    {
    }
}
