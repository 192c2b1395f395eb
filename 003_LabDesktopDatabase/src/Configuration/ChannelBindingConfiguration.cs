/*
 * Configures channel bindings with an Id key, keeps four computed predicates out of the schema,
 * and ties each binding to a channel through ChannelId.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class ChannelBindingConfiguration : IEntityTypeConfiguration<ChannelBinding>
{
    public void Configure(EntityTypeBuilder<ChannelBinding> builder)
    {
        builder.HasKey(b => b.Id);

        // The predicates below are derived views over the binding, not stored state.
        builder.Ignore(b => b.IsBound);
        builder.Ignore(b => b.BindsToTag);
        builder.Ignore(b => b.BindsToVariable);
        builder.Ignore(b => b.HasValidBinding);

        // WithMany() with no argument gives the channel no collection of bindings, and deleting a
        // channel deletes its bindings.
        builder.HasOne(b => b.Channel)
            .WithMany()
            .HasForeignKey(b => b.ChannelId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
