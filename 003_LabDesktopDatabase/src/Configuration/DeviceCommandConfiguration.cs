/*
 * Maps device commands to the DeviceCommands table with a required name and path, leaving
 * IsAddressable unstored.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class DeviceCommandConfiguration : IEntityTypeConfiguration<DeviceCommand>
{
    public void Configure(EntityTypeBuilder<DeviceCommand> builder)
    {
        builder.ToTable("DeviceCommands");
        builder.HasKey(command => command.Id);

        builder.Property(command => command.Name).IsRequired();
        builder.Property(command => command.Path).IsRequired();

        // Saving a second command with an existing name for the same device breaks this unique
        // index and fails.
        builder.HasIndex(command => new { command.DeviceId, command.Name }).IsUnique();
        builder.Ignore(command => command.IsAddressable);
    }
}
