/*
 * Maps ProcessAction with a required name and makes it own its commands, so deleting an action
 * deletes all of its commands; the ordered view of commands gets no column.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class ProcessActionConfiguration : IEntityTypeConfiguration<ProcessAction>
{
    public void Configure(EntityTypeBuilder<ProcessAction> builder)
    {
        builder.HasKey(action => action.Id);
        builder.Property(action => action.Name).IsRequired();
        builder.Ignore(action => action.OrderedCommands);
        // The composite index speeds queries that filter by ModelId and sort by Order; it is not
        // unique, so two actions may share an order.
        builder.HasIndex(action => new { action.ModelId, action.Order });
        builder.HasMany(action => action.Commands)
            .WithOne(command => command.Action)
            .HasForeignKey(command => command.ActionId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
