/*
 * Maps UnitAutomation with Id as key and SelectionMode stored as text. It also ties the automation
 * to four child collections, each pointing back through its own AutomationId foreign key. Every
 * one of these relations cascades, so deleting an automation also deletes its command sources,
 * procedure selections, metadata mappings and return mappings.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class UnitAutomationConfiguration : IEntityTypeConfiguration<UnitAutomation> {
	public void Configure(EntityTypeBuilder<UnitAutomation> builder) {
		builder.HasKey(automation => automation.Id);
		// A unique UnitId allows at most one automation per unit. This matches the one-to-one
		// relation declared from the other side in UnitConfiguration.
		builder.HasIndex(automation => automation.UnitId).IsUnique();
		builder.Property(automation => automation.SelectionMode).HasConversion<string>();
		// Saving a second row for a child type's unique key fails in the database, not here.
		builder.HasMany(automation => automation.CommandSources)
			.WithOne(source => source.Automation)
			.HasForeignKey(source => source.AutomationId)
			.OnDelete(DeleteBehavior.Cascade);
		builder.HasMany(automation => automation.ProcedureSelections)
			.WithOne(selection => selection.Automation)
			.HasForeignKey(selection => selection.AutomationId)
			.OnDelete(DeleteBehavior.Cascade);
		builder.HasMany(automation => automation.MetadataMappings)
			.WithOne(mapping => mapping.Automation)
			.HasForeignKey(mapping => mapping.AutomationId)
			.OnDelete(DeleteBehavior.Cascade);
		builder.HasMany(automation => automation.Returns)
			.WithOne(mapping => mapping.Automation)
			.HasForeignKey(mapping => mapping.AutomationId)
			.OnDelete(DeleteBehavior.Cascade);
	}
}
