using System.ComponentModel.DataAnnotations.Schema;

using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Domain.Features.Process.Sessions;

/// <summary>
/// A test run with its lifecycle state, cycle bookkeeping, resume point and metadata search index.
/// </summary>
public sealed class DaqSession
{
  /// <summary>
  /// Historical run name stored by previous versions.
  /// </summary>
  public required string Name { get; set; }

  /// <summary>
  /// A new Guid per construction, so a row loaded from the store must have this overwritten with
  /// its stored id.
  /// </summary>
  public Guid Id { get; set; } = Guid.NewGuid();
  public required string DatabaseFileName { get; set; }
  public Guid ProcedureId { get; set; }
  public Guid? UnitId { get; set; }

  /// <summary>
  /// How the run was started — the storable lineage behind
  /// <see cref="Primitives.ProcessRunOrigin"/>.
  /// </summary>
  public ProcessRunOrigin Origin { get; set; }

  /// <summary>
  /// What id this row stores in its columns — <see cref="Primitives.RunActorKind.User"/>
  /// or <see cref="Primitives.RunActorKind.Automatic"/>. Storable shape of the actor
  /// part of <see cref="StartedBy"/>.
  /// </summary>
  public RunActorKind StartedByKind { get; set; }

  /// <summary>The acting user's id when <see cref="StartedByKind"/> is <see cref="Primitives.RunActorKind.User"/>, else <c>null</c>.</summary>
  public Guid? StartedByUserId { get; set; }

  /// <summary>
  /// The acting user's login the column remembers, kept through
  /// <see cref="StartedBy"/>'s round trip.
  /// </summary>
  public string? StartedByUserName { get; set; }

  /// <summary>
  /// Who started this run, assembled from
  /// <see cref="StartedByKind"/>/<see cref="StartedByUserId"/>/
  /// <see cref="StartedByUserName"/>.
  /// </summary>
  /// <remarks>
  /// Setting it writes the same three columns back, so a non-human start is
  /// stored as such rather than as "no user".
  /// </remarks>
  public RunActor StartedBy
  {
    // Builds a new RunActor on each read, so changing the returned value writes nothing back;
    // assign StartedBy to store a change.
    get => new RunActor(this.StartedByKind, this.StartedByUserId, this.StartedByUserName);
    set
    {
      this.StartedByKind = value.Kind;
      this.StartedByUserId = value.UserId;
      this.StartedByUserName = value.UserName;
    }
  }

  /// <summary>
  /// Created counts as active and resumable alongside Running; see IsActive.
  /// </summary>
  public DaqSessionState State { get; set; } = DaqSessionState.Created;

  /// <summary>How the run's last step ended — meaningful only once the run has left
  /// <see cref="DaqSessionState.Running"/>.</summary>
  public RunVerdict Verdict { get; set; } = RunVerdict.None;

  /// <summary>Why the run stopped; reset by <see cref="Start"/>.</summary>
  public RunTerminationReason TerminationReason { get; set; } =
      RunTerminationReason.None;

  /// <summary>
  /// Why a <see cref="DaqSessionState.Failed"/> run failed — set once by
  /// <see cref="Fail"/>, cleared by <see cref="Start"/>.
  /// </summary>
  public RunFailureCause? FailureCause { get; set; }

  /// <summary>Gets or sets the zero-based index of the process-definition segment
  /// currently being processed; set to <c>null</c> once the run has finished.</summary>
  public int? CurrentSegmentIndex { get; set; }

  /// <summary>
  /// Shadow of the current cycle's result: <c>true</c> once any of the cycle's
  /// unit runs ends in <see cref="RunVerdict.Failed"/>. Owned and read by the
  /// Process engine. Existing rows default to <c>false</c>, which reads as an
  /// all-passing cycle.
  /// </summary>
  public bool CurrentCycleFailed { get; set; }

