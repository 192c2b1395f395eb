/*
 * Maps Unit with Name required and gives several settings database defaults. A unit owns bindings
 * and quantity indicators as collections, plus at most one automation. All three relations
 * cascade, so removing a unit also removes its automation and, in turn, that automation's
 * children.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class UnitConfiguration : IEntityTypeConfiguration<Unit> {
	public void Configure(EntityTypeBuilder<Unit> builder) {
		builder.HasKey(b => b.Id);
		builder.Property(b => b.Name).IsRequired();
		builder.Property(b => b.Code);
		builder.Property(b => b.Notes);

		// For a bool, the default sentinel is false, so false is left to the database, which fills
		// in false again.
		builder.Property(b => b.PrintersFollowModel).HasDefaultValue(false);
		builder.Property(b => b.LabelStartPrinterQueue);
		builder.Property(b => b.LabelCompletionPrinterQueue);
		builder.Property(b => b.ReportStartPrinterQueue);
		builder.Property(b => b.ReportCompletionPrinterQueue);
		builder.Property(b => b.StopInterlockFollowsModel).HasDefaultValue(false);
		// Sentinel true makes EF treat true as unset and let the database fill in true, so a value
		// of false is written as given on a new row.
		builder.Property(b => b.ProductivityFollowsModel).HasDefaultValue(true).HasSentinel(true);
		// The same pattern as the line above applies here. A value of 24 counts as unset and the
		// database fills in 24, while a value such as 8 is inserted as 8. Without the sentinel, 0
		// would be the unset value.
		builder.Property(b => b.ProductivityWindowLength).HasDefaultValue(24).HasSentinel(24);
		// No sentinel is set, so the enum's zero value counts as unset. A new row holding that
		// value receives the default Hour, stored by name.
		builder.Property(b => b.ProductivityWindowUnit).HasConversion<string>().HasDefaultValue(ProductivityTimeUnit.Hour);
		builder.Ignore(b => b.ProductivityWindow);
		builder.Ignore(b => b.OwnStopInterlockSource);

		builder.HasMany(b => b.Bindings)
			.WithOne(x => x.Unit)
			.HasForeignKey(x => x.UnitId)
			.OnDelete(DeleteBehavior.Cascade);
		builder.HasMany(b => b.QuantityIndicators)
			.WithOne(indicator => indicator.Unit)
			.HasForeignKey(indicator => indicator.UnitId)
			.OnDelete(DeleteBehavior.Cascade);
		builder.HasOne(unit => unit.Automation)
			.WithOne(automation => automation.Unit)
			.HasForeignKey<UnitAutomation>(automation => automation.UnitId)
			.OnDelete(DeleteBehavior.Cascade);
	}
}
