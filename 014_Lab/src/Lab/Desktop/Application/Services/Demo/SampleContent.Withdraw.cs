using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Desktop.Application.Services.Demo;

/// <summary>
/// Coordinates the install-time sample content across all the design spaces: process
/// models, logic (triggers, actions, alarms, variables) in their folder layers,
/// devices, and dashboard screens.
/// </summary>
public sealed partial class SampleContent
{
    /// <summary>
    /// Removes only the items whose ids the caller declared, layer by layer, and returns the summed
    /// count from each layer; an empty id set removes nothing from that layer.
    /// </summary>
    public async Task<int> WithdrawUndeclaredAsync(SampleContentStated declared, IReadOnlyCollection<Guid> screenIds, CancellationToken cancellationToken)
    {
        // Both arguments are checked before any deletion starts, so a null never leaves the
        // content half withdrawn.
        ArgumentNullException.ThrowIfNull(declared);
        ArgumentNullException.ThrowIfNull(screenIds);

        var removed = 0;

        // Process models are loaded and removed before the logic scope opens, so they go ahead of
        // every trigger, action and alarm.
        var processModels = await ProcessService.GetModelsAsync(cancellationToken);
        removed += await WithdrawLayerAsync(processModels, declared.ProcessModelIds,
            model => (model.Id, model.Name),
            id => ProcessService.DeleteModelAsync(id, cancellationToken),
            "process model");

        // The repositories are resolved from one scope and that scope is disposed once devices are
        // done, so the same instances serve each load and its deletes.
        await using (var scope = ScopeFactory.CreateAsyncScope())
        {
            var provider = scope.ServiceProvider;

            // Triggers first, then actions, alarms, variables and devices.
            var triggerRepository = provider.GetRequiredService<ITriggerRepository>();
            var triggers = await triggerRepository.GetAllAsync(cancellationToken);
            removed += await WithdrawLayerAsync(triggers, declared.TriggerIds,
                trigger => (trigger.Id, trigger.Name),
                id => triggerRepository.DeleteAsync(id, cancellationToken),
                "trigger");

            var actionRepository = provider.GetRequiredService<IActionRepository>();
            var actions = await actionRepository.GetAllAsync(cancellationToken);
            removed += await WithdrawLayerAsync(actions, declared.ActionIds,
                action => (action.Id, action.Name),
                id => actionRepository.DeleteAsync(id, cancellationToken),
                "action");

            var alarmRepository = provider.GetRequiredService<IAlarmRepository>();
            var alarms = await alarmRepository.GetAllAsync(cancellationToken);
            removed += await WithdrawLayerAsync(alarms, declared.AlarmIds,
                alarm => (alarm.Id, alarm.Name),
                id => alarmRepository.DeleteAsync(id, cancellationToken),
                "alarm");

            var variableRepository = provider.GetRequiredService<IVariableRepository>();
            var variables = await variableRepository.GetAllAsync(cancellationToken);
            removed += await WithdrawLayerAsync(variables, declared.VariableIds,
                variable => (variable.Id, variable.Name),
                id => variableRepository.DeleteAsync(id, cancellationToken),
                "variable");

            var configRepository = provider.GetRequiredService<IConfigRepository>();
            // Devices are read through the configuration repository and deleted through it too, so
            // both steps see the same store.
            var devices = await Device.LoadAllAsync(configRepository, cancellationToken);
            removed += await WithdrawLayerAsync(devices, declared.DeviceIds,
                device => (device.Id, device.Name),
                id => configRepository.DeleteDeviceAsync(id, cancellationToken),
                "device");
        }

        // Folder layers deepest first, so a parent is removed after its children.
        removed += await WithdrawLayerAsync(((ILogicFolderRegistry)LogicRuntime).Folders.OrderByDescending(FolderDepth).ToList(), declared.FolderIds,
            folder => (folder.Id, folder.Name),
            id => FolderService.DeleteFolderAsync(id, cancellationToken),
            "logic folder");

        // Screens last.
        var dashboards = await DashboardService.GetDashboardsAsync(cancellationToken);
        // Only the station's own pages are matched against the screen ids; a process model's
        // screen is left in place.
        removed += await WithdrawLayerAsync(dashboards.Where(dashboard => !dashboard.IsModelScreen).ToList(), screenIds,
            dashboard => (dashboard.Id, dashboard.Name),
            id => DashboardService.DeleteDashboardAsync(id, cancellationToken),
            "screen");

        // The total reflects only the deletions that happened; content that was already gone adds
        // nothing.
        return removed;
    }

    /// <summary>How many folders stand above this one in the registry: 0 for a top-level folder.</summary>
    private int FolderDepth(LogicFolder folder)
    {
        var folders = ((ILogicFolderRegistry)LogicRuntime).Folders;
        var depth = 0;
        // Bounded by the folder count, so a parent loop in stored data cannot spin forever.
        for (var parentId = folder.ParentId; parentId is Guid id && depth < folders.Count; depth++)
        {
            parentId = folders.FirstOrDefault(candidate => candidate.Id == id)?.ParentId;
        }
        return depth;
    }
}