  /// <summary>Gets or sets the zero-based index of the cycle being executed.</summary>
  /// <remarks>
  /// Bookkeeping written by the session engine.
  /// </remarks>
  public int CurrentCycleIndex { get; set; } = 0;

  /// <summary>
  /// Monotonic count of cycles the run failed: bumped once per failed cycle as
  /// the runner advances off it, so a resumed runner seeds its count from here
  /// and the final outcome matches a run that never paused.
  /// </summary>
  public int FailedCycleCount { get; set; }

  /// <summary>Gets or sets the target number of cycles to execute.</summary>
  /// <remarks>
  /// If set to a value greater than 1, the session will attempt to execute
  /// the process definition repeatedly up to this many times.
  /// </remarks>
  public int CycleCount { get; set; } = 1;

  /// <summary>
  /// Index of the last fully-persisted cycle in this session (valid range
  /// <c>[0, CycleCount)</c>); <c>-1</c> means "none committed yet". Independent
  /// of the result shadow (<see cref="FailedCycleCount"/>,
  /// <see cref="CurrentCycleFailed"/>): a failed cycle is still a committed
  /// cycle and advances this pointer the same way a passing one does.
  /// </summary>
  /// <remarks>
  /// Updated by <c>DaqSessionPersistence.PersistResultsBatchAsync</c> only after the cycle's
  /// whole result batch is durable. Resume tracking depends on it.
  /// </remarks>
  public int LastCompletedCycleIndex { get; set; } = -1;

  /// <summary>
  /// Whether the productivity projections for this run are current.
  /// A write path that adds a persisted fact feeding
  /// <c>OutcomeTallyResolver.ResolveAsync</c> must explicitly reset this to
  /// <c>false</c> wherever it commits.
  /// </summary>
  public bool IsProductivityProjectionCurrent { get; set; } = true;

  /// <summary>
  /// Distinct channel names actually written for the cycle currently
  /// receiving data — the set a resume would overwrite. Empty until the first
  /// result batch is written. Names only — the rows stay in DuckDB, which
  /// remains the sole source of grid data. Not persisted.
  /// </summary>
  [NotMapped]
  public IReadOnlyList<string>? PendingSetpointChannels { get; set; } = Array.Empty<string>();

  /// <summary>
  /// Parameterless constructor; the required members still have to be set in an object initializer.
  /// </summary>
  public DaqSession() { }

  /// <summary>
  /// Both stamps default to construction time in UTC, and Start overwrites them with the caller's
  /// instant.
  /// </summary>
  public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow;
  public DateTimeOffset LastUpdatedAt { get; set; } = DateTimeOffset.UtcNow;

  /// <summary>Gets or sets the instant this run stopped writing data, or <c>null</c>
  /// while it is still running.</summary>
  public DateTimeOffset? FinishedAt { get; set; }

  /// <summary>
  /// The file name, as LabManager names it, of the spreadsheet this run was
  /// imported from — <c>null</c> for a run that was executed rather than taken
  /// over.
  /// </summary>
  public string? ImportedFileName { get; set; }

  /// <summary>
  /// When <see cref="ImportedFileName"/> was taken over — <c>null</c> for a run
  /// that was executed rather than imported.
  /// </summary>
  public DateTimeOffset? ImportedAt { get; set; }

  // ------------------------------------------------------------------ Metadata index

  /// <summary>
  /// Concatenation of all non-empty metadata values stored for this run, one
  /// per line in field order, ready for keyword search. Written by
  /// <see cref="IndexMetadata"/>; empty for runs that captured no metadata.
  /// </summary>
  public string MetadataSearchText { get; set; } = string.Empty;

