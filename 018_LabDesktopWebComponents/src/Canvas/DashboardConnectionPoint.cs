/*
 * Immutable record holding one X/Y coordinate pair, compared by value.
 */
namespace Lab.Desktop.Web.Components.Canvas;

public sealed record DashboardConnectionPoint
{
    public double X { get; init; }

    public double Y { get; init; }
}
