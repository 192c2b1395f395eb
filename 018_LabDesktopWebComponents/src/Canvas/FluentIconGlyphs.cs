/*
 * Exposes each glyph the editor uses as a static property, and every property resolves its glyph
 * by passing its own property name to FluentIconCatalog.FindGlyph.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

namespace Lab.Desktop.Web.Components.Canvas;

/// <summary>
/// The Fluent System Icons glyphs the dashboard editor names, each looked up in
/// <see cref="FluentIconCatalog"/> by its catalog name (empty where the catalog lacks it).
/// </summary>
internal static class FluentIconGlyphs
{
    /// <summary>
    /// The lookup key comes from nameof, so renaming a property changes which catalog entry it
    /// finds. Each property has an expression body, so FindGlyph runs again on every read and its
    /// result is not stored.
    /// </summary>
    public static string AddSquare => FluentIconCatalog.FindGlyph(nameof(AddSquare));
    public static string GridGrid => FluentIconCatalog.FindGlyph(nameof(GridGrid));
    public static string SlideTextSettings => FluentIconCatalog.FindGlyph(nameof(SlideTextSettings));
    /// <summary>
    /// This long name goes to the catalog exactly as written, so it has to match the catalog entry
    /// character for character.
    /// </summary>
    public static string PanelInsetTopLeftThreequarterPanelLeftTopThreequarterFilled => FluentIconCatalog.FindGlyph(nameof(PanelInsetTopLeftThreequarterPanelLeftTopThreequarterFilled));
    public static string PanelLeftContract => FluentIconCatalog.FindGlyph(nameof(PanelLeftContract));
    public static string PanelRightContract => FluentIconCatalog.FindGlyph(nameof(PanelRightContract));
    public static string Dismiss => FluentIconCatalog.FindGlyph(nameof(Dismiss));
    public static string Copy => FluentIconCatalog.FindGlyph(nameof(Copy));
    public static string Delete => FluentIconCatalog.FindGlyph(nameof(Delete));
    public static string ChevronUp => FluentIconCatalog.FindGlyph(nameof(ChevronUp));
    public static string ChevronDown => FluentIconCatalog.FindGlyph(nameof(ChevronDown));
    public static string ArrowRotateClockwise => FluentIconCatalog.FindGlyph(nameof(ArrowRotateClockwise));
    public static string ArrowDownUp => FluentIconCatalog.FindGlyph(nameof(ArrowDownUp));
    public static string ArrowSwapHorizontal => FluentIconCatalog.FindGlyph(nameof(ArrowSwapHorizontal));
    public static string NetworkAdapter => FluentIconCatalog.FindGlyph(nameof(NetworkAdapter));
}
