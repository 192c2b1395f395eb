/*
 * Adds an empty public parameterless constructor to the partial EF Core migration class.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Lab.Desktop.Database.Migrations
{
    public partial class NiDaqmxDriver : Migration
    {
        public NiDaqmxDriver() { }
    }
}
