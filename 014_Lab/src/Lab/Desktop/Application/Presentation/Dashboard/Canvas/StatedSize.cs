namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas;

/// <summary>
/// The size, in points, a stated symbol is drawn at, and the bounds it is kept within.
/// </summary>
public static class StatedSize
{
    /// <summary>
    /// Clamp keeps every stated size within MinPoints and MaxPoints inclusive.
    /// </summary>
    public const int MinPoints = 9;

    public const int MaxPoints = 144;

    /// <summary>
    /// The size used when none is stated.
    /// </summary>
    public const int DefaultPoints = 12;

    /// <summary>
    /// A stated size of 200 becomes 144 and 4 becomes 9; in-range sizes pass unchanged.
    /// </summary>
    public static int Clamp(int points) => Math.Clamp(points, MinPoints, MaxPoints);
}
