#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    public partial class GenericSerialTcpDriver : Migration
    {

    }
}
