/*
 * Maps connection nodes, the endpoints of a network that may be pinned to a named anchor on a
 * component. Indexes cover lookups by dashboard, network and component.
 */
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class DashboardConnectionNodeConfiguration
    : IEntityTypeConfiguration<DashboardConnectionNode>
{
    public void Configure(EntityTypeBuilder<DashboardConnectionNode> builder)
    {
        builder.ToTable("DashboardConnectionNodes");
        builder.HasKey(node => node.Id);

        builder.Property(node => node.AnchorId)
            .HasMaxLength(128);

        builder.Property(node => node.Name)
            .HasMaxLength(200);

        builder.Property(node => node.ConnectionTypeKeySnapshot)
            .HasMaxLength(64);

        builder.HasIndex(node => node.DashboardId);
        builder.HasIndex(node => node.NetworkId);
        builder.HasIndex(node => node.ComponentId);
        // At most one node per dashboard may sit on a given component anchor. The filter leaves
        // out rows with a null ComponentId or AnchorId, so any number of unattached nodes are
        // allowed.
        builder.HasIndex(node => new { node.DashboardId, node.ComponentId, node.AnchorId })
            .IsUnique()
            .HasFilter("\"ComponentId\" IS NOT NULL AND \"AnchorId\" IS NOT NULL");

        builder.HasOne(node => node.Network)
            .WithMany(network => network.Nodes)
            .HasForeignKey(node => node.NetworkId)
            .OnDelete(DeleteBehavior.Cascade);

        // Restrict makes deleting a component fail while any node still references it, so its
        // nodes must be removed or detached first.
        builder.HasOne(node => node.Component)
            .WithMany()
            .HasForeignKey(node => node.ComponentId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
