/*
 * Stores one point-table row's address, label and engineering unit, each defaulting to an empty
 * string.
 */
namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

public sealed record PointRowSource
{
    public string Address { get; init; } = string.Empty;

    public string Label { get; init; } = string.Empty;

    public string EngineeringUnit { get; init; } = string.Empty;
}
