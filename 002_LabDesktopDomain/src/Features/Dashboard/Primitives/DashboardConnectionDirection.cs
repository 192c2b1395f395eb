namespace Lab.Desktop.Domain.Features.Dashboard.Primitives;

/// <summary>
/// Unspecified leaves the side open; the compass values are the eight points; Bidirectional opens every side.
/// </summary>
public enum DashboardConnectionDirection
{
    Unspecified,

    North,

    NorthEast,

    East,

    SouthEast,

    South,

    SouthWest,

    West,

    NorthWest,

    /// <summary>Open to every side; what an unspecified side is stored as.</summary>
    Bidirectional
}
