using Lab.Desktop.Application.Services.Process;

namespace Lab.Desktop.Domain.Features.Process.Abstractions;

/// <summary>
/// The occurrence watcher's evaluation failures as the editors show them. <c>ProcessService</c>
/// implements it.
/// </summary>
public interface IOccurrenceWatcher
{
    /// <summary>The evaluation failures held for an occurrence, one per unit it failed on.</summary>
    IReadOnlyList<OccurrenceEvaluationDiagnostic> GetDiagnostics(Guid occurrenceId);
}
