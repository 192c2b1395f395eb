using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Lab.Desktop.Database;


namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    public partial class ReportLayoutsNameTheOrganizationLogo : Migration{}
}
