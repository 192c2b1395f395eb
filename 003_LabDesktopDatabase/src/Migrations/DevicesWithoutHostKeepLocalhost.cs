using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations;

[DbContext(typeof(ConfigDbContext))]
[Migration("20260925033526_DevicesWithoutHostKeepLocalhost")]
public partial class DevicesWithoutHostKeepLocalhost : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Restore the localhost default for host-based drivers wherever the Host is
        // missing or whitespace-only.
        migrationBuilder.Sql(@"UPDATE ""Devices""
SET ""Host"" = 'localhost'
WHERE ""Driver"" IN (
        'ModbusTcp', 'OpcUa', 'Siemens', 'Rockwell', 'Beckhoff', 'Mitsubishi',
        'BacNet', 'Iec61850', 'Redfish', 'AvevaPi', 'Http')
  AND (""Host"" IS NULL
       OR trim(""Host"", char(
              9, 10, 11, 12, 13, 32, 133, 160, 5760,
              8192, 8193, 8194, 8195, 8196, 8197, 8198, 8199, 8200, 8201, 8202,
              8232, 8233, 8239, 8287, 12288)) = '');");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
