using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations;

partial class OpcUaServerSwitch
{
    /// <summary>The tables this migration rebuilds, as they stand after it; SQLite rebuilds them from this model.</summary>
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity("Lab.Desktop.Domain.Features.Settings.McpSettings", b =>
            {
                b.Property<int>("Id").ValueGeneratedOnAdd().HasAnnotation("Sqlite:Autoincrement", true).HasColumnType("INTEGER");
                b.Property<bool>("Enabled").HasColumnType("INTEGER");
                b.Property<int>("Port").HasColumnType("INTEGER");
                b.Property<bool>("ConnectorReadEnabled").HasColumnType("INTEGER");
                b.Property<bool>("ConnectorConfigureEnabled").HasColumnType("INTEGER");
                b.Property<bool>("LogicReadEnabled").HasColumnType("INTEGER");
                b.Property<bool>("LogicConfigureEnabled").HasColumnType("INTEGER");
                b.Property<bool>("LogsReadEnabled").HasColumnType("INTEGER");
                b.Property<bool>("LogicOperateEnabled").HasColumnType("INTEGER");
                b.Property<bool>("ServerOperateEnabled").HasColumnType("INTEGER");
                b.Property<bool>("ProcessReadEnabled").HasColumnType("INTEGER");
                b.Property<bool>("ProcessOperateEnabled").HasColumnType("INTEGER");
                b.Property<bool>("ProcessConfigureEnabled").HasColumnType("INTEGER");
                b.Property<bool>("DashboardConfigureEnabled").HasColumnType("INTEGER");
                b.Property<bool>("SettingsManageEnabled").HasColumnType("INTEGER");
                b.Property<bool>("BackupManageEnabled").HasColumnType("INTEGER");
                b.Property<bool>("UiAutomateEnabled").HasColumnType("INTEGER");
                b.Property<bool>("BackupRestoreEnabled").HasColumnType("INTEGER");
                b.HasKey("Id");
                b.ToTable("McpSettings");
            });

        modelBuilder.Entity("Lab.Desktop.Domain.Components.Communication.Entities.ServerConfiguration", b =>
            {
                b.Property<int>("Id").ValueGeneratedOnAdd().HasAnnotation("Sqlite:Autoincrement", true).HasColumnType("INTEGER");
                b.Property<int>("Port").HasColumnType("INTEGER");
                b.Property<string>("ApplicationName").IsRequired().HasColumnType("TEXT");
                b.Property<string>("NetworkName").IsRequired().HasColumnType("TEXT");
                b.Property<bool>("Enabled").HasColumnType("INTEGER");
                b.Property<int>("AuthMode").HasColumnType("INTEGER");
                b.Property<string>("Username").IsRequired().HasColumnType("TEXT");
                b.Property<string>("Password").IsRequired().HasColumnType("TEXT");
                b.HasKey("Id");
                b.ToTable("ServerConfigurations");
            });
    }
}
