/*
 * Declares the operator console for process runs on units identified by Guid. Each unit has a
 * staging area (a procedure plus named fields) that raises StagedChanged when it changes. Commands
 * are gated by CanExecute and RefusalReason, then run singly, as comments, or as a batch.
 */
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Abstractions;

public interface IProcessRunConsole
{
    event EventHandler<Guid>? StagedChanged;

    ProcessRunStaging Staged(Guid unitId);
    Task StageProcedureAsync(Guid unitId, Guid? procedureId, CancellationToken cancellationToken = default);
    void SetStagedField(Guid unitId, string fieldName, string value);
    void RemoveStagedField(Guid unitId, string fieldName);
    Task<T> RunStagingMutationAsync<T>(Func<Task<T>> mutation, CancellationToken cancellationToken = default);

    bool CanExecute(Guid unitId, ProcessRunCommand command);
    string RefusalReason(Guid unitId, ProcessRunCommand command);
    string? RuntimeOperationBlockReason { get; }
    Task ExecuteAsync(Guid unitId, ProcessRunCommand command, string source = "Operator",
        RunActor? actor = null, CancellationToken cancellationToken = default);
    Task CommentAsync(Guid unitId, string text, string source = "Operator",
        RunActor? actor = null, CancellationToken cancellationToken = default);

    Task<ProcessRunBatchResult> ExecuteAllAsync(IReadOnlyCollection<Guid> unitIds, ProcessRunCommand command,
        string source = "Operator", RunActor? actor = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns true as soon as one unit passes CanExecute, so units after it are not checked. An
    /// empty collection yields false.
    /// </summary>
    public bool CanExecuteAny(IReadOnlyCollection<Guid> unitIds, ProcessRunCommand command)
        => unitIds.Any(unitId => CanExecute(unitId, command));
}
