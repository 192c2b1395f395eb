/*
 * Maps dashboard components to the DashboardComponents table. Content and text columns are
 * required, and appearance columns get database-side defaults that apply when a row is inserted
 * without an explicit value.
 */
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class DashboardComponentConfiguration
    : IEntityTypeConfiguration<DashboardComponent>
{
    public void Configure(EntityTypeBuilder<DashboardComponent> builder)
    {
        builder.ToTable("DashboardComponents");
        builder.HasKey(c => c.Id);

        builder.Property(c => c.Kind)
            .IsRequired();

        builder.Property(c => c.PropertiesJson)
            .IsRequired();

        builder.Property(c => c.Name)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(c => c.Caption)
            .IsRequired()
            .HasMaxLength(200);

        // Seven characters fits a hex colour in the "#RRGGBB" form of the default. For a string
        // the unset marker is null, so a colour left unset on insert takes this default.
        builder.Property(c => c.BackgroundColorLight)
            .IsRequired()
            .HasMaxLength(7)
            .HasDefaultValue("#FFFFFF");

        builder.Property(c => c.BackgroundColorDark)
            .IsRequired()
            .HasMaxLength(7)
            .HasDefaultValue("#2B2B2B");

        builder.Property(c => c.CaptionColorLight)
            .IsRequired()
            .HasMaxLength(7)
            .HasDefaultValue("#6B6B6B");

        builder.Property(c => c.CaptionColorDark)
            .IsRequired()
            .HasMaxLength(7)
            .HasDefaultValue("#A0A0A0");

        builder.Property(c => c.CaptionFontSizePx)
            .HasDefaultValue(0);

        // The sentinel tells EF which value means unset. With the default sentinel 0, a thickness
        // of 0 would be omitted and stored as 1. Sentinel 1 lets 0 be saved, while 1 still falls
        // back to the database default.
        builder.Property(c => c.FrameThickness)
            .HasDefaultValue(1)
            .HasSentinel(1);

        builder.Property(c => c.ContentScale)
            .HasDefaultValue(1d)
            .HasSentinel(1d);
    }
}
