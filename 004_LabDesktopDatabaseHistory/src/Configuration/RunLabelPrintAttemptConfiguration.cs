/*
 * Maps an attempt to print a label: the printer queue name is required, the status is saved as
 * text, the start and completion times are saved as 64-bit integers, and attempts are indexed by
 * label and start time.
 */
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Lab.Desktop.Database.History.Configuration;

public sealed class RunLabelPrintAttemptConfiguration : IEntityTypeConfiguration<RunLabelPrintAttempt>
{
    public void Configure(EntityTypeBuilder<RunLabelPrintAttempt> builder)
    {
        builder.HasKey(attempt => attempt.Id);
        builder.Property(attempt => attempt.PrinterQueueName).IsRequired();
        // Stored by name; inserts without a status get Sending from the database default.
        builder.Property(attempt => attempt.Status)
            .HasConversion<string>()
            .HasDefaultValue(LabelPrintAttemptStatus.Sending);

        builder.Property(attempt => attempt.StartedAt).HasConversion<long>(new DateTimeOffsetToBinaryConverter());
        builder.Property(attempt => attempt.CompletedAt).HasConversion(new DateTimeOffsetToBinaryConverter());

        // Not unique, since one label can be printed many times.
        builder.HasIndex(attempt => new { attempt.ArtifactId, attempt.StartedAt });
    }
}
