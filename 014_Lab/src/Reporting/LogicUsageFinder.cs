/*
 * Finds every place that refers to a given logic action, variable or alarm, and returns one
 * LogicUsage row per reference. The sources are process commands, triggers, dashboard buttons,
 * Modbus, OPC UA and MQTT server mappings, and logic address references. Each public method fills
 * a single list, one source after another in a fixed order. Repository and service lookups come
 * from a fresh async scope, and a source whose service is not registered is silently skipped. For
 * variables and alarms, the address rewriter plans a rename of the item's folder-qualified address
 * to a probe name, and every reference that plan reports becomes a usage.
 */
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace Reporting;

internal sealed class LogicUsageFinder(
    IServiceScopeFactory scopeFactory,
    ILogicRuntime logic,
    ReferenceRewriter addressReferences,
    IStringLocalizer<ConnectorStrings> text,
    IStringLocalizer<ProcessStrings> processText) : ILogicReferenceService
{
    /// <summary>
    /// Results come out grouped by source. Process commands come first, with models sorted
    /// case-insensitively by name and actions and commands in their ordered sequence. Triggers
    /// follow, sorted by Name, and dashboard buttons come last. If nothing matches, the list is
    /// empty.
    /// </summary>
    public async Task<IReadOnlyList<LogicUsage>> FindActionUsagesAsync(Guid actionId, CancellationToken cancellationToken = default)
    {
        var usages = new List<LogicUsage>();

        // The scope lives until the method returns. It covers both the process and dashboard
        // lookups, including the awaited dashboard fetch.
        await using var scope = scopeFactory.CreateAsyncScope();
        if (scope.ServiceProvider.GetService<IProcessService>() is { } processService)
        {
            foreach (var model in processService.GetCachedModels().OrderBy(static item => item.Name, StringComparer.OrdinalIgnoreCase))
            {
                foreach (var action in model.OrderedActions)
                {
                    // Only commands of the LogicAction kind whose LogicActionId equals the
                    // searched id count as usages.
                    foreach (var command in action.OrderedCommands.Where(command => command.Kind == ProcessActionKind.LogicAction && command.LogicActionId == actionId))
                    {
                        // The detail text joins the action name and the localized trigger label
                        // with a middle dot. The owner id is the model and the target id is the
                        // command.
                        usages.Add(new LogicUsage(LogicUsageKind.ProcessCommand, model.Name, $"{action.Name} · {ActionCommandDiagnostics.TriggerLabel(command.Trigger, processText)}", model.Id, command.Id));
                    }
                }
            }
        }

        // Triggers have no owning document, so the owner name is empty and the owner id is
        // Guid.Empty. The label includes the trigger's folder path.
        usages.AddRange(logic.Triggers
            .Where(trigger => trigger.ActionId == actionId)
            .Select(trigger => new LogicUsage(
                LogicUsageKind.Trigger,
                string.Empty,
                LogicFolderPath.DisplayName(logic.Folders, trigger.FolderId, trigger.Name),
                Guid.Empty,
                trigger.Id))
            .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase));

        var dashboardService = scope.ServiceProvider.GetService<IDashboardService>();
        if (dashboardService is not null)
        {
            foreach (var dashboard in (await dashboardService.GetDashboardsAsync(cancellationToken)).OrderBy(static item => item.Name, StringComparer.OrdinalIgnoreCase))
            {
                // The kind check is an exact, case-sensitive string comparison against "Button".
                foreach (var component in dashboard.Components.Where(static item => item.Kind == "Button"))
                {
                    var properties = ComponentCatalog.Deserialize<ButtonProperties>(component.PropertiesJson);
                    // A button counts only if it runs a logic action and its stored ActionId
                    // parses as a Guid equal to actionId. Empty or malformed ids are skipped
                    // rather than throwing.
                    if (properties.Action != ButtonAction.RunLogicAction ||
                        !Guid.TryParse(properties.ActionId, out var parsed) ||
                        parsed != actionId)
                    {
                        continue;
                    }

                    usages.Add(new LogicUsage(
                        LogicUsageKind.Button,
                        dashboard.Name,
                        string.IsNullOrWhiteSpace(properties.Label) ? component.Kind : properties.Label,
                        dashboard.Id,
                        component.Id));
                }
            }
        }

        return usages;
    }

    public async Task<IReadOnlyList<LogicUsage>> FindVariableUsagesAsync(Guid variableId, CancellationToken cancellationToken = default)
    {
        var usages = new List<LogicUsage>();
        // All three predicates test the same source variable id, one for each communication
        // protocol.
        usages.AddRange(await CommunicationUsagesAsync(
            entry => entry.SourceVariableId == variableId,
            entry => entry.SourceVariableId == variableId,
            entry => entry.SourceVariableId == variableId,
            cancellationToken));
        var variable = logic.Variables.FirstOrDefault(candidate => candidate.Id == variableId);
        // If the variable no longer exists in the runtime, there is no address to probe, so only
        // communication usages are returned.
        if (variable is not null)
        {
            var key = LogicFolderPath.Address(logic.Folders, LogicRoot.Variables, variable.FolderId, variable.Name);
            usages.AddRange(await LogicUsagesAsync(key, LogicUsageKind.Variable, variableId, cancellationToken));
        }

        return usages;
    }

    public async Task<IReadOnlyList<LogicUsage>> FindAlarmUsagesAsync(Guid alarmId, CancellationToken cancellationToken = default)
    {
        var usages = new List<LogicUsage>();
        usages.AddRange(await CommunicationUsagesAsync(
            entry => entry.SourceAlarmId == alarmId,
            entry => entry.SourceAlarmId == alarmId,
            entry => entry.SourceAlarmId == alarmId,
            cancellationToken));
        var alarm = logic.Alarms.FirstOrDefault(candidate => candidate.Id == alarmId);
        if (alarm is not null)
        {
            // The alarm address is built the same way as a variable address, under the Alarms root
            // instead.
            var key = LogicFolderPath.Address(logic.Folders, LogicRoot.Alarms, alarm.FolderId, alarm.Name);
            usages.AddRange(await LogicUsagesAsync(key, LogicUsageKind.Alarm, alarmId, cancellationToken));
        }

        return usages;
    }

    private async Task<IReadOnlyList<LogicUsage>> LogicUsagesAsync(
        string key,
        LogicUsageKind kind,
        Guid targetId,
        CancellationToken cancellationToken)
    {
        // The rename to a suffixed probe name exists only so the rewriter reports every reference
        // to key. The new name itself is never read here.
        var result = await addressReferences.PlanRewriteAsync([new TagRenameRule(key, key + "__fentatia_reference_probe")], cancellationToken, null, true);
        var usages = result.Usages.Select(link => new LogicUsage(
            KindOf(link.Kind),
            link.OwnerName,
            AddressLabel(link),
            link.OwnerId,
            link.TargetId))
            .Where(usage => usage.Kind != kind || usage.TargetId != targetId);
        return [.. usages];
    }

    private async Task<IReadOnlyList<LogicUsage>> CommunicationUsagesAsync(
        Func<ModbusMapEntry, bool> modbusMatches,
        Func<OpcUaServedEntry, bool> opcMatches,
        Func<MqttPublishEntry, bool> mqttMatches,
        CancellationToken cancellationToken)
    {
        var usages = new List<LogicUsage>();

        await using var scope = scopeFactory.CreateAsyncScope();
        // Matching Modbus entries are sorted by area, then by register number, and labelled with
        // their Place text.
        if (scope.ServiceProvider.GetService<IModbusServerRepository>() is { } modbusRepository)
        {
            var server = await modbusRepository.GetAsync(cancellationToken);
            usages.AddRange(server.Entries
                .Where(modbusMatches)
                .OrderBy(static item => item.Area)
                .ThenBy(static item => item.Register)
                .Select(entry => new LogicUsage(
                    LogicUsageKind.ModbusServer,
                    string.Empty,
                    entry.Place,
                    ModbusServer.SingletonId,
                    entry.Id)));
        }

        if (scope.ServiceProvider.GetService<IOpcUaServedListRepository>() is { } opcRepository)
        {
            var entries = await opcRepository.GetAllAsync(cancellationToken);
            // OPC UA entries keep the repository's order. Their label is the localized access
            // name: read-write if Writable is set, read-only otherwise. The entry id fills both
            // the owner and the target slots.
            usages.AddRange(entries.Where(opcMatches).Select(entry => new LogicUsage(
                LogicUsageKind.OpcUaServer,
                string.Empty,
                ConnectorOptionNames.For(entry.Writable ? TagAccessType.ReadAndWrite : TagAccessType.ReadOnly, text),
                entry.Id,
                entry.Id)));
        }

        if (scope.ServiceProvider.GetService<IMqttPublicationRepository>() is { } mqttRepository)
        {
            var entries = await mqttRepository.GetAllAsync(cancellationToken);
            var matches = entries.Where(mqttMatches).ToArray();
            // Broker names are loaded only when at least one publication matches.
            // GetRequiredService throws if no IConfigRepository is registered.
            if (matches.Length > 0)
            {
                var brokers = await scope.ServiceProvider.GetRequiredService<IConfigRepository>()
                    .GetMqttBrokersAsync(cancellationToken);
                // ToDictionary throws if two brokers share an id.
                var brokerNames = brokers.ToDictionary(static item => item.Id, static item => item.Name);
                usages.AddRange(matches
                    .Select(entry => (entry, broker: brokerNames.GetValueOrDefault(entry.BrokerId) ?? string.Empty))
                    .OrderBy(static pair => pair.broker, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(static pair => pair.entry.Topic, StringComparer.Ordinal)
                    .Select(pair => new LogicUsage(
                        LogicUsageKind.MqttPublication,
                        pair.broker,
                        pair.entry.Topic,
                        pair.entry.BrokerId,
                        pair.entry.Id)));
            }
        }

        return usages;
    }

    private string AddressLabel(AddressReferenceUsage reference)
    {
        // The folder is found only for variable, action and alarm targets that still exist in the
        // runtime. For a dashboard target, or a target that was not found, folderId stays null and
        // the bare target name is used.
        Guid? folderId = reference.Kind switch
        {
            LogicBindingKind.Variable => logic.Variables.FirstOrDefault(item => item.Id == reference.TargetId)?.FolderId,
            LogicBindingKind.Action => logic.Actions.FirstOrDefault(item => item.Id == reference.TargetId)?.FolderId,
            LogicBindingKind.Alarm => logic.Alarms.FirstOrDefault(item => item.Id == reference.TargetId)?.FolderId,
            _ => null,
        };

        return folderId.HasValue
            ? LogicFolderPath.DisplayName(logic.Folders, folderId, reference.TargetName)
            : reference.TargetName;
    }

    /// <summary>
    /// Each binding kind maps to the usage kind of the same name. Any other value throws
    /// ArgumentOutOfRangeException, which aborts the whole LogicUsagesAsync result.
    /// </summary>
    private static LogicUsageKind KindOf(LogicBindingKind kind) => kind switch
    {
        LogicBindingKind.Variable => LogicUsageKind.Variable,
        LogicBindingKind.Action => LogicUsageKind.Action,
        LogicBindingKind.Alarm => LogicUsageKind.Alarm,
        LogicBindingKind.Dashboard => LogicUsageKind.Dashboard,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };
}
