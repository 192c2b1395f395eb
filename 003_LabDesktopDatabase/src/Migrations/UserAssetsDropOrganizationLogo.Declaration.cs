using Microsoft.EntityFrameworkCore.Migrations;

namespace Lab.Desktop.Database.Migrations;

public partial class UserAssetsDropOrganizationLogo : Migration {}
