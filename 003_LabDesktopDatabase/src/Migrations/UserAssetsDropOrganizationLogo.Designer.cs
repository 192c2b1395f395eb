using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lab.Desktop.Database.Migrations;

partial class UserAssetsDropOrganizationLogo
{
    /// <summary>The tables this migration rebuilds, as they stand after it; SQLite rebuilds them from this model.</summary>
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity("Lab.Desktop.Domain.Features.UserAssets.UserAsset", b =>
            {
                b.Property<Guid>("Id").HasColumnType("TEXT");
                b.Property<string>("Name").IsRequired().HasColumnType("TEXT");
                b.Property<int>("Kind").HasColumnType("INTEGER");
                b.Property<string>("FileName").HasColumnType("TEXT");
                b.Property<string>("Value").HasColumnType("TEXT");
                b.Property<bool>("IsSystem").HasColumnType("INTEGER");
                b.Property<DateTimeOffset>("CreatedAt").HasColumnType("TEXT");
                b.HasKey("Id");
                b.ToTable("UserAssets");
            });
    }
}
