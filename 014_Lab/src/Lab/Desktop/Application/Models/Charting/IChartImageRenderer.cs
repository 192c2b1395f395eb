using System.Threading;
using System.Threading.Tasks;

namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// Renders a <see cref="ChartSpec"/> -- the PORTABLE, headless chart description -- to a PNG, for a
/// surface WITHOUT a local pixel renderer.
///
/// A SEAM: the headless projects program the INTERFACE and a host ASSEMBLY supplies the IMPLEMENTATION.
/// </summary>
public interface IChartImageRenderer
{
    /// <summary>Renders <paramref name="spec"/> to PNG bytes at <paramref name="width"/> x
    /// <paramref name="height"/>, in <paramref name="dark"/> or light mode -- or <c>null</c> when a
    /// renderer cannot serve the request.</summary>
    Task<byte[]?> RenderPngAsync(
        ChartSpec spec,
        int width,
        int height,
        bool dark,
        CancellationToken cancellationToken = default);

    /// <summary>Resolves once this renderer CAN produce its first image, <c>false</c> when it never will.</summary>
    public Task<bool> WaitUntilReadyAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);
}

/// <summary>
/// The seam WITH NO PIXEL RENDERER BOUND: a <c>null</c> bitmap always.
/// </summary>
public sealed class NullChartImageRenderer : IChartImageRenderer
{
    /// <inheritdoc/>
    public Task<byte[]?> RenderPngAsync(
        ChartSpec spec,
        int width,
        int height,
        bool dark,
        CancellationToken cancellationToken = default) =>
            Task.FromResult<byte[]?>(null);
}
