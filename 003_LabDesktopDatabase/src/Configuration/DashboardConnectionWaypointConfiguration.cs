/*
 * Maps the ordered bend points of a segment; they are deleted together with their segment.
 */
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class DashboardConnectionWaypointConfiguration
    : IEntityTypeConfiguration<DashboardConnectionWaypoint>
{
    public void Configure(EntityTypeBuilder<DashboardConnectionWaypoint> builder)
    {
        builder.ToTable("DashboardConnectionWaypoints");
        builder.HasKey(waypoint => waypoint.Id);

        // Two waypoints of one segment can never share an Order value; for example, adding a
        // second waypoint with Order 2 to a segment that already has one fails.
        builder.HasIndex(waypoint => new { waypoint.SegmentId, waypoint.Order })
            .IsUnique();

        builder.HasOne(waypoint => waypoint.Segment)
            .WithMany(segment => segment.Waypoints)
            .HasForeignKey(waypoint => waypoint.SegmentId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
