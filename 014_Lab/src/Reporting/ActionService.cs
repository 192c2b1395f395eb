/*
 * Saves, enables or disables, and deletes stored action definitions, then tells the logic runtime
 * about each change. Each public method hands its core work to ConfigurationMutationGate: save and
 * delete go through RunOptimisticAsync, and enabling goes through RunSerializedAsync. Each core
 * method opens its own async DI scope to resolve the repository. It disposes that scope before
 * notifying the runtime, and it notifies only after the repository call has returned.
 */
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Repository;
using Lab.Desktop.Application.Services.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Reporting;

/// <summary>Concrete CRUD and enabling service for reusable Jint action programs.</summary>
internal sealed class ActionService(
    IServiceScopeFactory scopeFactory,
    ILogicRuntime runtime,
    ConfigurationMutationGate configurationMutations) : IActionService
{
    /// <inheritdoc />
    public Task SaveActionAsync(ActionDefinition draft, CancellationToken cancellationToken = default) =>
        configurationMutations.RunOptimisticAsync(() => SaveCoreAsync(draft, cancellationToken), cancellationToken);

    private async Task SaveCoreAsync(ActionDefinition draft, CancellationToken cancellationToken)
    {
        // The validated name is written back into the caller's draft before the uniqueness check,
        // so the check and the save both use the same value.
        draft.Name = ValidationRules.ValidateConfigurationName(draft.Name, "Action");
        await using (AsyncServiceScope scope = scopeFactory.CreateAsyncScope())
        {
            IActionRepository repository = scope.ServiceProvider.GetRequiredService<IActionRepository>();
            // The name is checked against the runtime's in-memory folders and loaded actions,
            // passed as (Id, Name, FolderId) tuples, not against the repository.
            ValidationRules.EnsureUniqueLogicName(draft.Id, draft.Name, Lab.Desktop.Domain.Features.Logic.Primitives.LogicSection.Actions, draft.FolderId,
                runtime.Folders, runtime.Actions.Select(a => (a.Id, a.Name, a.FolderId)), "Action");
            await repository.SaveAsync(draft, cancellationToken).ConfigureAwait(false);
        }
        // Reached only after the scope is disposed; a save that throws never gets here, so the
        // runtime is not told.
        runtime.NotifyActionSaved(draft);
    }

    /// <inheritdoc />
    public Task<bool> SetActionEnabledAsync(Guid id, bool enabled, CancellationToken cancellationToken = default) =>
        configurationMutations.RunSerializedAsync(() => SetActionEnabledCoreAsync(id, enabled, cancellationToken), cancellationToken);

    private async Task<bool> SetActionEnabledCoreAsync(Guid id, bool enabled, CancellationToken cancellationToken)
    {
        ActionDefinition? definition;
        await using (AsyncServiceScope scope = scopeFactory.CreateAsyncScope())
        {
            IActionRepository repository = scope.ServiceProvider.GetRequiredService<IActionRepository>();
            definition = await repository.GetAsync(id, cancellationToken).ConfigureAwait(false);
            // For an unknown id this returns false, with nothing saved and no notification.
            if (definition is null)
                return false;
            // When the flag already matches, the repository write is skipped, but the runtime is
            // still notified with the loaded definition and true is returned.
            if (definition.Enabled != enabled)
            {
                definition.Enabled = enabled;
                await repository.SaveAsync(definition, cancellationToken).ConfigureAwait(false);
            }
        }
        runtime.NotifyActionSaved(definition);
        return true;
    }

    /// <inheritdoc />
    public Task DeleteActionAsync(Guid id, CancellationToken cancellationToken = default) =>
        configurationMutations.RunOptimisticAsync(() => DeleteCoreAsync(id, cancellationToken), cancellationToken);

    private async Task DeleteCoreAsync(Guid id, CancellationToken cancellationToken)
    {
        await using (AsyncServiceScope scope = scopeFactory.CreateAsyncScope())
        {
            await scope.ServiceProvider.GetRequiredService<IActionRepository>().DeleteAsync(id, cancellationToken).ConfigureAwait(false);
        }
        // Reached only when DeleteAsync completes without throwing.
        runtime.NotifyActionDeleted(id);
    }
}
