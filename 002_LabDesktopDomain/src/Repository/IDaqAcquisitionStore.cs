/*
 * Defines per-run storage for data acquisition. Acquisitions are appended one at a time or in
 * ranges, and the store also keeps history, metadata, recipe writes, criterion results and window
 * markers, occurrence markers and events, comments, annotations and productivity records. The type
 * is IAsyncDisposable, so callers release it with DisposeAsync when finished. Members with default
 * bodies cover optional features: their reads return empty lists or null and their writes fail
 * with NotSupportedException, so a store can implement only the core members. The
 * marker-plus-acquisition append and the stream are built only from other members of this
 * interface.
 */
using System.Runtime.CompilerServices;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;

namespace Lab.Desktop.Domain.Repository;

public interface IDaqAcquisitionStore : IAsyncDisposable
{
    Task AppendAsync(
        DaqAcquisition acquisition,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes every opened criterion window marker before the acquisition, one awaited call at a
    /// time, so the markers are stored ahead of the acquisition passed with them. With an empty
    /// collection, only the acquisition is appended. A failure partway stops the sequence, and this
    /// method does not remove markers already written.
    /// </summary>
    async Task AppendAsync(
        DaqAcquisition acquisition,
        IReadOnlyCollection<RunCriterionWindowMarker> openedWindows,
        CancellationToken cancellationToken = default)
    {
        foreach (RunCriterionWindowMarker marker in openedWindows)
        {
            await AppendCriterionWindowMarkerAsync(marker, cancellationToken);
        }

        await AppendAsync(acquisition, cancellationToken);
    }

    Task AppendRangeAsync(
        IReadOnlyCollection<DaqAcquisition> acquisitions,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DaqAcquisition>> GetAcquisitionsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// This is not a true stream: the whole list is first loaded through GetAcquisitionsAsync and
    /// then yielded item by item. The EnumeratorCancellation attribute lets a token passed through
    /// WithCancellation reach this body. The check before each yield stops enumeration once the
    /// token is cancelled, even though the data is already in memory.
    /// </summary>
    async IAsyncEnumerable<DaqAcquisition> StreamAcquisitionsAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        IReadOnlyList<DaqAcquisition> acquisitions = await GetAcquisitionsAsync(cancellationToken);
        foreach (DaqAcquisition acquisition in acquisitions)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return acquisition;
        }
    }

    /// <summary>
    /// History is a single value that is saved whole, and its read is nullable, so a run may have
    /// no history.
    /// </summary>
    Task SaveHistoryAsync(
        DaqHistory history,
        CancellationToken cancellationToken = default);

    Task<DaqHistory?> GetHistoryAsync(
        CancellationToken cancellationToken = default);

