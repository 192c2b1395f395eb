/*
 * Holds the saved settings of a step-keys component: point address, step (default 1), optional
 * edges and decimals, size mode, and font size (default 12).
 */
namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

public sealed record StepKeysProperties
{
    public string Address { get; init; } = string.Empty;

    public double Step { get; init; } = 1;

    public double? Minimum { get; init; }

    public double? Maximum { get; init; }

    public int? Decimals { get; init; }

    public DisplaySizeMode SizeMode { get; init; }

    public int FontSizePoints { get; init; } = 12;
}
