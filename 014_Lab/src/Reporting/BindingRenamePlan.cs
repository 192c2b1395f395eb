/*
 * Renames tag keys on Process bindings in the models returned by the process service, saving each
 * changed model and undoing saved changes when something fails. Rename rules become a
 * case-insensitive key map. CreateAsync turns that map into per-model operations that hold each
 * matched binding with its old and new key, while CountAffectedAsync counts the same matches
 * without building a plan. ApplyAsync rewrites and saves models in order, recording each one, and
 * on failure reverts the recorded ones in reverse order. RollbackAsync reverts whatever is still
 * recorded, and a one-slot semaphore keeps the two from running together.
 */
using System.Runtime.ExceptionServices;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;

namespace Reporting;

/// <summary>
/// Applies Process binding key changes with locking and compensation.
/// </summary>
internal sealed class BindingRenamePlan
{
    private readonly IProcessService processService;
    private readonly IReadOnlyList<ModelOperation> operations;
    /// <summary>
    /// Set before any change is made, so even a failed apply cannot be retried on the same plan.
    /// </summary>
    private bool applied;
    /// <summary>
    /// Sum of binding changes over all operations, fixed at construction; for example, models with
    /// three and one matching bindings give 4.
    /// </summary>
    private readonly int count;
    /// <summary>
    /// Entries leave this list only once their revert has been saved, so a later rollback retries
    /// only the models that are still changed.
    /// </summary>
    private readonly List<ModelOperation> appliedOperations = new List<ModelOperation>();
    private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);

    private BindingRenamePlan(IProcessService process, IReadOnlyList<ModelOperation> operations)
    {
        this.processService = process;
        this.operations = operations;
        this.count = operations.Sum(x => x.Bindings.Count);
    }

    public int Count => this.count;

    /// <summary>
    /// Uses the same filter as CreateAsync, so for the same models the result equals that plan's
    /// Count; blank keys are skipped.
    /// </summary>
    public static async Task<int> CountAffectedAsync(
        IProcessService process,
        IReadOnlyList<TagRenameRule> replacements,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(process);
        ArgumentNullException.ThrowIfNull(replacements);

        var keyMap = BuildKeyMap(replacements);

        if (keyMap.Count == 0)
        {
            return 0;
        }

        var total = 0;
        var models = await process.GetModelsAsync(cancellationToken).ConfigureAwait(false);

        foreach (var model in models)
        {
            cancellationToken.ThrowIfCancellationRequested();
            total += model.Units
                .SelectMany(x => x.Bindings)
                .Count(x => !string.IsNullOrWhiteSpace(x.TagKey) &&
                    keyMap.ContainsKey(x.TagKey));
        }

        return total;
    }

    public static async Task<BindingRenamePlan> CreateAsync(
        IProcessService process,
        IReadOnlyList<TagRenameRule> replacements,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(process);
        ArgumentNullException.ThrowIfNull(replacements);

        var keyMap = BuildKeyMap(replacements);

        if (keyMap.Count == 0)
        {
            // Rules that are all identities or absent yield a plan whose apply saves nothing.
            return new BindingRenamePlan(process, Array.Empty<ModelOperation>());
        }

        var modelOperations = new List<ModelOperation>();
        var models = await process.GetModelsAsync(cancellationToken).ConfigureAwait(false);

        foreach (var model in models)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each change captures the binding's current key as OldKey, which a revert writes
            // back; unmatched bindings become null and are filtered out.
            var changes = model.Units
                .SelectMany(x => x.Bindings)
                .Where(x => !string.IsNullOrWhiteSpace(x.TagKey))
                .Select(x => keyMap.TryGetValue(x.TagKey, out var newKey)
                    ? new BindingChange(x, x.TagKey, newKey)
                    : null)
                .Where(x => x is not null)
                .Cast<BindingChange>()
                .ToArray();

            // Models without a matching binding get no operation and are never saved.
            if (changes.Length > 0)
            {
                modelOperations.Add(new ModelOperation(model, changes));
            }
        }

        return new BindingRenamePlan(process, modelOperations);
    }

    /// <summary>
    /// Keys compare case-insensitively but targets compare ordinally, so "a"→"b" with "A"→"c"
    /// throws, and so does "a"→"b" with "a"→"B". Repeating an identical rule is accepted. The
    /// identity check is ordinal, so "a"→"A" is kept as a real rename.
    /// </summary>
    private static Dictionary<string, string> BuildKeyMap(IReadOnlyList<TagRenameRule> replacements)
    {
        var keyMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var rule in replacements)
        {
            if (string.Equals(rule.OldAddress, rule.NewAddress, StringComparison.Ordinal))
            {
                continue;
            }

            if (keyMap.TryGetValue(rule.OldAddress, out var existing) &&
                !string.Equals(existing, rule.NewAddress, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"Tag key '{rule.OldAddress}' has conflicting rename targets.");
            }

            keyMap[rule.OldAddress] = rule.NewAddress;
        }

        return keyMap;
    }

    public async Task ApplyAsync(CancellationToken cancellationToken = default)
    {
        // If cancellation ends the wait, the try block is never entered and the permit is not
        // released.
        await this.gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            if (this.applied)
            {
                throw new InvalidOperationException(
                    "A Process binding rename plan can only be applied once.");
            }

            this.applied = true;

            try
            {
                foreach (var operation in this.operations)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Recorded before the keys change and the save runs, so a save that fails
                    // after ApplyNewKeys is still reverted.
                    this.appliedOperations.Add(operation);
                    operation.ApplyNewKeys();
                    await this.processService.SaveModelAsync(operation.Model, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception exception)
            {
                // Passing None keeps the cancellation that may have caused the failure from also
                // stopping the restore.
                var failures = await this.RestoreAppliedAsync(CancellationToken.None).ConfigureAwait(false);

                if (failures.Count > 0)
                {
                    throw CreateCompensationException(
                        "Applying Process binding changes failed and compensation was incomplete.",
                        exception,
                        failures);
                }

                // All reverts succeeded, so the original exception is rethrown with its stack
                // trace preserved.
                ExceptionDispatchInfo.Capture(exception).Throw();
            }
        }
        finally
        {
            this.gate.Release();
        }
    }

    public async Task RollbackAsync(CancellationToken cancellationToken = default)
    {
        await this.gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // After a successful apply this undoes every model. After a compensated failure it
            // only retries restores that failed. Before any apply it does nothing.
            var failures = await this.RestoreAppliedAsync(cancellationToken).ConfigureAwait(false);

            if (failures.Count > 0)
            {
                throw new AggregateException(
                    "One or more Process binding changes could not be rolled back.",
                    failures);
            }
        }
        finally
        {
            this.gate.Release();
        }
    }

    private async Task<List<Exception>> RestoreAppliedAsync(CancellationToken cancellationToken)
    {
        var failures = new List<Exception>();

        // Walking backwards undoes the latest save first, and lets RemoveAt drop entries without
        // shifting those not yet visited.
        for (var index = this.appliedOperations.Count - 1; index >= 0; index--)
        {
            var operation = this.appliedOperations[index];

            try
            {
                operation.RevertOldKeys();
                await this.processService.SaveModelAsync(operation.Model, cancellationToken).ConfigureAwait(false);
                this.appliedOperations.RemoveAt(index);
            }
            catch (Exception exception)
            {
                // A failed model stays recorded, and the loop goes on to restore the rest.
                failures.Add(new InvalidOperationException(
                    $"Could not restore Process model '{operation.Model.Name}'.",
                    exception));
            }
        }

        return failures;
    }

    private static AggregateException CreateCompensationException(
        string message,
        Exception original,
        IReadOnlyList<Exception> failures)
    {
        // The original exception comes first, followed by each restore failure in the order it
        // occurred.
        return new AggregateException(
            message,
            new[] { original }.Concat(failures));
    }

    private sealed record BindingChange(ChannelBinding Binding, string OldKey, string NewKey);

    /// <summary>
    /// Both methods change binding objects only in memory; the plan saves the model afterwards.
    /// </summary>
    private sealed record ModelOperation(ProcessModel Model, IReadOnlyList<BindingChange> Bindings)
    {
        public void ApplyNewKeys()
        {
            foreach (var change in this.Bindings)
            {
                change.Binding.BindToTag(change.NewKey);
            }
        }

        public void RevertOldKeys()
        {
            foreach (var change in this.Bindings)
            {
                change.Binding.BindToTag(change.OldKey);
            }
        }
    }
}
