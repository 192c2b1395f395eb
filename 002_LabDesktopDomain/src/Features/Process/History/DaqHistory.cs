using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.History;

/// <summary>
/// DAQ run archive, split aggregate per ADR-014: every dimension a run operator may later
/// inspect — the owning model and unit (denormalised with their display names), who started and
/// who stopped the run — is a COLUMN, not JSONB, and the historical copy of the model's DAQ
/// composition lives in <see cref="Groups"/> / <see cref="Channels"/>.
/// </summary>
public sealed class DaqHistory
{
    /// <summary>Identity of this run archive record (one per terminal run).</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>The terminal DAQ session that produced this record.</summary>
    public Guid SessionId { get; set; }

    /// <summary>
    /// Run name; required, so an archive record always carries one.
    /// </summary>
    public required string Name { get; set; }
    public string? Notes { get; set; }

    public Guid ProcedureId { get; set; }

    /// <summary>FK to the owning <c>AcqModel</c>; null for atypical/unloaded launches.</summary>
    public Guid? ModelId { get; set; }

    /// <summary>Model display name (denormalised so grid/search/filter queries never join into JSONB).</summary>
    public string? ModelName { get; set; }

    /// <summary>Model content revision the run executed against, when known.</summary>
    public string? ModelRevision { get; set; }

    /// <summary>FK to the assigned unit; null for unassigned/simulation launches.</summary>
    public Guid? UnitId { get; set; }

    /// <summary>Unit display name (denormalised, see <see cref="ModelName"/>).</summary>
    public string? UnitName { get; set; }

    /// <summary>Unit code (denormalised, see <see cref="ModelName"/>).</summary>
    public string? UnitCode { get; set; }

    /// <summary>Procedure name (denormalised, see <see cref="ModelName"/>).</summary>
    public string? ProcedureName { get; set; }

    /// <summary>Procedure code (denormalised, see <see cref="ModelName"/>).</summary>
    public string? ProcedureCode { get; set; }

    public ProcessRunOrigin Origin { get; set; }

    public RunActorKind StartedByKind { get; set; }
    public Guid? StartedByUserId { get; set; }
    public string? StartedByUserName { get; set; }

    public RunActorKind? StoppedByKind { get; set; }
    public Guid? StoppedByUserId { get; set; }
    public string? StoppedByUserName { get; set; }

    /// <summary>Who started the run; the setter maintains all three columns as a unit.</summary>
    public RunActor StartedBy
    {
        // Builds a fresh RunActor on every read, so changing the returned value never writes back
        // to the columns.
        get => new RunActor(StartedByKind, StartedByUserId, StartedByUserName);
        set
        {
            StartedByKind = value.Kind;
            StartedByUserId = value.UserId;
            StartedByUserName = value.UserName;
        }
    }

    /// <summary>Who stopped the run, or <c>null</c>; the setter maintains all three columns as a unit.</summary>
    public RunActor? StoppedBy
    {
        // StoppedByKind alone decides whether a stopper exists: a user id or name left without a
        // kind reads back as null.
        get => StoppedByKind is { } kind ? new RunActor(kind, StoppedByUserId, StoppedByUserName) : null;
        set
        {
            // Assigning null clears all three columns, so no stale user id or name survives
            // without a kind.
            StoppedByKind = value?.Kind;
            StoppedByUserId = value?.UserId;
            StoppedByUserName = value?.UserName;
        }
    }

    public RunVerdict Verdict { get; set; }

    /// <summary>Terminal session state: <c>Completed</c>, <c>Aborted</c> or <c>Failed</c>.</summary>
    public DaqSessionState TerminalState { get; set; } = DaqSessionState.Completed;

    /// <summary>The reason the session ended. Denormalised so run search/filter queries never join
    /// into JSONB.</summary>
    public Lab.Desktop.Domain.Features.Process.Primitives.RunTerminationReason TerminationReason { get; set; }

    /// <summary>
    /// Sampling interval in milliseconds.
    /// </summary>
    public int IntervalMs { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    /// <summary>
    /// Defaults to the UTC clock at construction, not at save, unless set explicitly.
    /// </summary>
    public DateTimeOffset SavedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>Aggregate copy of the model's DAQ channel groups at save time.</summary>
    public ICollection<DaqGroupSnapshot> Groups { get; set; } = new List<DaqGroupSnapshot>();

    /// <summary>Aggregate copy of the model's DAQ channels at save time.</summary>
    public ICollection<DaqChannelSnapshot> Channels { get; set; } = new List<DaqChannelSnapshot>();
}
