using Lab.Desktop.Domain.Features.Logic.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

/// <summary>A logic variable's definition; its live value is not stored.</summary>
public sealed class VariableDefinitionConfiguration : IEntityTypeConfiguration<VariableDefinition>
{
    public void Configure(EntityTypeBuilder<VariableDefinition> builder)
    {
        builder.HasKey(variable => variable.Id);
        builder.Property(variable => variable.Name).IsRequired();
        // The current value is runtime state of the logic engine; only the initial value is stored.
        builder.Ignore(variable => variable.Value);
    }
}
