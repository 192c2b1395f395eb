/*
 * Maps alarm definitions to the Alarms table keyed by Id, with Name and Condition required.
 */
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class AlarmDefinitionConfiguration : IEntityTypeConfiguration<AlarmDefinition>
{
    public void Configure(EntityTypeBuilder<AlarmDefinition> builder)
    {
        builder.ToTable("Alarms");
        builder.HasKey(a => a.Id);
        builder.Property(a => a.Name).IsRequired();
        builder.Property(a => a.Condition).IsRequired();
        // Priority and Notification are converted to their string form, so the columns hold text
        // rather than numbers, and both are required.
        builder.Property(a => a.Priority).HasConversion<string>().IsRequired();
        builder.Property(a => a.Notification).HasConversion<string>().IsRequired();
    }
}
