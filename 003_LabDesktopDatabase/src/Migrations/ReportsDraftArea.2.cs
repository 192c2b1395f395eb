using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lab.Desktop.Database;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    public partial class ReportsDraftArea : Migration
    {
    }
}
