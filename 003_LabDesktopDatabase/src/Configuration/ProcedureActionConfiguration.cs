/*
 * Maps ProcedureAction with a key and a link to ProcessAction through ActionId. Deleting a
 * ProcessAction deletes the ProcedureAction rows that reference it, and ProcessAction gets no
 * collection back.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class ProcedureActionConfiguration
    : IEntityTypeConfiguration<ProcedureAction>
{
    public void Configure(EntityTypeBuilder<ProcedureAction> builder)
    {
        builder.HasKey(x => x.Id);

        builder.HasOne<ProcessAction>(x => x.Action)
            .WithMany()
            .HasForeignKey(x => x.ActionId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
