using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.ComponentModel.DataAnnotations.Schema;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Domain.Features.Logic.Definitions;

/// <summary>
/// An edge-triggered action definition: a short script run once when its guard edge renders
/// on a scan (ADR-0038). Persisted by id rather than project-relative name, so folder moves
/// are filesystem moves. Observable for the designer's status columns.
/// </summary>
public sealed class ActionDefinition : INotifyPropertyChanged
{
    /// <summary>
    /// Run status lives only in these fields and is raised through PropertyChanged; it is not
    /// copied by CopyStateFrom, so a detached copy starts with no run history.
    /// </summary>
    private DateTimeOffset? _lastRunAt;
    private TimeSpan? _lastDuration;
    private string? _lastError;
    private string? _lastTrigger;
    private IReadOnlyList<ActionWriteFailure> _lastFailedWrites = Array.Empty<ActionWriteFailure>();

    public ActionDefinition() { }

    [SetsRequiredMembers]
    public ActionDefinition(ActionDefinition source)
    {
        // Copies persisted fields only; Id keeps its fresh Guid unless the caller overrides it, as
        // CreateDetachedCopy does.
        CopyStateFrom(source);
    }

    public Guid Id { get; set; } = Guid.NewGuid();
    public required string Name { get; set; }
    public string? Description { get; set; }
    public Guid? FolderId { get; set; }
    public bool Enabled { get; set; } = true;

    /// <summary>Script source. The guard is a trigger object, not a line of this text (ADR-0038).</summary>
    public string Script { get; set; } = string.Empty;

    [NotMapped]
    public DateTimeOffset? LastRunAt => _lastRunAt;

    [NotMapped]
    public TimeSpan? LastDuration => _lastDuration;

    /// <summary>The last run error; null for a successful run.</summary>
    [NotMapped]
    public string? LastError => _lastError;

    /// <summary>What triggered the last run — a trigger object's label, or a diagnostic label.</summary>
    [NotMapped]
    public string? LastTrigger => _lastTrigger;

    /// <summary>The source writes the write block discarded on the last run; empty when none.</summary>
    [NotMapped]
    public IReadOnlyList<ActionWriteFailure> LastFailedWrites => _lastFailedWrites;

    /// <summary>Records a run's status for the designer's status columns.</summary>
    public void RecordRun(DateTimeOffset at, TimeSpan duration, string? error, string? trigger,
        IReadOnlyList<ActionWriteFailure>? failedWrites = null)
    {
        _lastRunAt = at;
        _lastDuration = duration;
        _lastError = error;
        _lastTrigger = trigger;
        // A null failure list becomes empty so LastFailedWrites is never null for the status
        // columns.
        _lastFailedWrites = failedWrites ?? Array.Empty<ActionWriteFailure>();
        // All five notifications fire even for unchanged values, since every run replaces the
        // whole status set.
        OnPropertyChanged(nameof(LastRunAt));
        OnPropertyChanged(nameof(LastDuration));
        OnPropertyChanged(nameof(LastError));
        OnPropertyChanged(nameof(LastTrigger));
        OnPropertyChanged(nameof(LastFailedWrites));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    [MemberNotNull(nameof(Name))]
    public void CopyStateFrom(ActionDefinition source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Name = source.Name;
        Description = source.Description;
        FolderId = source.FolderId;
        Enabled = source.Enabled;
        Script = source.Script;
    }

    /// <summary>
    /// Same Id as the original, so the copy can be edited apart and written back over the same
    /// persisted definition.
    /// </summary>
    public ActionDefinition CreateDetachedCopy()
        => new ActionDefinition(this) { Id = Id };
}
