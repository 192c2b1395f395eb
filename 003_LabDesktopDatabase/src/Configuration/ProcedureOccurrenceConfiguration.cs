/*
 * Maps ProcedureOccurrence as a link row keyed by Id; deleting the referenced occurrence cascades
 * and removes each link row that points at it, just as deleting the procedure does.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class ProcedureOccurrenceConfiguration : IEntityTypeConfiguration<ProcedureOccurrence>
{
    public void Configure(EntityTypeBuilder<ProcedureOccurrence> builder)
    {
        builder.HasKey(x => x.Id);
        builder.HasOne(x => x.Occurrence)
            .WithMany()
            .HasForeignKey(x => x.OccurrenceId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
