namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// Where the imported company logo is laid. None omits the logo.
/// </summary>
public enum ReportLogoPlacement
{
    /// <summary>
    /// None leaves the logo out.
    /// </summary>
    None,
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}
