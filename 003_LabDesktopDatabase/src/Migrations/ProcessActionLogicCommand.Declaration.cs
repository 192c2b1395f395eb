using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    public partial class ProcessActionLogicCommand : Migration
    {
    }
}
