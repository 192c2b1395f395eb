/*
 * Stores trigger definitions through a repository taken from a new async service scope for each
 * operation, then tells the logic runtime about the change once that scope is disposed. Saves and
 * deletes go through the mutation gate's optimistic path, and enabling or disabling goes through
 * its serialized path. A runtime notification runs only after the repository call returns without
 * throwing, so a failed write never reaches the runtime.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace Reporting;

/// <summary>Persists trigger CRUD and notifies the logic runtime once each change is committed.</summary>
internal sealed class TriggerService(
    IServiceScopeFactory scopeFactory,
    ILogicRuntime runtime,
    ConfigurationMutationGate configurationMutations) : ITriggerService
{
    /// <summary>
    /// Saves a trigger and notifies once it is committed. Runs as an optimistic
    /// configuration mutation.
    /// </summary>
    public Task SaveTriggerAsync(TriggerDefinition draft, CancellationToken cancellationToken = default)
        => configurationMutations.RunOptimisticAsync(
            async () =>
            {
                // The validated name is written back onto the draft, so the uniqueness check and
                // the saved record both use that form.
                draft.Name = ValidationRules.ValidateConfigurationName(draft.Name, "Trigger");

                await using (AsyncServiceScope scope = scopeFactory.CreateAsyncScope())
                {
                    ITriggerRepository repository = scope.ServiceProvider.GetRequiredService<ITriggerRepository>();
                    // Uniqueness is checked against the runtime's in-memory folders and triggers,
                    // not the repository, using the draft's Id, name and folder.
                    ValidationRules.EnsureUniqueLogicName(draft.Id, draft.Name, LogicSection.Triggers, draft.FolderId,
                        runtime.Folders, runtime.Triggers.Select(trigger => (trigger.Id, trigger.Name, trigger.FolderId)),
                        "Trigger");
                    await repository.SaveAsync(draft, cancellationToken);
                }

                // Runs after the scope is disposed, so the runtime hears of the save only once
                // SaveAsync has completed.
                runtime.NotifyTriggerSaved(draft);
            },
            cancellationToken);

    /// <summary>
    /// Enables or disables a trigger and, once committed, notifies so the change takes
    /// effect live.
    /// </summary>
    public Task<bool> SetTriggerEnabledAsync(Guid id, bool enabled, CancellationToken cancellationToken = default)
        => configurationMutations.RunSerializedAsync(() => SetEnabledCoreAsync(id, enabled, cancellationToken), cancellationToken);

    /// <summary>
    /// Returns false only when no trigger has this id; it returns true even when the flag already
    /// had the requested value.
    /// </summary>
    private async Task<bool> SetEnabledCoreAsync(Guid id, bool enabled, CancellationToken cancellationToken)
    {
        TriggerDefinition? trigger;

        await using (AsyncServiceScope scope = scopeFactory.CreateAsyncScope())
        {
            ITriggerRepository repository = scope.ServiceProvider.GetRequiredService<ITriggerRepository>();
            trigger = await repository.GetAsync(id, cancellationToken);

            if (trigger is null)
            {
                return false;
            }

            // The write is skipped when nothing changes, but the runtime is still notified below.
            if (trigger.Enabled != enabled)
            {
                trigger.Enabled = enabled;
                await repository.SaveAsync(trigger, cancellationToken);
            }
        }

        // The trigger is non-null here, because the missing case already returned inside the
        // scope.
        runtime.NotifyTriggerSaved(trigger);
        return true;
    }

    public Task DeleteTriggerAsync(Guid id, CancellationToken cancellationToken = default)
        => configurationMutations.RunOptimisticAsync(
            async () =>
            {
                await using (AsyncServiceScope scope = scopeFactory.CreateAsyncScope())
                {
                    ITriggerRepository repository = scope.ServiceProvider.GetRequiredService<ITriggerRepository>();
                    await repository.DeleteAsync(id, cancellationToken);
                }

                // Runs whenever DeleteAsync returns without throwing; nothing here checks that a
                // trigger with this id existed.
                runtime.NotifyTriggerDeleted(id);
            },
            cancellationToken);
}
