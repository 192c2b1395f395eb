/*
 * Gives this partial EF Core migration class an explicit public parameterless constructor that
 * runs no code of its own.
 */
using Lab.Desktop.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Lab.Desktop.Database.Migrations;

public partial class UnitProductivityOwnConfiguration : Migration
{
    public UnitProductivityOwnConfiguration()
    {
    }
}
