using Lab.Desktop.Domain.Features.Process.History;

namespace Admission;

/// <summary>
/// The outcome of handing one sample to the evaluation pipeline.
///
/// Admission and judging are deliberately separate stages. The caller learns
/// immediately whether the pipeline accepted the sample, and separately when it has
/// been judged.
/// </summary>
/// <param name="Accepted">
/// <c>false</c> when the pipeline did not accept the sample. The sample was not queued
/// when this is <c>false</c>.
/// </param>
/// <param name="OpenedWindows">
/// The integration windows the sample began, each with its instant on the run's clock.
/// </param>
/// <param name="Judged">
/// Resolves once the sample has been judged. Completes immediately (successfully) for
/// <see cref="Refused"/>: there is nothing to wait for.
/// </param>
internal readonly record struct EvaluationAdmission(
    bool Accepted,
    IReadOnlyList<RunCriterionWindowMarker> OpenedWindows,
    Task Judged)
{
    /// <summary>
    /// An admission that the pipeline refused.
    /// </summary>
    public static EvaluationAdmission Refused { get; } =
        new(false, Array.Empty<RunCriterionWindowMarker>(), Task.CompletedTask);

    /// <summary>
    /// <see cref="Judged"/>, or a faulted task when the pipeline refused the sample.
    /// </summary>
    /// <param name="cancellationToken">
    /// Abandons the <i>wait</i>; the sample, once admitted, is still judged.
    /// </param>
    public Task AwaitJudgedAsync(CancellationToken cancellationToken = default)
    {
        if (!Accepted)
        {
            // A refused sample reports failure only when awaited here, while Judged itself stays
            // successfully completed for callers that await it directly.
            return Task.FromException(new InvalidOperationException(
                "The evaluation pipeline is no longer accepting samples."));
        }

        // WaitAsync is used only for a cancellable token; cancelling ends this wait but leaves
        // Judged running.
        return cancellationToken.CanBeCanceled ? Judged.WaitAsync(cancellationToken) : Judged;
    }
}
