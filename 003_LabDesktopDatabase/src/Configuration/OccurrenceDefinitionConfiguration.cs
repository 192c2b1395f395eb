/*
 * Persists OccurrenceDefinition with Id as key and a required Name. Severity and ArmedMode are
 * both required and converted with HasConversion<string>, so the database holds their string form
 * rather than a number.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

/// <summary>
/// Mapping para <see cref="OccurrenceDefinition"/>: id, nombre, severidad y modo armable.
/// </summary>
public sealed class OccurrenceDefinitionConfiguration : IEntityTypeConfiguration<OccurrenceDefinition>
{
    public void Configure(EntityTypeBuilder<OccurrenceDefinition> builder)
    {
        builder.HasKey(o => o.Id);
        builder.Property(o => o.Name).IsRequired();
        builder.Property(o => o.Severity).HasConversion<string>().IsRequired();
        builder.Property(o => o.ArmedMode).HasConversion<string>().IsRequired();
    }
}
