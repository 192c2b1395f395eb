namespace Lab.Desktop.Domain.Features.Logic.Primitives;

/// <summary>
/// The outcome of one (attempted) execution of a <see cref="ActionDefinition"/>. Distinguishes
/// a clean run from a failure that says why.
/// </summary>
/// <param name="Success"><c>true</c> when the action ran to completion without error.</param>
/// <param name="Error">The failure cause — <c>null</c> on success.</param>
/// <param name="Duration">Wall-clock time the attempt consumed.</param>
public sealed record ActionRunResult(bool Success, string? Error, TimeSpan Duration)
{
    /// <summary>
    /// The per-cell failures of a run that <b>succeeded</b> but did not write every addressed
    /// cell — an out-of-range or mistyped external value, a server rejection, a tolerated write
    /// gap.
    /// </summary>
    public IReadOnlyList<ActionWriteFailure> FailedWrites { get; init; } = Array.Empty<ActionWriteFailure>();

    /// <summary>
    /// A short SENTENCE saying why a run that found a match wrote nothing an assignment could
    /// deliver ("a 32-bit value cannot be written: Age=70000") — the engine's audit line then
    /// never reads as a bare failure. <c>null</c> when nothing was written for another reason or
    /// several.
    /// </summary>
    public string? Cause { get; init; }

    /// <summary>A run that completed cleanly.</summary>
    public static ActionRunResult Ok(
        TimeSpan duration,
        IReadOnlyList<ActionWriteFailure>? failedWrites = null) =>
        new(true, null, duration) { FailedWrites = failedWrites ?? Array.Empty<ActionWriteFailure>() };

    /// <summary>A run that failed, with its cause; <paramref name="failedWrites"/> may carry the per-cell detail of the same attempt.</summary>
    public static ActionRunResult Fail(
        string error,
        TimeSpan duration,
        IReadOnlyList<ActionWriteFailure>? failedWrites = null) =>
        new(false, error, duration) { FailedWrites = failedWrites ?? Array.Empty<ActionWriteFailure>() };
}
