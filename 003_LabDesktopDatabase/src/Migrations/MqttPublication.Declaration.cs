namespace Lab.Desktop.Database.Migrations;

public partial class MqttPublication : Microsoft.EntityFrameworkCore.Migrations.Migration
{
}
