/*
 * Maps TriggerDefinition to a table explicitly named Triggers, keyed by Id, with Name required and
 * Kind stored by member name in a non-nullable text column.
 */
using Lab.Desktop.Domain.Features.Logic.Definitions;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class TriggerDefinitionConfiguration : IEntityTypeConfiguration<TriggerDefinition> {
	public void Configure(EntityTypeBuilder<TriggerDefinition> builder) {
		builder.ToTable("Triggers");
		builder.HasKey(t => t.Id);
		builder.Property(t => t.Name).IsRequired();
		builder.Property(t => t.Kind).HasConversion<string>().IsRequired();
	}
}
