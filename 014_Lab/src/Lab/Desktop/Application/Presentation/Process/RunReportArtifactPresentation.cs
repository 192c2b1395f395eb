/*
 * Orders a run's report artifacts and their print attempts newest first, and turns the latest
 * attempt's status into localized text and a style class. Artifact-level text and class defer to
 * the attempt-level mappings, falling back to a not-sent text and "neutral" when there is no
 * attempt. The resend suggestion looks up the queue configured for the run's unit and returns it
 * only if it matches an installed queue name.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>
/// Pure presentation join from a persisted artifact aggregate to visible
/// report-archive text/classes and resend-queue options. It cannot enable a
/// command, launch a process, touch a printer, or read a file.
/// </summary>
public static class RunReportArtifactPresentation
{
    /// <summary>
    /// Newest first by GeneratedAt; descending Id breaks ties so artifacts generated at the same
    /// moment still get a fixed order.
    /// </summary>
    public static IReadOnlyList<RunReportArtifact> OrderArtifacts(
        IEnumerable<RunReportArtifact> artifacts) =>
        [.. artifacts
            .OrderByDescending(artifact => artifact.GeneratedAt)
            .ThenByDescending(artifact => artifact.Id)];

    public static IReadOnlyList<RunReportPrintAttempt> OrderAttempts(RunReportArtifact artifact) =>
        [.. artifact.Attempts.OrderByDescending(attempt => attempt.StartedAt)
            .ThenByDescending(attempt => attempt.Id)];

    /// <summary>
    /// Uses the same ordering as OrderAttempts, so the latest attempt is the first row that list
    /// shows; null when the artifact has no attempts.
    /// </summary>
    public static RunReportPrintAttempt? LatestAttempt(RunReportArtifact artifact) =>
        artifact.Attempts.OrderByDescending(attempt => attempt.StartedAt)
            .ThenByDescending(attempt => attempt.Id)
            .FirstOrDefault();

    public static string ArtifactStatusText(
        RunReportArtifact artifact,
        IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var attempt = LatestAttempt(artifact);
        // An artifact with no attempt was never sent, so it reads as not sent rather than unknown.
        return attempt is null
            ? text["Artifact_PrintNotSent"]
            : AttemptStatusText(attempt.Status, text);
    }

    public static string ArtifactStatusClass(RunReportArtifact artifact)
    {
        var attempt = LatestAttempt(artifact);
        return attempt is null ? "neutral" : AttemptStatusClass(attempt.Status);
    }

    public static string AttemptStatusText(
        LabelPrintAttemptStatus status,
        IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Any status not listed here falls to the unknown text.
        return text[status switch
        {
            LabelPrintAttemptStatus.Sending => "Artifact_PrintSending",
            LabelPrintAttemptStatus.SentToQueue => "Artifact_PrintSentToQueue",
            LabelPrintAttemptStatus.Failed => "Artifact_PrintFailed",
            _ => "Artifact_PrintUnknown"
        }];
    }

    /// <summary>
    /// Keep these cases in step with AttemptStatusText; an unlisted status gets "neutral", the same
    /// class as an artifact with no attempt.
    /// </summary>
    public static string AttemptStatusClass(LabelPrintAttemptStatus status) => status switch
    {
        LabelPrintAttemptStatus.Sending => "uncertain",
        LabelPrintAttemptStatus.SentToQueue => "sent",
        LabelPrintAttemptStatus.Failed => "failed",
        _ => "neutral"
    };

    /// <summary>Returns the configured queue only when still installed; never a default-printer fallback.</summary>
    public static string SuggestedResendQueue(
        IReadOnlyList<ProcessModel> models,
        Guid? unitId,
        RunReportArtifact artifact,
        IReadOnlyList<string> installedQueues)
    {
        // An empty string means no suggestion.
        if (unitId is not { } id) return string.Empty;
        // The first model whose units contain the id is used.
        var model = models.FirstOrDefault(candidate => candidate.Units.Any(unit => unit.Id == id));
        var unit = model?.FindUnit(id);
        var configured = model is not null && unit is not null
            ? model.PrinterQueueFor(unit, ProcessActionKind.Report, artifact.Trigger)
            : null;
        // A case-insensitive match returns the installed spelling; a null configured queue matches
        // nothing and gives an empty string.
        return installedQueues.FirstOrDefault(queue =>
            string.Equals(queue, configured, StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
    }
}
