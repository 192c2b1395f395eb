/*
 * Maps the process model entity for EF Core, applied when the context builds its model. It sets
 * the key and required name, stores the productivity unit as its enum name, and gives database
 * defaults to the productivity window and stop-interlock flag. Computed members are excluded, and
 * twelve child collections each point back through ModelId and cascade on delete.
 */
namespace Lab.Desktop.Database.Configuration;

using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

/// <summary>
/// Maps <see cref="ProcessModel"/> – the unit-scoped process manifest.
/// </summary>
public sealed class ProcessModelConfiguration : IEntityTypeConfiguration<ProcessModel>
{
    /// <inheritdoc />
    public void Configure(EntityTypeBuilder<ProcessModel> builder) {
        builder.HasKey(m => m.Id);
        builder.Property(m => m.Name).IsRequired();

        builder.Property(m => m.LabelStartPrinterQueue);
        builder.Property(m => m.LabelCompletionPrinterQueue);
        builder.Property(m => m.ReportStartPrinterQueue);
        builder.Property(m => m.ReportCompletionPrinterQueue);

        // The sentinel equals the default, so a value of 24 on a new row is left out of the insert
        // and the database default of 24 fills it; both paths give the same stored value.
        builder.Property(m => m.ProductivityWindowLength)
            .HasDefaultValue(24).HasSentinel(24);
        // Stored as the enum member's name rather than its number; the default is the enum's zero
        // member.
        builder.Property(m => m.ProductivityWindowUnit)
            .HasConversion<string>().HasDefaultValue(default(ProductivityTimeUnit));
        builder.Property(m => m.StopInterlockTagId);
        builder.Property(m => m.StopInterlockVariableId);
        // With a sentinel of true, a false value counts as set and is written on insert instead of
        // being replaced by the database default of true.
        builder.Property(m => m.StopInterlockTripWhenTrue).HasDefaultValue(true).HasSentinel(true);

        // Derived reads — never persisted.
        builder.Ignore(m => m.OrderedChannels);
        builder.Ignore(m => m.OrderedActions);
        builder.Ignore(m => m.ProductivityWindow);
        builder.Ignore(m => m.DefaultStopInterlockSource);

        // Deleting a model removes rows in every child table; cascades configured on those
        // children (view cards, recipe setpoints and segments, segment targets) carry on further.
        builder.HasMany(m => m.Channels).WithOne(c => c.Model).HasForeignKey(c => c.ModelId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(m => m.Units).WithOne(b => b.Model).HasForeignKey(b => b.ModelId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(m => m.Procedures).WithOne(a => a.Model).HasForeignKey(a => a.ModelId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(m => m.Datalogs).WithOne(d => d.Model).HasForeignKey(d => d.ModelId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(m => m.Recipes).WithOne(r => r.Model).HasForeignKey(r => r.ModelId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(m => m.Evaluations).WithOne(e => e.Model).HasForeignKey(e => e.ModelId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(m => m.Occurrences).WithOne(o => o.Model).HasForeignKey(o => o.ModelId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(m => m.Actions).WithOne(action => action.Model).HasForeignKey(action => action.ModelId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(m => m.AliasSets).WithOne(s => s.Model).HasForeignKey(s => s.ModelId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(m => m.MetadataFields).WithOne(f => f.Model).HasForeignKey(f => f.ModelId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(m => m.Views).WithOne(v => v.Model).HasForeignKey(v => v.ModelId)
            .OnDelete(DeleteBehavior.Cascade);
        // Indicator sources are reached by two cascade paths, through their indicator and through
        // their procedure, and both belong to the same model.
        builder.HasMany(m => m.QuantityIndicators).WithOne(indicator => indicator.Model).HasForeignKey(indicator => indicator.ModelId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