  /// <returns>
  /// The <see cref="MetadataSearchText"/> form of <paramref name="values"/>:
  /// every non-empty stored value, flattened in field order — the same form
  /// <see cref="IndexMetadata"/> stores, hence matched against
  /// <see cref="DaqSessionQuery.TextSearch"/> by the substring search.
  /// </returns>
  public static string MetadataSearchTextOf(
      IEnumerable<RunMetadataValue> values)
  {
    ArgumentNullException.ThrowIfNull(values);
    // Sorts before filtering so line order follows field order, and drops null, empty or
    // whitespace-only values. For example, orders 2:"B", 1:"A", 3:" " give "A\nB".
    return string.Join('\n', values.OrderBy(value => value.Order).Select(value => value.Value).Where(value => !string.IsNullOrWhiteSpace(value)));
  }

  /// <summary>
  /// Rebuilds <see cref="MetadataSearchText"/> from the given values, ordered by
  /// field order: every non-empty stored value, one per line.
  /// </summary>
  public void IndexMetadata(IEnumerable<RunMetadataValue> values) => this.MetadataSearchText = DaqSession.MetadataSearchTextOf(values);

  /// <summary>
  /// Convenience wrapper around <see cref="IDaqSessionRepository.SaveAsync"/> so callers
  /// can write the session entity directly instead of calling the store.
  /// </summary>
  public Task SaveAsync(
      IDaqSessionRepository store,
      CancellationToken cancellationToken = default) =>
      store.SaveAsync(this, cancellationToken);

  /// <summary>Convenience wrapper around <see cref="IDaqSessionRepository.GetAsync"/>.</summary>
  public static Task<DaqSession?> LoadAsync(
      Guid id,
      IDaqSessionRepository store,
      CancellationToken cancellationToken = default) =>
      store.GetAsync(id, cancellationToken);

  /// <summary>Convenience wrapper around <see cref="IDaqSessionRepository.GetResumableAsync"/>.</summary>
  public static Task<IReadOnlyList<DaqSession>> LoadResumableAsync(
      IDaqSessionRepository store,
      CancellationToken cancellationToken = default) =>
      store.GetResumableAsync(cancellationToken);

  /// <summary>Convenience wrapper around <see cref="IDaqSessionRepository.GetAllAsync"/>.</summary>
  public static Task<IReadOnlyList<DaqSession>> LoadAllAsync(
      IDaqSessionRepository store,
      CancellationToken cancellationToken = default) =>
      store.GetAllAsync(cancellationToken);

  /// <summary>Marks the session as running and refreshes the update timestamp.</summary>
  public void Start(DateTimeOffset startedAt)
  {
    // A restart clears the earlier stop reason, failure cause and finish stamp, so a resumed run
    // does not still look terminated.
    this.State = DaqSessionState.Running;
    this.TerminationReason = RunTerminationReason.None;
    this.FailureCause = null;
    this.StartedAt = startedAt;
    this.FinishedAt = null;
    // Taken from the argument rather than the clock, so both stamps agree exactly.
    this.LastUpdatedAt = this.StartedAt;
  }

  /// <summary>
  /// The run's committed work is done and its final writes are in progress.
  /// Stamps <see cref="FinishedAt"/>, the moment the run stopped producing results.
  /// </summary>
  public void BeginSaving()
  {
    this.State = DaqSessionState.Saving;
    // Unlike Complete and Abort, this overwrites FinishedAt, so a repeated call moves the stop
    // time forward.
    this.FinishedAt = DateTimeOffset.UtcNow;
    this.LastUpdatedAt = this.FinishedAt.Value;
  }

  /// <summary>
  /// Marks the session as completed and, if not already set, records the finish time.
  /// </summary>
  /// <remarks>
  /// A second close keeps the first <see cref="FinishedAt"/> stamp.
  /// </remarks>
  public void Complete()
  {
    this.State = DaqSessionState.Completed;
    // Keeps the stamp BeginSaving set, so the finish time marks when results stopped, not when
    // saving ended.
    this.FinishedAt ??= DateTimeOffset.UtcNow;
    this.LastUpdatedAt = DateTimeOffset.UtcNow;
  }

