using Lab.Desktop.Domain.Features.Settings;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

/// <summary>A driver is listed once per kind, so the kind is the key.</summary>
public sealed class StationDriverConfiguration : IEntityTypeConfiguration<StationDriver>
{
    public void Configure(EntityTypeBuilder<StationDriver> builder)
    {
        builder.HasKey(driver => driver.Kind);
    }
}
