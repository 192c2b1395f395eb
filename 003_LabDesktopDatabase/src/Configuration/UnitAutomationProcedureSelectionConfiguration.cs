/*
 * Maps UnitAutomationProcedureSelection keyed by Id. The unique index means a Code may appear only
 * once within one automation, though different automations can reuse it.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class UnitAutomationProcedureSelectionConfiguration
	: IEntityTypeConfiguration<UnitAutomationProcedureSelection> {
	public void Configure(EntityTypeBuilder<UnitAutomationProcedureSelection> builder) {
		builder.HasKey(selection => selection.Id);
		builder.HasIndex(selection => new { selection.AutomationId, selection.Code }).IsUnique();
	}
}
