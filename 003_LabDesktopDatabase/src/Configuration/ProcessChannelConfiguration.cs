/*
 * Maps ProcessChannel with number, name, role and data type all required; Role and DataType are
 * stored as enum member names, so renaming a member leaves existing rows unreadable as that enum.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class ProcessChannelConfiguration : IEntityTypeConfiguration<ProcessChannel>
{
    public void Configure(EntityTypeBuilder<ProcessChannel> builder)
    {
        builder.HasKey(c => c.Id);
        builder.Property(c => c.Number).IsRequired();
        builder.Property(c => c.Name).IsRequired();
        builder.Property(c => c.Role).HasConversion<string>().IsRequired();
        builder.Property(c => c.DataType).HasConversion<string>().IsRequired();
    }
}
