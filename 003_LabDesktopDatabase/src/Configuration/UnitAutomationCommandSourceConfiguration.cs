/*
 * Maps UnitAutomationCommandSource keyed by Id, with Command stored as text. The unique index
 * allows only one source per command within an automation.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class UnitAutomationCommandSourceConfiguration : IEntityTypeConfiguration<UnitAutomationCommandSource> {
	public void Configure(EntityTypeBuilder<UnitAutomationCommandSource> builder) {
		builder.HasKey(source => source.Id);
		builder.Property(source => source.Command).HasConversion<string>();
		builder.HasIndex(source => new { source.AutomationId, source.Command }).IsUnique();
		// These three members are left out of the model, so they get no columns and cannot appear
		// in queries translated to SQL.
		builder.Ignore(source => source.BindsToTag);
		builder.Ignore(source => source.BindsToVariable);
		builder.Ignore(source => source.HasUnambiguousSource);
	}
}
