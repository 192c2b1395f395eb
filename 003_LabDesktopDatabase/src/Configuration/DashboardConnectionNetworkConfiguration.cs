/*
 * Maps connection networks to their own table, each owned by a dashboard and indexed by
 * DashboardId for per-dashboard lookups.
 */
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class DashboardConnectionNetworkConfiguration
    : IEntityTypeConfiguration<DashboardConnectionNetwork>
{
    public void Configure(EntityTypeBuilder<DashboardConnectionNetwork> builder)
    {
        builder.ToTable("DashboardConnectionNetworks");
        builder.HasKey(network => network.Id);

        builder.Property(network => network.ConnectionTypeKey)
            .HasMaxLength(64);

        builder.HasIndex(network => network.DashboardId);

        // Deleting a dashboard removes its networks, and through their own cascades the nodes and
        // segments that belong to them.
        builder.HasOne(network => network.Dashboard)
            .WithMany(dashboard => dashboard.ConnectionNetworks)
            .HasForeignKey(network => network.DashboardId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
