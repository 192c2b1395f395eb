namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// Compact background geometry of one visible series, drawn behind the zoom navigator.
/// </summary>
public sealed record ChartNavigatorLine
{
    /// <summary>Identity of the series this line was cut from.</summary>
    public required string Series { get; init; }

    /// <summary>Colour of the source series.</summary>
    public string? ColorHex { get; init; }

    /// <summary>Reduced X samples.</summary>
    public required IReadOnlyList<double> Xs { get; init; }

    /// <summary>Reduced Y samples.</summary>
    public required IReadOnlyList<double> Ys { get; init; }
}
