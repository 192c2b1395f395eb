/*
 * Maps the Procedure entity for Entity Framework Core: its key, a required name, enums stored as
 * their names, database defaults, and members kept out of the schema. Four optional references are
 * cleared when their target row is deleted. Metadata fields, occurrences and actions belong to the
 * procedure and are deleted along with it.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class ProcedureConfiguration : IEntityTypeConfiguration<Procedure>
{
    public void Configure(EntityTypeBuilder<Procedure> builder)
    {
        builder.HasKey(a => a.Id);
        builder.Property(a => a.Name).IsRequired();
        builder.Property(a => a.Code);
        builder.Property(a => a.Mode).HasConversion<string>();
        builder.Property(a => a.ProductiveOutputMode).HasConversion<string>().HasDefaultValue(ProductiveOutputMode.Disabled);
        // Because the sentinel equals the default, a quantity of 1.0 is left out of inserts and
        // the database supplies 1.0; any other quantity is written as given.
        builder.Property(a => a.ProductiveOutputQuantity).HasDefaultValue(1.0).HasSentinel(1.0);
        builder.Property(a => a.ReferenceRateTimeUnit).HasConversion<string>().HasDefaultValue(ProductivityTimeUnit.Hour);
        // These three members get no columns, so LINQ queries that reference them cannot be
        // translated to SQL.
        builder.Ignore(a => a.OrderedMetadataFields);
        builder.Ignore(a => a.ProductivityEnabled);
        builder.Ignore(a => a.ReferenceOutputRatePerHour);

        // Deleting an alias set sets AliasSetId to null on the procedures that use it instead of
        // blocking the delete; datalog, recipe and evaluation below follow the same rule.
        builder.HasOne(a => a.AliasSet)
            .WithMany()
            .HasForeignKey(a => a.AliasSetId)
            .OnDelete(DeleteBehavior.SetNull);

        builder.HasOne(a => a.Datalog)
            .WithMany()
            .HasForeignKey(a => a.DatalogId)
            .OnDelete(DeleteBehavior.SetNull);

        builder.HasOne(a => a.Recipe)
            .WithMany()
            .HasForeignKey(a => a.RecipeId)
            .OnDelete(DeleteBehavior.SetNull);

        builder.HasOne(a => a.Evaluation)
            .WithMany()
            .HasForeignKey(a => a.EvaluationId)
            .OnDelete(DeleteBehavior.SetNull);

        builder.Property(a => a.AbortOnNokSeverity).HasConversion<string>();

        builder.HasMany(a => a.MetadataFields)
            .WithOne(f => f.Procedure)
            .HasForeignKey(f => f.ProcedureId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(a => a.Occurrences)
            .WithOne(x => x.Procedure)
            .HasForeignKey(x => x.ProcedureId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(a => a.Actions)
            .WithOne(x => x.Procedure)
            .HasForeignKey(x => x.ProcedureId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
