/*
 * Declares the gate that station configuration changes pass through. Callers can read IsReadOnly
 * and MutationBlockReason or call ThrowIfMutationBlocked, then run a change either as a scope from
 * BeginStationMutation or as a delegate to RunStationMutation, synchronously or asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Lab.Desktop.Domain.Features.Configuration.Abstractions;

public interface IStationMutationBoundary
{
    event System.EventHandler? Changed;

    bool IsReadOnly { get; }

    string? MutationBlockReason { get; }

    void ThrowIfMutationBlocked();

    System.IDisposable BeginStationMutation();

    void RunStationMutation(System.Action mutation);

    T RunStationMutation<T>(System.Func<T> mutation);

    Task RunStationMutationAsync(
        System.Func<Task> mutation, CancellationToken cancellationToken = default);

    Task<T> RunStationMutationAsync<T>(
        System.Func<Task<T>> mutation, CancellationToken cancellationToken = default);

    /// <summary>
    /// Awaitable and cancellable, unlike ResumeStationMutations, which is synchronous.
    /// </summary>
    Task SuspendStationMutationsAsync(CancellationToken cancellationToken = default);

    void ResumeStationMutations();
}
