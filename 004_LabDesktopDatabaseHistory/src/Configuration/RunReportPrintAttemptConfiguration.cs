/*
 * Maps print attempts keyed by Id, each naming a printer queue, with start and completion times
 * stored as long integers through the binary converter.
 */
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Lab.Desktop.Database.History.Configuration;

public sealed class RunReportPrintAttemptConfiguration : IEntityTypeConfiguration<RunReportPrintAttempt>
{
    public void Configure(EntityTypeBuilder<RunReportPrintAttempt> builder)
    {
        builder.HasKey(attempt => attempt.Id);
        builder.Property(attempt => attempt.PrinterQueueName).IsRequired();
        // Attempts saved without a status default to Sending, stored as its name text.
        builder.Property(attempt => attempt.Status).HasConversion<string>().HasDefaultValue(LabelPrintAttemptStatus.Sending);
        builder.Property(attempt => attempt.StartedAt).HasConversion<long>(new DateTimeOffsetToBinaryConverter());
        // Same binary converter as StartedAt, given without the generic argument; the value is
        // still stored as a long.
        builder.Property(attempt => attempt.CompletedAt).HasConversion(new DateTimeOffsetToBinaryConverter());
        // Lets one artifact's attempts be found and ordered by start time from the index.
        builder.HasIndex(attempt => new { attempt.ArtifactId, attempt.StartedAt });
    }
}
