/*
 * Maps run comments: the author kind is stored as its enum name, both timestamps as longs, and the
 * Author view is ignored. With no ToTable call, the table name follows EF Core's conventions.
 */
using Lab.Desktop.Domain.Features.Process.History;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Lab.Desktop.Database.History.Configuration;

/// <summary>A comment on a run; its author view is computed from the three author columns.</summary>
public sealed class RunCommentConfiguration : IEntityTypeConfiguration<RunComment>
{
    public void Configure(EntityTypeBuilder<RunComment> builder)
    {
        builder.HasKey(comment => comment.Id);
        builder.Property(comment => comment.Text).IsRequired();
        builder.Property(comment => comment.AuthorKind).HasConversion<string>();
        builder.Property(comment => comment.At).HasConversion(new DateTimeOffsetToBinaryConverter());
        builder.Property(comment => comment.EditedAt).HasConversion(new DateTimeOffsetToBinaryConverter());
        // No column backs Author, so setting it alone saves nothing; only the stored author
        // columns, such as AuthorKind, persist.
        builder.Ignore(comment => comment.Author);
    }
}
