using App.Mqtt;
using App.Validation;
using EdgeRuntime.Serving.OpcUaServedList;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Application.Resources;
using Microsoft.Extensions.Localization;
using Reporting;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>One place a tag is used: its kind, where it sits, and the name shown for it.</summary>
/// <param name="Kind">What uses the tag.</param>
/// <param name="Location">The owner the use sits under (a dashboard, a broker); empty when it has none.</param>
/// <param name="Name">The use itself (a variable, a register place, a topic).</param>
/// <param name="OwnerId">The owner's id; <see cref="Guid.Empty"/> when it has none.</param>
/// <param name="TargetId">The id of the use itself.</param>
public sealed record TagUsage(TagUsageKind Kind, string Location, string Name, Guid OwnerId, Guid TargetId);

/// <summary>Where a tag is used, and moving those uses over to another tag.</summary>
public interface ITagReferenceService
{
    /// <summary>Every use of the tag with <paramref name="tagKey"/> (its gateway key) and <paramref name="alias"/>.</summary>
    Task<IReadOnlyList<TagUsage>> FindUsagesAsync(string tagKey, string alias, CancellationToken cancellationToken = default);

    /// <summary>Points each of <paramref name="usages"/> at the replacement tag; answers how many were changed.</summary>
    Task<int> ReplaceUsagesAsync(IReadOnlyList<TagUsage> usages, TagReplacement replacement, CancellationToken cancellationToken = default);

    /// <summary>Points one use at the replacement tag; false when it no longer names the replaced tag.</summary>
    Task<bool> ReplaceUsageAsync(TagUsage usage, TagReplacement replacement, CancellationToken cancellationToken = default);
}

