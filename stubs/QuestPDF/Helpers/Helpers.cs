// Stand-in for QuestPDF: the helper colours (the Material palette shades the reports name) and page sizes.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

public static class Colors
{
    public static class Grey
    {
        public static Color Lighten4 => "#F5F5F5";
        public static Color Lighten3 => "#EEEEEE";
        public static Color Lighten2 => "#E0E0E0";
        public static Color Medium => "#9E9E9E";
        public static Color Darken1 => "#757575";
        public static Color Darken2 => "#616161";
    }

    public static class Green
    {
        public static Color Darken2 => "#388E3C";
    }

    public static class Red
    {
        public static Color Darken2 => "#D32F2F";
    }

    public static class Orange
    {
        public static Color Darken2 => "#F57C00";
    }
}

/// <summary>A page size in points (1/72 inch).</summary>
public class PageSize(float width, float height)
{
    public float Width { get; } = width;

    public float Height { get; } = height;
}

public static class PageSizes
{
    /// <summary>210 × 297 mm.</summary>
    public static PageSize A4 => new(210f / 25.4f * 72f, 297f / 25.4f * 72f);
}
