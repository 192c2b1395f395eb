using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class ProcessActionCommandConfiguration : IEntityTypeConfiguration<ProcessActionCommand>
{
    public void Configure(EntityTypeBuilder<ProcessActionCommand> builder)
    {
        builder.HasKey(command => command.Id);
        // Field access lets EF set Kind through its backing field, bypassing any property setter
        // logic; stored as text with Label as the default.
        builder.Property(command => command.Kind)
            .HasConversion<string>()
            .HasDefaultValue(ProcessActionKind.Label)
            .UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(command => command.Trigger)
            .HasConversion<string>()
            .HasDefaultValue(ProcessActionTrigger.Start);
        // Stored as an integer, unlike the other enums. The sentinel -1 means a real zero value is
        // still written, while -1 falls back to the Ok default.
        builder.Property(command => command.VerdictFilter)
            .HasConversion<int>()
            .HasDefaultValue(RunVerdictFilter.Ok)
            .HasSentinel((RunVerdictFilter)(-1));
        // Speeds lookups of an action's commands in Order; it is not unique, so duplicate Order
        // values are allowed.
        builder.HasIndex(command => new { command.ActionId, command.Order });
        // Deleting a template clears the reference instead of removing the command.
        builder.HasOne(command => command.LabelTemplate)
            .WithMany()
            .HasForeignKey(command => command.LabelTemplateId)
            .OnDelete(DeleteBehavior.SetNull);
        builder.HasOne(command => command.ReportTemplate)
            .WithMany()
            .HasForeignKey(command => command.ReportTemplateId)
            .OnDelete(DeleteBehavior.SetNull);
        builder.Property(command => command.LogicActionId).IsRequired(false);
        builder.Property(command => command.DatabaseDeviceId).IsRequired(false);
        builder.Property(command => command.DatabaseTable).IsRequired(false);
        // Mappings and database columns belong to the command and are deleted with it.
        builder.HasMany(command => command.Mappings)
            .WithOne(mapping => mapping.Command)
            .HasForeignKey(mapping => mapping.CommandId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(command => command.DatabaseColumns)
            .WithOne(column => column.Command)
            .HasForeignKey(column => column.CommandId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.Ignore(command => command.OrderedDatabaseColumns);
    }
}
