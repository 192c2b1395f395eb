using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Lab.Desktop.Domain.Enums;
using Lab.Desktop.Domain.Database;
using Lab.Desktop.Database;


namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20261004061423_ReportLayoutsNameTheOrganizationLogo")]
    public partial class ReportLayoutsNameTheOrganizationLogo : Migration{}
}
