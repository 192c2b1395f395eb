using Lab.Desktop.Domain.Features.Process.Interlocks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

/// <summary>A unit holds at most one latch, so the unit's id is the key.</summary>
public sealed class StopInterlockLatchConfiguration : IEntityTypeConfiguration<StopInterlockLatch>
{
    public void Configure(EntityTypeBuilder<StopInterlockLatch> builder)
    {
        builder.HasKey(latch => latch.UnitId);
    }
}
