namespace Lab.Desktop.Database.Migrations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

[DbContext(typeof(Lab.Desktop.Database.ConfigDbContext))]
[Migration("20260909234500_OpcUaServerNetworkName")]
public partial class OpcUaServerNetworkName : Migration
{
    /// <summary>
    /// Entity Framework Core creates migrations through a public parameterless constructor, so keep
    /// this one.
    /// </summary>
    public OpcUaServerNetworkName()
    {
    }
}
