/*
 * Persists alarm changes and tells the logic runtime about each one. Every public entry point
 * hands its work to the configuration mutation gate: saves and deletes go through the optimistic
 * path, enabling goes through the serialized path. Each core method then holds alarmLock, opens
 * its own service scope to resolve the alarm repository, writes the change, and notifies the
 * runtime only after the write has completed.
 */
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Repository;
using Lab.Desktop.Application.Services.Configuration;
using Microsoft.Extensions.DependencyInjection;
namespace Reporting;
/// <summary>Centralized application service for alarm CRUD.</summary>
internal sealed class AlarmService : IAlarmService
{
    private readonly IServiceScopeFactory scopeFactory;
    private readonly ILogicRuntime runtime;
    private readonly ConfigurationMutationGate configurationMutations;
    /// <summary>
    /// One slot, so at most one alarm mutation body runs at a time on this instance; every core
    /// method releases it in a finally block.
    /// </summary>
    private readonly SemaphoreSlim alarmLock = new(1, 1);
    public AlarmService(IServiceScopeFactory scopeFactory, ILogicRuntime runtime, ConfigurationMutationGate configurationMutations) { this.scopeFactory = scopeFactory; this.runtime = runtime; this.configurationMutations = configurationMutations; }
    public Task SaveAlarmAsync(AlarmDefinition draft, CancellationToken cancellationToken = default) => configurationMutations.RunOptimisticAsync(() => SaveAlarmCoreAsync(draft, false, cancellationToken), cancellationToken);
    /// <summary>
    /// Same as SaveAlarmAsync except the flag, which makes the runtime receive
    /// NotifyAlarmReferenceSaved instead of NotifyAlarmSaved.
    /// </summary>
    public Task SaveReferenceRewriteAsync(AlarmDefinition draft, CancellationToken cancellationToken = default) => configurationMutations.RunOptimisticAsync(() => SaveAlarmCoreAsync(draft, true, cancellationToken), cancellationToken);
    public Task<bool> SetAlarmEnabledAsync(Guid id, bool enabled, CancellationToken cancellationToken = default) => configurationMutations.RunSerializedAsync(() => SetAlarmEnabledCoreAsync(id, enabled, cancellationToken), cancellationToken);

    private async Task<bool> SetAlarmEnabledCoreAsync(Guid itemKey, bool enabled, CancellationToken cancellationToken)
    {
        await alarmLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            AlarmDefinition? alarm;
            // Declared outside the block so the alarm is still available to notify the runtime
            // after the scope has been disposed.
            await using (var scope = scopeFactory.CreateAsyncScope())
            {
                var repository = scope.ServiceProvider.GetRequiredService<IAlarmRepository>();
                alarm = await repository.GetAsync(itemKey, cancellationToken).ConfigureAwait(false);
                // An unknown id returns false without saving or notifying; the finally block still
                // releases the lock.
                if (alarm is null) return false;
                // When the flag already matches, the save is skipped, but the runtime is still
                // notified and true is returned.
                if (alarm.Enabled != enabled)
                {
                    alarm.Enabled = enabled;
                    await repository.SaveAsync(alarm, cancellationToken).ConfigureAwait(false);
                }
            }
            runtime.NotifyAlarmSaved(alarm);
            return true;
        }
        finally { alarmLock.Release(); }
    }
    public Task DeleteAlarmAsync(Guid id, CancellationToken cancellationToken = default) => configurationMutations.RunOptimisticAsync(() => DeleteAlarmCoreAsync(id, cancellationToken), cancellationToken);

    private async Task DeleteAlarmCoreAsync(Guid itemKey, CancellationToken cancellationToken)
    {
        await alarmLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var scope = scopeFactory.CreateAsyncScope();
            var repository = scope.ServiceProvider.GetRequiredService<IAlarmRepository>();
            // If DeleteAsync throws, the runtime is not notified.
            await repository.DeleteAsync(itemKey, cancellationToken).ConfigureAwait(false);
            runtime.NotifyAlarmDeleted(itemKey);
        }
        finally { alarmLock.Release(); }
    }

    private async Task SaveAlarmCoreAsync(AlarmDefinition draft, bool referenceRewrite, CancellationToken cancellationToken)
    {
        await alarmLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The draft's name is replaced with the validated value before anything else, so the
            // draft is changed even if a later step fails.
            draft.Name = ValidationRules.ValidateConfigurationName(draft.Name, "Alarm");
            await using var scope = scopeFactory.CreateAsyncScope();
            var repository = scope.ServiceProvider.GetRequiredService<IAlarmRepository>();
            var existing = await repository.GetAllAsync(cancellationToken).ConfigureAwait(false);
            // Checks the draft against every stored alarm and the runtime's folders before saving;
            // a throw here means nothing is saved and nothing is notified.
            ValidationRules.ValidateAlarmName(draft, existing, runtime.Folders);
            await repository.SaveAsync(draft, cancellationToken).ConfigureAwait(false);
            if (referenceRewrite) runtime.NotifyAlarmReferenceSaved(draft);
            else runtime.NotifyAlarmSaved(draft);
        }
        finally { alarmLock.Release(); }
    }
}
