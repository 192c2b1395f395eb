namespace Lab.Desktop.Domain.Features.Dashboard.Primitives;

/// <summary>
/// Unspecified leaves the side open; the other values are the eight compass points.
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

    NorthWest
}
