/*
 * Immutable record of a keyed, inked From–To range with its navigator lines; each property must be
 * set at construction.
 */
using Lab.Desktop.Application.Models.Charting;

namespace Lab.Desktop.Web.Charting;

public sealed record ChartNavigatorShipment
{
    public required string Key { get; init; }
    public required string Ink { get; init; }
    public required double From { get; init; }
    public required double To { get; init; }
    public required IReadOnlyList<ChartNavigatorLine> Lines { get; init; }
}