    Task SaveMetadataAsync(
        IReadOnlyCollection<RunMetadataValue> values,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RunMetadataValue>> GetMetadataAsync(
        CancellationToken cancellationToken = default);

    Task AppendRecipeWriteAsync(
        RunRecipeWrite write,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RunRecipeWrite>> GetRecipeWritesAsync(
        CancellationToken cancellationToken = default);

    Task AppendCriterionResultAsync(
        RunCriterionResult result,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RunCriterionResult>> GetCriterionResultsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// These are the same markers that the three-argument AppendAsync writes before its
    /// acquisition, so a store receives them by both paths.
    /// </summary>
    Task AppendCriterionWindowMarkerAsync(
        RunCriterionWindowMarker marker,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RunCriterionWindowMarker>> GetCriterionWindowMarkersAsync(
        CancellationToken cancellationToken = default);

    Task AppendOccurrenceObservationMarkerAsync(
        RunOccurrenceObservationMarker marker,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RunOccurrenceObservationMarker>> GetOccurrenceObservationMarkersAsync(
        CancellationToken cancellationToken = default);

    Task AppendOccurrenceEventAsync(
        RunOccurrenceEvent occurrenceEvent,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RunOccurrenceEvent>> GetOccurrenceEventsAsync(
        CancellationToken cancellationToken = default);

    Task AppendCommentAsync(
        RunComment comment,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Comments can be edited in place by id, and only the text can be replaced; annotations can be
    /// deleted but have no update.
    /// </summary>
    Task UpdateCommentAsync(
        Guid commentId,
        string text,
        CancellationToken cancellationToken = default);

    Task DeleteCommentAsync(
        Guid commentId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RunComment>> GetCommentsAsync(
        CancellationToken cancellationToken = default);

    Task AppendAnnotationAsync(
        RunAnnotation annotation,
        CancellationToken cancellationToken = default);

    Task DeleteAnnotationAsync(
        Guid annotationId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RunAnnotation>> GetAnnotationsAsync(
        CancellationToken cancellationToken = default);

    Task<RunProductivityRecord> UpsertProductivityRecordAsync(
        RunProductivityRecord record,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RunProductivityRecord>> GetProductivityRecordsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The default store reports no import receipt, so null is a normal result here, not an error.
    /// </summary>
    Task<RunImportReceipt?> GetImportReceiptAsync(
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult<RunImportReceipt?>(null);
    }

    /// <summary>
    /// The label, report and database-row features share one default pattern. Writes return a
    /// faulted task carrying NotSupportedException, which appears on await. Reads return empty
    /// lists or null, so listing artifacts on a basic store gives nothing instead of an exception.
    /// </summary>
    Task AppendLabelArtifactAsync(
        RunLabelArtifact artifact,
        CancellationToken cancellationToken = default)
    {
        return Task.FromException(new NotSupportedException(
            "This run store does not support label artifacts."));
    }

    Task<IReadOnlyList<RunLabelArtifact>> GetLabelArtifactsAsync(
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult<IReadOnlyList<RunLabelArtifact>>([]);
    }

    /// <summary>
    /// An attempt is started against its artifact id, then finished through
    /// CompleteLabelPrintAttemptAsync by the attempt's own id, with a status, an optional error
    /// text and the completion time.
    /// </summary>
    Task BeginLabelPrintAttemptAsync(
        Guid artifactId,
        RunLabelPrintAttempt attempt,
        CancellationToken cancellationToken = default)
    {
        return Task.FromException(new NotSupportedException(
            "This run store does not support label print attempts."));
    }

    Task CompleteLabelPrintAttemptAsync(
        Guid attemptId,
        LabelPrintAttemptStatus status,
        string? error,
        DateTimeOffset completedAt,
        CancellationToken cancellationToken = default)
    {
        return Task.FromException(new NotSupportedException(
            "This run store does not support label print attempts."));
    }

    Task AppendReportArtifactAsync(
        RunReportArtifact artifact,
        CancellationToken cancellationToken = default)
    {
        return Task.FromException(new NotSupportedException(
            "This run store does not support report artifacts."));
    }

    Task<IReadOnlyList<RunReportArtifact>> GetReportArtifactsAsync(
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult<IReadOnlyList<RunReportArtifact>>([]);
    }

    /// <summary>
    /// A missing artifact comes back as null, which is also the default result for every id.
    /// </summary>
    Task<RunReportArtifact?> GetReportArtifactAsync(
        Guid artifactId,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult<RunReportArtifact?>(null);
    }

    Task BeginReportPrintAttemptAsync(
        Guid artifactId,
        RunReportPrintAttempt attempt,
        CancellationToken cancellationToken = default)
    {
        return Task.FromException(new NotSupportedException(
            "This run store does not support report print attempts."));
    }

    Task CompleteReportPrintAttemptAsync(
        Guid attemptId,
        LabelPrintAttemptStatus status,
        string? error,
        DateTimeOffset completedAt,
        CancellationToken cancellationToken = default)
    {
        return Task.FromException(new NotSupportedException(
            "This run store does not support report print attempts."));
    }

    Task AppendDatabaseRowAsync(
        RunDatabaseRow row,
        CancellationToken cancellationToken = default)
    {
        return Task.FromException(new NotSupportedException(
            "This run store does not support database rows."));
    }

    Task<IReadOnlyList<RunDatabaseRow>> GetDatabaseRowsAsync(
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult<IReadOnlyList<RunDatabaseRow>>([]);
    }

    /// <summary>
    /// Row attempts follow the same begin and complete pair: they begin against the row id and
    /// complete by attempt id with a DatabaseRowAttemptStatus.
    /// </summary>
    Task BeginDatabaseRowAttemptAsync(
        Guid rowId,
        RunDatabaseRowAttempt attempt,
        CancellationToken cancellationToken = default)
    {
        return Task.FromException(new NotSupportedException(
            "This run store does not support database row attempts."));
    }

    Task CompleteDatabaseRowAttemptAsync(
        Guid attemptId,
        DatabaseRowAttemptStatus status,
        string? error,
        DateTimeOffset completedAt,
        CancellationToken cancellationToken = default)
    {
        return Task.FromException(new NotSupportedException(
            "This run store does not support database row attempts."));
    }
}
