namespace Lab.Desktop.Domain.Features.Process.History;

/// <summary>
/// An automation annotation tagged with the time at which it was written.
/// </summary>
public sealed class RunAnnotation
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public required string Text { get; set; }
    /// <summary>
    /// Time at which the annotation was written.
    /// </summary>
    public DateTimeOffset At { get; set; }
}
