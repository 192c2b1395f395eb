namespace Lab.Desktop.Database.Configuration;

using Lab.Desktop.Domain.Features.Process.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

/// <summary>
/// Maps a <see cref="QuantityIndicatorSource"/> row: one source per (indicator, procedure) and a
/// reference to the source procedure.
/// </summary>
public sealed class QuantityIndicatorSourceConfiguration : IEntityTypeConfiguration<QuantityIndicatorSource>
{
    /// <inheritdoc />
    public void Configure(EntityTypeBuilder<QuantityIndicatorSource> builder) {
        // The unique (IndicatorId, ProcedureId) index stops an indicator from listing the same
        // procedure twice.
        builder.HasKey(source => source.Id);

        // One evidence source per indicator, keyed by the observed procedure.
        builder.HasIndex(source => new { source.IndicatorId, source.ProcedureId }).IsUnique();

        // Reference to the source procedure; the source cascades away when the procedure is removed.
        builder.HasOne<Procedure>().WithMany()
            .HasForeignKey(source => source.ProcedureId).OnDelete(DeleteBehavior.Cascade);
    }
}
