/*
 * Maps dashboards to the Dashboards table and links each one to a process model. Visible role ids
 * are stored as one comma-separated text column, and deletes cascade to the dashboard's
 * components.
 */
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Lab.Desktop.Database.Configuration;

public sealed class DashboardDefinitionConfiguration
    : IEntityTypeConfiguration<DashboardDefinition>
{
    public void Configure(EntityTypeBuilder<DashboardDefinition> builder)
    {
        builder.ToTable("Dashboards");
        builder.HasKey(d => d.Id);

        builder.Property(d => d.Name).IsRequired();

        // These two properties have no column and are neither loaded nor saved.
        builder.Ignore(d => d.IsMaterialized);
        builder.Ignore(d => d.IsModelScreen);

        // There is no navigation on either side. Restrict makes deleting a process model fail
        // while any dashboard references it.
        builder.HasOne<ProcessModel>()
            .WithMany()
            .HasForeignKey(d => d.ModelId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(d => d.ModelId);

        // Two ids are stored as "id1,id2". Reading splits on commas and drops empty pieces, so an
        // empty string yields an empty list. Guid.Parse throws on a malformed piece.
        var roleIdsConverter = new ValueConverter<ICollection<Guid>, string>(
            v => string.Join(',', v),
            v => v.Split(',', StringSplitOptions.RemoveEmptyEntries)
                  .Select(Guid.Parse)
                  .ToList());

        // Null and empty collections compare equal, and order matters. The snapshot is a copy, so
        // adding or removing an id in place is detected as a change.
        var roleIdsComparer = new ValueComparer<ICollection<Guid>>(
            (a, b) => (a ?? new List<Guid>()).SequenceEqual(b ?? new List<Guid>()),
            v => v.Aggregate(0, (h, g) => HashCode.Combine(h, g)),
            v => v.ToList());

        builder.Property(d => d.VisibleRoleIds)
            .HasConversion(roleIdsConverter, roleIdsComparer);

        builder.HasMany(d => d.Components)
            .WithOne(c => c.Dashboard)
            .HasForeignKey(c => c.DashboardId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
