/*
 * Maps action definitions to the Actions table keyed by Id, and makes Name and Script required
 * columns so neither can be stored as null.
 */
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class ActionDefinitionConfiguration : IEntityTypeConfiguration<ActionDefinition>
{
    public void Configure(EntityTypeBuilder<ActionDefinition> builder)
    {
        builder.ToTable("Actions");
        builder.HasKey(a => a.Id);
        builder.Property(a => a.Name).IsRequired();
        builder.Property(a => a.Script).IsRequired();
    }
}
