namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// The supported time dimensions for productivity periods.
/// </summary>
public enum ProductivityTimeUnit
{
    /// <summary>
    /// Other units are refused as unsupported.
    /// </summary>
    Hour,
    Day,
}
