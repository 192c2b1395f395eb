namespace Lab.Desktop.Domain.Components.Diagnostics;

/// <summary>
/// Whether the detailed diagnostic capture is on, and since when (UTC).
/// </summary>
public sealed record DiagnosticCaptureState(bool IsActive, DateTime? StartedAtUtc)
{
    public static DiagnosticCaptureState Off { get; } = new(false, null);

    public static DiagnosticCaptureState StartedAt(DateTime startedAtUtc) => new(true, startedAtUtc);
}
