namespace Lab.Desktop.Application.Services.Dashboard;

/// <summary>
/// One paired live series sample — both axes read together.
/// </summary>
/// <param name="Xs">Each sample's X reading, oldest → newest.</param>
/// <param name="Ys">
/// Each sample's Y reading, the same length as <paramref name="Xs"/>.
/// </param>
public readonly record struct LiveSeriesSnapshot(
    IReadOnlyList<double> Xs,
    IReadOnlyList<double> Ys)
{
    /// <summary>A snapshot without samples.</summary>
    public static LiveSeriesSnapshot Empty { get; } = new([], []);

    /// <summary>Number of sampled points.</summary>
    public int Count => Ys.Count;
}
