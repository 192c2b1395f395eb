using Lab.Desktop.Application.Services.Process;

namespace Lab.Desktop.Domain.Features.Process.Abstractions;

/// <summary>
/// The occurrence watcher's evaluation failures as the editors show them. <c>ProcessService</c>
/// implements it.
/// </summary>
public interface IOccurrenceWatcher
{
    IReadOnlyList<OccurrenceEvaluationDiagnostic> GetDiagnostics(Guid unitId);
}
