/*
 * Runs an ordered list of reversible operations once and undoes them if any step fails. Apply
 * takes the lock, walks Operations in order and records each step in appliedOperations before
 * awaiting it. On any exception, TryRollbackAsync reverts the recorded steps newest first.
 * Rollback uses the same list and lock, so it can undo a successful run later or retry steps whose
 * earlier revert failed. Usages merges the usage lists of all steps for callers.
 */
using System.Runtime.ExceptionServices;

namespace Reporting;

/// <summary>
/// Applies a conflict-free reference plan and compensates applied steps on failure.
/// </summary>
/// <remarks>
/// Operations are applied in the order given and rolled back in reverse order.
/// </remarks>
internal sealed class AddressReferencePlan(IReadOnlyList<AddressReferencePlan.ReferenceOperation> operations)
{
    /// <summary>
    /// Steps reverted successfully are removed, so the entries left here are those still applied or
    /// whose revert failed.
    /// </summary>
    private readonly List<ReferenceOperation> appliedOperations = [];
    /// <summary>
    /// This is set before the first step runs, so a failed or cancelled Apply cannot be retried
    /// either.
    /// </summary>
    private bool hasExecuted;
    private readonly SemaphoreSlim executionLock = new(1, 1);

    /// <summary>
    /// Usages that repeat across operations collapse by kind, owner and target, keeping the first.
    /// Count therefore counts distinct usages, not operations.
    /// </summary>
    public IReadOnlyList<AddressReferenceUsage> Usages { get; } = operations
        .SelectMany(operation => operation.Usages)
        .DistinctBy(usage => (usage.Kind, usage.OwnerId, usage.TargetId))
        .ToArray();

    internal IReadOnlyList<ReferenceOperation> Operations { get; } = operations;

    public int Count => Usages.Count;

    public async Task Apply(CancellationToken cancellationToken = default)
    {
        await executionLock.WaitAsync(cancellationToken);
        try
        {
            if (hasExecuted)
            {
                throw new InvalidOperationException("An address-reference plan can only be applied once.");
            }

            hasExecuted = true;

            try
            {
                foreach (var operation in Operations)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The step is recorded before it is awaited, so a step that fails partway is
                    // reverted too. With steps A, B and C, if B throws, B and then A are reverted.
                    appliedOperations.Add(operation);
                    await operation.Apply(cancellationToken);
                }
            }
            catch (Exception exception)
            {
                // None keeps a cancelled caller from cutting compensation short. A cancellation
                // raised at the check above also lands in this catch.
                var rollbackFailures = await TryRollbackAsync(CancellationToken.None);
                if (rollbackFailures.Count > 0)
                {
                    var failures = new List<Exception>(rollbackFailures.Count + 1) { exception };
                    failures.AddRange(rollbackFailures);
                    throw new AggregateException(
                        "Applying address-reference changes failed and compensation was incomplete.",
                        failures);
                }

                // When compensation fully succeeded, this rethrows the original exception with its
                // stack trace.
                ExceptionDispatchInfo.Capture(exception).Throw();
            }
        }
        finally
        {
            executionLock.Release();
        }
    }

    private async Task<List<Exception>> TryRollbackAsync(CancellationToken cancellationToken)
    {
        var failures = new List<Exception>();
        // Walking backward lets RemoveAt drop the current entry without shifting the entries not
        // yet visited. A failed revert does not stop earlier steps from being reverted.
        for (var index = appliedOperations.Count - 1; index >= 0; index--)
        {
            var operation = appliedOperations[index];
            try
            {
                await operation.Revert(cancellationToken);
                appliedOperations.RemoveAt(index);
            }
            catch (Exception rollbackException)
            {
                failures.Add(new InvalidOperationException(
                    $"Could not roll back {operation.Description}.",
                    rollbackException));
            }
        }

        return failures;
    }

    public async Task Rollback(CancellationToken cancellationToken = default)
    {
        await executionLock.WaitAsync(cancellationToken);
        try
        {
            var failures = await TryRollbackAsync(cancellationToken);
            if (failures.Count > 0)
            {
                throw new AggregateException(
                    "One or more address-reference changes could not be rolled back.",
                    failures);
            }
        }
        finally
        {
            executionLock.Release();
        }
    }

    /// <summary>
    /// A reversible step of an address-reference plan.
    /// </summary>
    internal sealed class ReferenceOperation(
        string description,
        IReadOnlyList<AddressReferenceUsage> usages,
        Func<CancellationToken, Task> apply,
        Func<CancellationToken, Task> rollback)
    {
        public string Description { get; } = description;

        public IReadOnlyList<AddressReferenceUsage> Usages { get; } = usages;

        public Task Apply(CancellationToken cancellationToken)
            => apply(cancellationToken);

        public Task Revert(CancellationToken cancellationToken)
            => rollback(cancellationToken);
    }
}
