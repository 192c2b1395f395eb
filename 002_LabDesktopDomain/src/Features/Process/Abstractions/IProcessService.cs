/*
 * Declares the contract a desktop client uses to drive process work: saving and loading process
 * models, starting, holding, resuming, stopping and aborting runs, and reading each finished
 * session's acquisitions, criteria, events, metadata, comments, annotations and reports. Units are
 * addressed by a unit Guid and runs by a session Guid or a DaqSession, and changes are announced
 * through the events. The default-bodied members below the marker let an implementation provide
 * only the first group of members. Some defaults forward to those members, some return empty or
 * neutral values, and some fail with NotSupportedException.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Productivity;
using Lab.Desktop.Domain.Features.Process.Sessions;

namespace Lab.Desktop.Domain.Features.Process.Abstractions;

public interface IProcessService
{
    event EventHandler<AcquisitionRecordedEventArgs> AcquisitionRecorded;
    event EventHandler<Guid>? RunStateChanged;
    event EventHandler<ProcessModel>? ModelsChanged;
    event EventHandler<Guid>? StopInterlockChanged;
    /// <summary>
    /// The nullable return type leaves room for a unit with no current session, so callers must
    /// handle null.
    /// </summary>
    DaqSession? FindActiveSession(Guid unitId);
    RunEvaluationEvidence? FindEvaluationEvidence(Guid unitId);
    ProcessMode? FindActiveMode(Guid unitId);
    Task<IReadOnlyList<ProcessModel>> GetModelsAsync(CancellationToken cancellationToken = default);
    IReadOnlyList<ProcessModel> GetCachedModels();
    Task<ProcessModel> GetModelAsync(Guid id, CancellationToken cancellationToken = default);
    Task SaveModelAsync(ProcessModel model, CancellationToken cancellationToken = default);
    Task DeleteModelAsync(Guid id, CancellationToken cancellationToken = default);
    bool IsUnitRunning(Guid unitId);

    /// <summary>
    /// The returned IAsyncDisposable is the lease handle, so callers should dispose it, for example
    /// with await using, to give the lease back.
    /// </summary>
    Task<IAsyncDisposable> AcquireTagRenameLeaseAsync(
        IReadOnlyCollection<string> tagKeys,
        CancellationToken cancellationToken = default);

    Task<IAsyncDisposable> AcquireAddressRenameLeaseAsync(
        IReadOnlyCollection<Guid> unitIds,
        CancellationToken cancellationToken = default);
    string? GetUnitExecutionBlockReason(Guid unitId);
    StopInterlockStatus GetStopInterlockStatus(Guid unitId);
    Task RearmStopInterlockAsync(Guid unitId, string actor, CancellationToken cancellationToken = default);
    string? GetRuntimeOperationBlockReason();
    Task SuspendRuntimeOperationsAsync();
    Task ResumeRuntimeOperationsAsync();
    /// <summary>
    /// The actor parameter is optional here, while StartAutomatedRunAsync always fills it with
    /// RunActor.Automation.
    /// </summary>
    Task<DaqSession> StartRunAsync(Guid procedureId, Guid unitId, IReadOnlyDictionary<string, string>? metadata = null, RunActor? actor = null, CancellationToken cancellationToken = default);
    Task StopRunAsync(Guid sessionId, RunActor? actor = null, CancellationToken cancellationToken = default);
    Task HoldRunAsync(Guid sessionId, CancellationToken cancellationToken = default);
    Task ResumeRunAsync(Guid sessionId, CancellationToken cancellationToken = default);
    Task AbortRunAsync(Guid sessionId, RunActor? actor = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DaqSession>> GetSessionsAsync(CancellationToken cancellationToken = default);
    Task<DaqHistory> GetHistoryAsync(DaqSession session, CancellationToken cancellationToken = default);
    Task DeleteSessionAsync(DaqSession session, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DaqAcquisition>> GetAcquisitionsAsync(DaqSession session, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RunCriterionResult>> GetCriterionResultsAsync(DaqSession session, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RunOccurrenceObservationMarker>> GetOccurrenceObservationMarkersAsync(DaqSession session, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RunOccurrenceEvent>> GetOccurrenceEventsAsync(DaqSession session, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RunMetadataValue>> GetRunMetadataAsync(DaqSession session, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RunRecipeWrite>> GetRecipeWritesAsync(DaqSession session, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RunComment>> GetCommentsAsync(DaqSession session, CancellationToken cancellationToken = default);
    Task<RunComment> AddCommentAsync(DaqSession session, string text, RunActor? actor = null, CancellationToken cancellationToken = default);
    Task UpdateCommentAsync(DaqSession session, Guid commentId, string text, CancellationToken cancellationToken = default);
    Task DeleteCommentAsync(DaqSession session, Guid commentId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RunAnnotation>> GetAnnotationsAsync(DaqSession session, CancellationToken cancellationToken = default);
    Task<RunAnnotation> AddAnnotationAsync(DaqSession session, DateTimeOffset at, string text, CancellationToken cancellationToken = default);
    Task DeleteAnnotationAsync(DaqSession session, Guid annotationId, CancellationToken cancellationToken = default);
    Task<string> GenerateReportAsync(DaqSession session, Guid? templateId = null, CancellationToken cancellationToken = default);

    Task ResumeRunningAsync(CancellationToken cancellationToken = default);
    Task<DaqSession> SnapshotAsync(Guid unitId, Guid datalogId, Guid? evaluationId = null, RunActor? actor = null, CancellationToken cancellationToken = default);
    Task ApplyRecipeAsync(Guid unitId, Guid recipeId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns an untyped object, so the caller must interpret it according to the dataType it
    /// passed in.
    /// </summary>
    object? ReadBoundValue(ChannelBinding binding, ApplicationDataType dataType);

    // ── Internal read-model surface, supplemental to the stable methods above ──
    // Default members keep other implementations source-compatible.
    event EventHandler<Guid> AutomationChanged
    {
        // The empty accessors discard every handler passed to them, so an implementation that does
        // not supply its own event never raises anything to subscribers.
        add { }
        remove { }
    }

    event EventHandler<Guid> ProductivityChanged
    {
        add { }
        remove { }
    }

    /// <summary>
    /// The default reports no active sessions, which can differ from FindActiveSession on an
    /// implementation that overrides only the stable members.
    /// </summary>
    IReadOnlyList<DaqSession> GetActiveSessionsSnapshot() => [];
    LastRunSnapshot? FindLastRun(Guid unitId) => null;
    /// <summary>
    /// The default returns the shared Empty instance instead of null, so callers can read it
    /// without a null check.
    /// </summary>
    FrozenRunMetadata FindRunningMetadata(Guid unitId) => FrozenRunMetadata.Empty;
    event EventHandler<LastRunSnapshot>? LastRunChanged
    {
        add { }
        remove { }
    }
    /// <summary>
    /// The default builds an Unavailable snapshot for the same unit and period, so callers still
    /// get an object they can show as having no data.
    /// </summary>
    UnitProductivitySnapshot GetProductivitySnapshot(Guid unitId, ProductivityPeriod period)
        => UnitProductivitySnapshot.Unavailable(unitId, period);
    Task RefreshProductivitySnapshotsAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    MetadataCounterState? FindMetadataCounterState(Guid metadataFieldId, string scopeKey) => null;
    IReadOnlyList<MetadataCounterState> GetMetadataCounterStates(Guid metadataFieldId) => [];
    Task SetMetadataCounterNextValueAsync(Guid stateId, long nextValue, CancellationToken cancellationToken = default)
        => Task.CompletedTask;
    /// <summary>
    /// The default ignores source and saves only copy, exactly as SaveModelAsync would.
    /// </summary>
    Task SaveModelCopyAsync(
        ProcessModel copy,
        ProcessModel source,
        CancellationToken cancellationToken = default)
        => SaveModelAsync(copy, cancellationToken);
    /// <summary>
    /// The default does not apply channelIdentifierReplacements, so the model is saved exactly as
    /// passed in.
    /// </summary>
    Task SaveModelReferenceRewriteAsync(
        ProcessModel model,
        IReadOnlyDictionary<string, string> channelIdentifierReplacements,
        CancellationToken cancellationToken = default)
        => SaveModelAsync(model, cancellationToken);
    /// <summary>
    /// A false result from the default means nothing was applied.
    /// </summary>
    Task<bool> ApplyPinnedAliasSetAsync(Guid unitId, Guid procedureId, CancellationToken cancellationToken = default)
        => Task.FromResult(false);
    /// <summary>
    /// By default a unit counts as busy exactly when IsUnitRunning reports it as running.
    /// </summary>
    bool IsUnitBusy(Guid unitId) => IsUnitRunning(unitId);
    UnitAutomationStatus GetUnitAutomationStatus(Guid unitId) => UnitAutomationStatus.Disabled(unitId);
    Task PauseStopInterlockMonitoringAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    Task ContinueStopInterlockMonitoringAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    /// <summary>
    /// The default drops automaticMetadataFieldIds and passes the remaining arguments to
    /// StartRunAsync with RunActor.Automation as the actor.
    /// </summary>
    Task<DaqSession> StartAutomatedRunAsync(
        Guid procedureId,
        Guid unitId,
        IReadOnlyDictionary<string, string>? metadata,
        IReadOnlyCollection<Guid> automaticMetadataFieldIds,
        CancellationToken cancellationToken = default)
        => StartRunAsync(procedureId, unitId, metadata, RunActor.Automation, cancellationToken);
    /// <summary>
    /// The default returns a faulted task instead of throwing, so the NotSupportedException
    /// surfaces only when the task is awaited.
    /// </summary>
    Task<DaqSessionPage> GetSessionPageAsync(DaqSessionQuery query, CancellationToken cancellationToken = default)
        => Task.FromException<DaqSessionPage>(
            new NotSupportedException("This process service does not support paged run queries."));
    /// <summary>
    /// The default loads the full session list through GetSessionsAsync and scans it for the first
    /// Id match. It yields null when no session matches, so its cost grows with the number of
    /// stored sessions.
    /// </summary>
    async Task<DaqSession?> FindSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        return (await GetSessionsAsync(cancellationToken)).FirstOrDefault(session => session.Id == sessionId);
    }
    /// <summary>
    /// The default reports every session's run store as not live.
    /// </summary>
    bool IsRunStoreLive(Guid sessionId) => false;
    /// <summary>
    /// The default completes at once without waiting for any report.
    /// </summary>
    Task WaitForAutoReportAsync(Guid sessionId, CancellationToken cancellationToken = default) => Task.CompletedTask;
    /// <summary>
    /// By default no report artifacts are listed, so ResendReportAsync has no artifact id to act
    /// on.
    /// </summary>
    Task<IReadOnlyList<RunReportArtifact>> GetReportArtifactsAsync(
        DaqSession session,
        CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<RunReportArtifact>>([]);
    Task<IReadOnlyList<RunLabelArtifact>> GetLabelArtifactsAsync(
        DaqSession session,
        CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<RunLabelArtifact>>([]);
    /// <summary>
    /// An empty queue list from the default leaves callers with no printer to choose.
    /// </summary>
    Task<IReadOnlyList<string>> GetInstalledReportPrinterQueuesAsync(
        CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<string>>([]);
    /// <summary>
    /// Like GetSessionPageAsync, the default fails through the returned task rather than with a
    /// synchronous exception.
    /// </summary>
    Task<RunReportPrintAttempt> ResendReportAsync(
        DaqSession session,
        Guid artifactId,
        string printerQueueName,
        CancellationToken cancellationToken = default)
        => Task.FromException<RunReportPrintAttempt>(
            new NotSupportedException("This process service does not support report resend."));
    /// <summary>
    /// The default returns no database rows for any session.
    /// </summary>
    Task<IReadOnlyList<RunDatabaseRow>> GetDatabaseRowsAsync(
        DaqSession session,
        CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<RunDatabaseRow>>([]);
    /// <summary>
    /// The default completes immediately without waiting for any rows.
    /// </summary>
    Task WaitForDatabaseRowsAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => Task.CompletedTask;
    /// <summary>
    /// The default fails through the returned task with NotSupportedException, in the same way as
    /// ResendReportAsync.
    /// </summary>
    Task<RunDatabaseRowAttempt> ResendDatabaseRowAsync(
        DaqSession session,
        Guid rowId,
        CancellationToken cancellationToken = default)
        => Task.FromException<RunDatabaseRowAttempt>(
            new NotSupportedException("This process service does not support database row resend."));
    /// <summary>
    /// The default stop does nothing and completes immediately.
    /// </summary>
    Task StopAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
}
