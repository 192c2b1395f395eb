/*
 * Seeds sample content (dashboard screens, logic actions, alarms, devices, process models and
 * interval triggers) by saving each item through its application service and adding its id to the
 * matching id collection. Actions and devices are first matched by name against what is already
 * stored, so a repeated seed reuses or replaces records instead of adding duplicates. Alarms,
 * actions and triggers are placed in folders that CreateSectionAsync resolves for their logic
 * section.
 */
using System.Linq;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using Reporting;

namespace Lab.Desktop.Application.Services.Demo;

public sealed partial class SampleContent
{
    internal async Task ReplaceScreenAsync(DashboardDefinition screen, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // Deleting by id before saving makes the saved screen a complete replacement of any stored
        // version, not a merge with it.
        await DashboardService.DeleteDashboardAsync(screen.Id, ct);
        await DashboardService.SaveDashboardAsync(screen, ct);

        IReadOnlyList<DashboardConnectionNetwork> networks;
        try
        {
            // Networks are worked out only after the screen is saved, so a failure here still
            // leaves the screen in place.
            networks = SampleDashboards.GetConnectionNetworks(screen);
        }
        catch (InvalidOperationException exception)
        {
            // A connected symbol the system catalogue has not got (its libraries are not
            // installed): the screen stays, drawn without its connection lines.
            AppLog.For(LogSource.App).Warning("Sample screen {Screen} is stated without its connection lines: {Reason}", screen.Name, exception.Message);
            return;
        }
        // With no networks the save call is skipped, and an empty list is passed as the third
        // argument.
        if (networks is { Count: > 0 })
            await DashboardService.SaveConnectionNetworksAsync(screen, networks, [], ct);
    }

    private partial async Task<ActionDefinition> CreateActionAsync(
        Guid id, string name, string? folderPath, string script, string? description, CancellationToken ct)
    {
        // Only an action with the same name but a different id is deleted, which keeps names
        // unique. An action with this id is left for SaveActionAsync to overwrite.
        var existing = ((ILogicActionRegistry)LogicRuntime).Actions.FirstOrDefault(definition =>
            definition.Id != id
            && string.Equals(definition.Name, name, StringComparison.Ordinal));
        if (existing is not null) await ActionService.DeleteActionAsync(existing.Id, ct);

        var action = new ActionDefinition
        {
            Id = id,
            Name = name,
            FolderId = await CreateSectionAsync(LogicSection.Actions, folderPath, null, ct),
            Enabled = true,
            Script = script,
            Description = description
        };
        // The id is recorded before the save call, so it is tracked even if that save throws.
        ActionIds.Add(action.Id);
        await ActionService.SaveActionAsync(action, ct);
        return action;
    }

    private partial async Task SaveAlarmAsync(
        int code, string name, string? folderPath, string condition, AlarmPriority priority,
        string message, bool requiresAck, int onDelayMs, CancellationToken ct)
    {
        var alarm = new AlarmDefinition
        {
            Id = ResolveAlarmId(code, name),
            Name = name,
            FolderId = await CreateSectionAsync(LogicSection.Alarms, folderPath, null, ct),
            Enabled = true,
            Condition = condition,
            Priority = priority,
            Message = message,
            RequiresAck = requiresAck,
            OnDelayMs = onDelayMs,
            Notification = AlarmNotificationKind.Sticky
        };
        AlarmIds.Add(alarm.Id);
        await AlarmService.SaveAlarmAsync(alarm, ct);
    }

    private partial async Task SeedDeviceAsync(Device device, CancellationToken ct)
    {
        // A short-lived scope resolves the repository only for this lookup and is disposed before
        // the save.
        await using (var scope = ScopeFactory.CreateAsyncScope())
        {
            var saved = (await Device.LoadAllAsync(scope.ServiceProvider.GetRequiredService<IConfigRepository>(), ct))
                .FirstOrDefault(d => string.Equals(d.Name, device.Name, StringComparison.Ordinal));
            // Taking over the stored id for a device of the same name makes the save update that
            // device instead of adding a second one.
            if (saved is not null) device.Id = saved.Id;
        }

        DeviceIds.Add(device.Id);
        await ConnectorService.SaveDeviceAsync(device, ct);
    }

    private async Task ApplyProcessModelAsync(ProcessModel model, CancellationToken ct)
    {
        // Process model ids are tracked with the dashboard ids.
        DashboardIds.Add(model.Id);
        await ProcessService.SaveModelAsync(model, ct);
    }

    private partial async Task SaveRecipeStepAsync(
        int code, string name, string? folderPath, int intervalMs, Guid actionId, bool enabled,
        string? description, CancellationToken ct)
    {
        // Each recipe step is stored as an interval trigger that runs actionId every intervalMs;
        // enabled is passed through rather than forced on.
        var trigger = new TriggerDefinition
        {
            Id = ResolveTriggerId(code, name),
            Name = name,
            FolderId = await CreateSectionAsync(LogicSection.Triggers, folderPath, null, ct),
            Enabled = enabled,
            Kind = TriggerKind.Interval,
            IntervalMs = intervalMs,
            ActionId = actionId,
            Description = description
        };
        TriggerIds.Add(trigger.Id);
        await TriggerService.SaveTriggerAsync(trigger, ct);
    }
}
