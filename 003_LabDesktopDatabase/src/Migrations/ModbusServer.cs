#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Migrations;

namespace Lab.Desktop.Database.Migrations
{
    public partial class ModbusServer : Migration
    {
    }
}
