/*
 * Gives the AddDeviceS7Access migration an empty public parameterless constructor.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Lab.Desktop.Database.Migrations;

public partial class AddDeviceS7Access : Migration
{
    /// <summary>
    /// Runs only the base Migration constructor.
    /// </summary>
    public AddDeviceS7Access()
    { }
}
