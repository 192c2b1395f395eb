namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas;

/// <summary>
/// The <see cref="DisplaySizeMode"/> values every component offers.
/// </summary>
public static class DisplaySizeModes
{
    /// <summary>Every <see cref="DisplaySizeMode"/>.</summary>
    public static IReadOnlyList<DisplaySizeMode> All { get; } = Enum.GetValues<DisplaySizeMode>();
}
