/*
 * Saves and deletes stored variable definitions, with each call wrapped in the configuration
 * mutation gate's optimistic runner and then serialized by a single-slot semaphore. Every
 * operation opens its own async DI scope to get a repository. After the repository call succeeds,
 * the logic runtime is notified. A save first normalizes the name and checks it against every
 * stored variable and the runtime's folders.
 */
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace Reporting;

internal sealed class VariableService : IVariableService
{
    private readonly IServiceScopeFactory _scopeFactory;

    private readonly ILogicRuntime _runtime;

    private readonly ConfigurationMutationGate _configurationMutations;

    private readonly SemaphoreSlim _lock = new(1, 1);

    public VariableService(IServiceScopeFactory scopeFactory, ILogicRuntime runtime, ConfigurationMutationGate configurationMutations)
    {
        this._scopeFactory = scopeFactory;
        this._runtime = runtime;
        this._configurationMutations = configurationMutations;
    }

    public Task SaveVariableAsync(VariableDefinition draft, CancellationToken cancellationToken = default)
        => _configurationMutations.RunOptimisticAsync(() => SaveCoreAsync(draft, cancellationToken), cancellationToken);

    private async Task SaveCoreAsync(VariableDefinition definition, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            // The validated name replaces the draft's name before the uniqueness check, so the
            // check runs on the normalized form.
            definition.Name = ValidationRules.ValidateConfigurationName(definition.Name, "Variable");

            // The scope and its repository are disposed at the end of the try, before the lock is
            // released.
            await using var createAsyncScope = _scopeFactory.CreateAsyncScope();
            IVariableRepository requiredService = createAsyncScope.ServiceProvider.GetRequiredService<IVariableRepository>();

            IReadOnlyList<VariableDefinition> existing = await requiredService.GetAllAsync(cancellationToken);
            ValidationRules.ValidateVariableName(definition, existing, _runtime.Folders);
            await definition.SaveAsync(requiredService, cancellationToken);

            // The runtime hears of the save only after it completes; a validation or save
            // exception skips the notification.
            _runtime.NotifySaved(definition);
        }
        finally
        {
            // Released only after a successful wait: WaitAsync sits outside the try, so a
            // cancelled wait never releases a slot it did not take.
            _lock.Release();
        }
    }

    public Task DeleteVariableAsync(Guid id, CancellationToken cancellationToken = default)
        => _configurationMutations.RunOptimisticAsync(() => DeleteCoreAsync(id, cancellationToken), cancellationToken);

    private async Task DeleteCoreAsync(Guid variableId, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await using AsyncServiceScope createAsyncScope = _scopeFactory.CreateAsyncScope();
            IVariableRepository requiredService = createAsyncScope.ServiceProvider.GetRequiredService<IVariableRepository>();
            await VariableDefinition.DeleteAsync(variableId, requiredService, cancellationToken);
            // As with save, the runtime drops the variable only after the repository delete
            // succeeds.
            _runtime.NotifyDeleted(variableId);
        }
        finally
        {
            _lock.Release();
        }
    }
}
