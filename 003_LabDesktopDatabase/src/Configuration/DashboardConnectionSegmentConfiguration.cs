/*
 * Maps segments, the edges joining two nodes of a network, with a check that a segment never
 * starts and ends at the same node.
 */
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class DashboardConnectionSegmentConfiguration
    : IEntityTypeConfiguration<DashboardConnectionSegment>
{
    public void Configure(EntityTypeBuilder<DashboardConnectionSegment> builder)
    {
        // The constraint is raw SQL with double-quoted identifiers, so these column names must
        // match the generated column names exactly.
        builder.ToTable(
            "DashboardConnectionSegments",
            table => table.HasCheckConstraint(
                "CK_DashboardConnectionSegments_DistinctNodes",
                "\"StartNodeId\" <> \"EndNodeId\""));

        builder.HasKey(segment => segment.Id);

        builder.HasIndex(segment => segment.DashboardId);
        builder.HasIndex(segment => segment.NetworkId);
        builder.HasIndex(segment => segment.StartNodeId);
        builder.HasIndex(segment => segment.EndNodeId);

        builder.HasOne(segment => segment.Network)
            .WithMany(network => network.Segments)
            .HasForeignKey(segment => segment.NetworkId)
            .OnDelete(DeleteBehavior.Cascade);

        // Neither node link has a collection on the node side. With Restrict, deleting a node that
        // is the start or end of any segment fails, while deleting the network cascades to both
        // nodes and segments.
        builder.HasOne(segment => segment.StartNode)
            .WithMany()
            .HasForeignKey(segment => segment.StartNodeId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(segment => segment.EndNode)
            .WithMany()
            .HasForeignKey(segment => segment.EndNodeId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