  /// <summary>
  /// Marks the session as failed and records <paramref name="cause"/> — first
  /// cause wins, which keeps a double close harmless. Also records the finish time.
  /// </summary>
  public void Fail(RunFailureCause? cause = null)
  {
    this.State = DaqSessionState.Failed;
    // The ??= keeps the first cause, but FinishedAt on the next line is overwritten on every call.
    this.FailureCause ??= cause;
    this.FinishedAt = DateTimeOffset.UtcNow;
    this.LastUpdatedAt = this.FinishedAt.Value;
  }

  /// <summary>
  /// Marks the session as held — the one non-aborting interruption. Does not
  /// stamp <see cref="FinishedAt"/>, <see cref="TerminationReason"/> or
  /// <see cref="Verdict"/>: <see cref="DaqSessionState.Held"/> is non-terminal.
  /// </summary>
  public void Hold()
  {
    // Held is neither active nor resumable as IsActive defines it.
    this.State = DaqSessionState.Held;
    this.LastUpdatedAt = DateTimeOffset.UtcNow;
  }

  /// <summary>Returns a held run to <see cref="DaqSessionState.Running"/>. Like
  /// <see cref="Hold"/>, does not stamp <see cref="FinishedAt"/>: the run is
  /// open for business again.</summary>
  public void ResumeFromHold()
  {
    this.State = DaqSessionState.Running;
    this.LastUpdatedAt = DateTimeOffset.UtcNow;
  }

  /// <summary>
  /// Marks the session as aborted by the pilot (RiDi-1 point 16) and, if not
  /// already set, records the finish time. Abort is terminal.
  /// </summary>
  public void Abort()
  {
    this.State = DaqSessionState.Aborted;
    // Keeps an earlier finish stamp, for example one set by BeginSaving.
    this.FinishedAt ??= DateTimeOffset.UtcNow;
    this.LastUpdatedAt = DateTimeOffset.UtcNow;
  }

  /// <summary>
  /// Refreshes <see cref="LastUpdatedAt"/> without changing any execution state.
  /// Used for bookkeeping writes that occur while the session is still running.
  /// </summary>
  public void Touch() => this.LastUpdatedAt = DateTimeOffset.UtcNow;

  /// <returns>
  /// True while the run is accepting or expecting writes: <see cref="DaqSessionState.Created"/>
  /// or <see cref="DaqSessionState.Running"/>.
  /// </returns>
  public bool IsActive => this.State is DaqSessionState.Created or DaqSessionState.Running;

  /// <returns>
  /// True while the run is actively executing (<see cref="DaqSessionState.Running"/>).
  /// </returns>
  public bool IsRunning => this.State == DaqSessionState.Running;

  /// <summary>
  /// Gets a value indicating whether a paused run can be resumed (<see cref="IsActive"/>:
  /// the run is neither finished, aborted, nor faulted).
  /// </summary>
  public bool IsResumable => this.IsActive;

  /// <summary>
  /// The next run item to start from (RiDi-1 point 17): once
  /// <see cref="LastCompletedCycleIndex"/> has caught up with
  /// <see cref="CurrentCycleIndex"/>, the first segment of the next cycle;
  /// otherwise the current segment of the interrupted cycle.
  /// </summary>
  public (int CycleIndex, int SegmentIndex) ResumePoint =>
      this.LastCompletedCycleIndex >= this.CurrentCycleIndex
          ? (this.LastCompletedCycleIndex + 1, 0)
          : (this.CurrentCycleIndex, this.CurrentSegmentIndex ?? 0);

  /// <summary>
  /// Gets a value indicating whether the session is configured to execute the process
  /// definition repeatedly (i.e., <see cref="CycleCount"/> is greater than 1).
  /// </summary>
  public bool IsCyclic => CycleCount > 1;

  /// <summary>
  /// Gets the elapsed time between <see cref="StartedAt"/> and <see cref="FinishedAt"/>
  /// (or UTC now when still running).
  /// </summary>
  public TimeSpan Duration => (this.FinishedAt ?? DateTimeOffset.UtcNow) - this.StartedAt;
}
