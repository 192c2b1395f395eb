/*
 * Maps the receipt of an imported file, requiring the received file name and storing the import
 * time as a 64-bit integer.
 */
using Lab.Desktop.Domain.Features.Process.History;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Lab.Desktop.Database.History.Configuration;

public sealed class RunImportReceiptConfiguration : IEntityTypeConfiguration<RunImportReceipt>
{
    public void Configure(EntityTypeBuilder<RunImportReceipt> builder)
    {
        // A fixed table name replaces the default one.
        builder.ToTable("ImportReceipts");
        builder.HasKey(r => r.Id);

        builder.Property(r => r.ReceivedFileName).IsRequired();
        builder.Property(r => r.ImportedAt).HasConversion<long>(new DateTimeOffsetToBinaryConverter());
    }
}
