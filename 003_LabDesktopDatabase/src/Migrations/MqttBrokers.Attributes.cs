using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations
{
    /// <inheritdoc />
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Lab.Desktop.Database.ConfigDbContext))]
    [Migration("20261002060609_MqttBrokers")]
    public partial class MqttBrokers : Migration
    {
    }
}
