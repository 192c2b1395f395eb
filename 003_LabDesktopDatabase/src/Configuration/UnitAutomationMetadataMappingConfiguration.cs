/*
 * Maps UnitAutomationMetadataMapping keyed by Id, with SourceKind stored as text. The unique index
 * lets an automation map each metadata field at most once per procedure.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class UnitAutomationMetadataMappingConfiguration : IEntityTypeConfiguration<UnitAutomationMetadataMapping> {
	public void Configure(EntityTypeBuilder<UnitAutomationMetadataMapping> builder) {
		builder.HasKey(mapping => mapping.Id);
		builder.Property(mapping => mapping.SourceKind).HasConversion<string>();
		builder.HasIndex(mapping => new {
			mapping.AutomationId,
			mapping.ProcedureId,
			mapping.MetadataFieldId
		}).IsUnique();
	}
}
