using Lab.Desktop.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20261002044656_ModbusFramingAndTransmissionMode")]
    public partial class ModbusFramingAndTransmissionMode
        : Migration
    {
    }
}
