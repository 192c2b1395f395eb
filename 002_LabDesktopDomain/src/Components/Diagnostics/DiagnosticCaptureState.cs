namespace Lab.Desktop.Domain.Components.Diagnostics;

/// <summary>
/// Whether the detailed diagnostic capture is on, and since when (UTC).
/// </summary>
public sealed record DiagnosticCaptureState(bool IsActive, DateTime? StartedAtUtc)
{
    public static DiagnosticCaptureState Off { get; } = new(false, null);

    /// <summary>How long a detail capture's window lasts.</summary>
    public static TimeSpan Window { get; } = TimeSpan.FromMinutes(15);

    /// <summary>When the running capture's window ends (UTC); null while no capture runs.</summary>
    public DateTime? EndsAtUtc => IsActive && StartedAtUtc is { } started ? started + Window : null;

    public static DiagnosticCaptureState StartedAt(DateTime startedAtUtc) => new(true, startedAtUtc);
}
