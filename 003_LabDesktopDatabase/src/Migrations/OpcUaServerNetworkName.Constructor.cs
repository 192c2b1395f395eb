/*
 * Gives the partial EF Core migration class an empty public parameterless constructor.
 */
namespace Lab.Desktop.Database.Migrations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

public partial class OpcUaServerNetworkName : Migration
{
    public OpcUaServerNetworkName()
    {
    }
}
