namespace Lab.Desktop.Domain.Features.Configuration.Abstractions;

/// <summary>
/// Owns the engineering lock's serialized gate: mutating launch UI and keyboard shortcuts consult
/// <see cref="IsEngineeringLocked"/>, while public mutation entry points use <see cref="RunMutationAsync(Func{Task}, CancellationToken)"/>
/// so a lock cannot be acquired between an unlocked UI check and a mutation.
/// </summary>
public interface IEngineeringLockService
{
    /// <summary>
    /// Raised when the lock state changes.
    /// </summary>
    event EventHandler? Changed;

    bool IsEngineeringLocked { get; }

    /// <summary>
    /// Throws when the lock is held.
    /// </summary>
    void ThrowIfLocked();

    Task RunMutationAsync(
        Func<Task> mutation,
        CancellationToken cancellationToken = default);

    Task<T> RunMutationAsync<T>(
        Func<Task<T>> mutation,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs a read under the same gate as mutations.
    /// </summary>
    Task RunReadAsync(
        Func<Task> read,
        CancellationToken cancellationToken = default);

    Task<T> RunReadAsync<T>(
        Func<Task<T>> read,
        CancellationToken cancellationToken = default);
}
