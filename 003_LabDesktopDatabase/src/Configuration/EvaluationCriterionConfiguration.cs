/*
 * Maps EvaluationCriterion for Entity Framework Core: its key, its owning evaluation, a required
 * channel link, an optional reference-channel link, and four enums stored as text.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

/// <summary>
/// A criterion belongs to its evaluation and reads one channel, optionally compared against a
/// reference channel; the two channel links are told apart here.
/// </summary>
public sealed class EvaluationCriterionConfiguration : IEntityTypeConfiguration<EvaluationCriterion>
{
    public void Configure(EntityTypeBuilder<EvaluationCriterion> builder)
    {
        builder.HasKey(criterion => criterion.Id);
        builder.HasOne(criterion => criterion.Evaluation)
            .WithMany(evaluation => evaluation.Criteria)
            .HasForeignKey(criterion => criterion.EvaluationId)
            .OnDelete(DeleteBehavior.Cascade);
        // Both channel links point at the same entity type with no back collection, so each needs
        // its own foreign key to be kept apart.
        builder.HasOne(criterion => criterion.Channel)
            .WithMany()
            .HasForeignKey(criterion => criterion.ChannelId)
            .OnDelete(DeleteBehavior.Cascade);
        // Deleting the reference channel only clears ReferenceChannelId and keeps the criterion,
        // whereas deleting its evaluation or its main channel deletes it.
        builder.HasOne(criterion => criterion.ReferenceChannel)
            .WithMany()
            .HasForeignKey(criterion => criterion.ReferenceChannelId)
            .OnDelete(DeleteBehavior.SetNull);
        // Enums are stored by member name, so renaming a member leaves existing rows holding names
        // that no longer convert back.
        builder.Property(criterion => criterion.Anchor).HasConversion<string>();
        builder.Property(criterion => criterion.Mode).HasConversion<string>();
        builder.Property(criterion => criterion.LimitKind).HasConversion<string>();
        builder.Property(criterion => criterion.Severity).HasConversion<string>();
    }
}
