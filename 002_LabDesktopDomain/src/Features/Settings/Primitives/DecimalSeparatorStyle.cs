namespace Lab.Desktop.Domain.Features.Settings.Primitives;

/// <summary>
/// Shared decimal presentation.
/// </summary>
public enum DecimalSeparatorStyle
{
    /// <summary>
    /// Applies to every formatted number.
    /// </summary>
    Point,
    Comma,
}
