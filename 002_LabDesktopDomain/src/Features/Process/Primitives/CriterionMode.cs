namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// Whether a criterion is judged over a time window or at one
/// operator-defined instant.
/// </summary>
public enum CriterionMode
{
    /// <summary>
    /// Window judges a span of samples; Point judges one instant.
    /// </summary>
    Window,
    Point,
}