/// <summary>
/// Finds a tag's uses in the logic (variables, actions, alarms) and on dashboards by its address,
/// through the shared <see cref="ReferenceRewriter"/>, and in the Modbus map, the OPC UA served list
/// and the MQTT publication by its id; replaces them the same two ways.
/// </summary>
internal sealed class TagReferenceService(
    ICommunicationService communication,
    ReferenceRewriter addressReferences,
    IModbusServerService modbusServer,
    IOpcUaServedListService opcUaServed,
    IMqttPublicationService mqttPublication,
    IStringLocalizer<ConnectorStrings> text) : ITagReferenceService
{
    // The probe target never needs to exist: the plan is only read for the uses it would touch.
    private const string ProbeSuffix = "__fentatia_reference_probe";

    public async Task<IReadOnlyList<TagUsage>> FindUsagesAsync(string tagKey, string alias, CancellationToken cancellationToken = default)
    {
        var usages = new List<TagUsage>();
        if (!string.IsNullOrWhiteSpace(alias))
        {
            var plan = await addressReferences.PlanRewriteAsync([new TagRenameRule(alias, alias + ProbeSuffix)], cancellationToken)
                .ConfigureAwait(false);
            usages.AddRange(plan.Usages.Select(usage => new TagUsage(KindOf(usage.Kind), usage.OwnerName, usage.TargetName, usage.OwnerId, usage.TargetId)));
        }

        if (TagOf(tagKey) is not { } tagId)
            return usages;

        usages.AddRange(modbusServer.Configuration.Entries
            .Where(entry => entry.SourceTagId == tagId)
            .OrderBy(entry => entry.Area).ThenBy(entry => entry.Register)
            .Select(entry => new TagUsage(TagUsageKind.ModbusServer, string.Empty, entry.Place, ModbusServer.SingletonId, entry.Id)));
        usages.AddRange(opcUaServed.Entries
            .Where(entry => entry.SourceTagId == tagId)
            .Select(entry => new TagUsage(TagUsageKind.OpcUaServer, string.Empty,
                ConnectorOptionNames.For(entry.Writable ? TagAccessType.ReadAndWrite : TagAccessType.ReadOnly, text), entry.Id, entry.Id)));
        usages.AddRange(mqttPublication.Entries
            .Where(entry => entry.SourceTagId == tagId)
            .OrderBy(entry => entry.Topic, StringComparer.Ordinal)
            .Select(entry => new TagUsage(TagUsageKind.MqttPublication, string.Empty, entry.Topic, entry.BrokerId, entry.Id)));
        return usages;
    }

    public async Task<int> ReplaceUsagesAsync(IReadOnlyList<TagUsage> usages, TagReplacement replacement, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(usages);
        ArgumentNullException.ThrowIfNull(replacement);
        var changed = 0;

        var addressed = usages.Where(usage => usage.Kind is TagUsageKind.Variable or TagUsageKind.Action or TagUsageKind.Alarm or TagUsageKind.Dashboard)
            .Select(usage => (usage.Kind, usage.OwnerId, usage.TargetId))
            .ToHashSet();
        if (addressed.Count > 0 && !string.Equals(replacement.OldAlias, replacement.NewAlias, StringComparison.Ordinal))
        {
            var plan = await addressReferences.PlanRewriteAsync(
                [new TagRenameRule(replacement.OldAlias, replacement.NewAlias)],
                cancellationToken,
                usage => addressed.Contains((KindOf(usage.Kind), usage.OwnerId, usage.TargetId))).ConfigureAwait(false);
            await plan.Apply(cancellationToken).ConfigureAwait(false);
            changed += plan.Count;
        }

        var oldId = replacement.OldTagId ?? TagOf(replacement.OldTagKey);
        var newId = replacement.NewTagId ?? TagOf(replacement.NewTagKey);
        if (oldId is not { } from || newId is not { } to)
            return changed;

        foreach (var usage in usages)
        {
            switch (usage.Kind)
            {
                case TagUsageKind.ModbusServer
                    when modbusServer.Configuration.Entries.FirstOrDefault(entry => entry.Id == usage.TargetId && entry.SourceTagId == from) is { } entry:
                    await modbusServer.SaveEntryAsync(new ModbusMapEntry(entry) { Id = entry.Id, SourceTagId = to }, cancellationToken).ConfigureAwait(false);
                    changed++;
                    break;
                case TagUsageKind.OpcUaServer
                    when opcUaServed.Entries.FirstOrDefault(entry => entry.Id == usage.TargetId && entry.SourceTagId == from) is { } entry:
                    await opcUaServed.SaveEntryAsync(new OpcUaServedEntry(entry) { Id = entry.Id, SourceTagId = to }, cancellationToken).ConfigureAwait(false);
                    changed++;
                    break;
                case TagUsageKind.MqttPublication
                    when mqttPublication.Entries.FirstOrDefault(entry => entry.Id == usage.TargetId && entry.SourceTagId == from) is { } entry:
                    await mqttPublication.SaveEntryAsync(new MqttPublishEntry(entry) { Id = entry.Id, SourceTagId = to }, cancellationToken).ConfigureAwait(false);
                    changed++;
                    break;
            }
        }

        return changed;
    }

    public async Task<bool> ReplaceUsageAsync(TagUsage usage, TagReplacement replacement, CancellationToken cancellationToken = default) =>
        await ReplaceUsagesAsync([usage], replacement, cancellationToken).ConfigureAwait(false) > 0;

    /// <summary>The configured tag's id behind a gateway key, running or not.</summary>
    private Guid? TagOf(string tagKey) =>
        string.IsNullOrEmpty(tagKey) ? null : TagAddressing.ResolveByGatewayKey(communication.Connector.Devices, tagKey)?.Id;

    private static TagUsageKind KindOf(LogicBindingKind kind) => kind switch
    {
        LogicBindingKind.Variable => TagUsageKind.Variable,
        LogicBindingKind.Action => TagUsageKind.Action,
        LogicBindingKind.Alarm => TagUsageKind.Alarm,
        _ => TagUsageKind.Dashboard,
    };
}
