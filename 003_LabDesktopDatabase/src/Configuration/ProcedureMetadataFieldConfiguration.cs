/*
 * Maps ProcedureMetadataField as a row with its own key that links to a metadata field; deleting
 * that metadata field also deletes every row pointing at it, whichever procedure holds it.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class ProcedureMetadataFieldConfiguration : IEntityTypeConfiguration<ProcedureMetadataField>
{
    public void Configure(EntityTypeBuilder<ProcedureMetadataField> builder)
    {
        builder.HasKey(f => f.Id);
        builder.HasOne(f => f.MetadataField)
            .WithMany()
            .HasForeignKey(f => f.MetadataFieldId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
