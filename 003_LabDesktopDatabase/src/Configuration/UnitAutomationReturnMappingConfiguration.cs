/*
 * Maps UnitAutomationReturnMapping keyed by Id, with Kind stored as text. The unique index lets
 * each automation hold at most one return mapping of each kind.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class UnitAutomationReturnMappingConfiguration : IEntityTypeConfiguration<UnitAutomationReturnMapping> {
	public void Configure(EntityTypeBuilder<UnitAutomationReturnMapping> builder) {
		builder.HasKey(mapping => mapping.Id);
		builder.Property(mapping => mapping.Kind).HasConversion<string>();
		builder.HasIndex(mapping => new { mapping.AutomationId, mapping.Kind }).IsUnique();
	}
}
