/*
 * Maps ModbusServer rows with a port range check, a key, required Enabled and Port, and the
 * principal side of the server-to-entry relation.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class ModbusServerConfiguration : IEntityTypeConfiguration<ModbusServer>
{
    public void Configure(EntityTypeBuilder<ModbusServer> builder)
    {
        builder.ToTable(
            "ModbusServers",
            table => table.HasCheckConstraint(
                "CK_ModbusServers_Port",
                "\"Port\" BETWEEN 1 AND 65535"));

        builder.HasKey(server => server.Id);

        builder.Property(server => server.Enabled)
            .IsRequired();

        builder.Property(server => server.Port)
            .IsRequired();

        // Deleting a server also deletes every ModbusMapEntry whose ServerId points at it.
        builder.HasMany(server => server.Entries)
            .WithOne(entry => entry.Server)
            .HasForeignKey(entry => entry.ServerId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
