using Lab.Desktop.Domain.Features.Logic.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

/// <summary>One retained value per variable, so the variable's id is the key.</summary>
public sealed class RetainedVariableValueConfiguration : IEntityTypeConfiguration<RetainedVariableValue>
{
    public void Configure(EntityTypeBuilder<RetainedVariableValue> builder)
    {
        builder.HasKey(value => value.VariableId);
    }
}
