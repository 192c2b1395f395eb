namespace Lab.Desktop.Application.Shell;

/// <summary>
/// Worked example: offset 500 and viewport 300 against extent 801 give 800 &gt;= 800, so this
/// counts as the end.
/// </summary>
public sealed record UiScrollState(double VerticalOffset, double ViewportHeight, double ExtentHeight)
{
    /// <summary>True when the scroll viewport has reached (or is within 1px of) the bottom.</summary>
    public bool AtEnd => VerticalOffset + ViewportHeight >= ExtentHeight - 1;
}
