#region

using Admission;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

#endregion

namespace Reporting;


internal sealed partial class ConfigurationRenameService : IConfigurationRenameService
{
    /// <summary>Builds the operation that moves the Device identified by
    /// <paramref name="deviceId"/> into the folder
    /// <paramref name="newFolderPath"/>, rewriting the addresses of all of
    /// its tags.</summary>
    private async Task<RenameOperation> BuildRefileOperationAsync(
        Guid deviceId,
        string? newFolderPath,
        CancellationToken cancellationToken)
    {
        // The filter and the folder context are kept as separate objects because the context needs
        // the filter to find the device and to build its save callbacks.
        var filter = new DeviceFilterClosure();
        filter.DeviceId = deviceId;
        filter.Owner = this;
        var context = new DeviceFolderClosure();
        context.FilterClosure = filter;

        // Normalization runs before any repository access, so a bad path is refused without
        // loading anything. A refused path throws the FolderTooDeep reason for "Device", as the declared
        // folders do for a path that cannot be normalized.
        if (!DeviceFolderPath.TryNormalize(newFolderPath, out context.NewFolderPath))
        {
            throw ValidationRules.CreateException(ConfigurationNameRefusalReason.FolderTooDeep, "Device");
        }

        IReadOnlyList<Device> devices;
        // The scope is disposed once the devices are loaded. The list and the found device are
        // still used after it closes.
        await using (var scope = scopeFactory.CreateAsyncScope())
        {
            devices = await scope.ServiceProvider.GetRequiredService<IConfigRepository>().GetDevicesAsync(cancellationToken);
            context.Device = devices.FirstOrDefault(filter.IsDeviceWithId)
                             ?? throw CreateNotFoundException(ConfigurationRenameKind.Device);
        }

        // The current folder path is kept so it can be restored after each temporary change and
        // reported as the old value.
        context.AliasFolderPath = context.Device.FolderPath;
        var folderPaths = await ListDeviceFolderPathsAsync(context.Device);

        // The new path is set only for the length of validation, so the check sees the device
        // where it would end up, next to the other devices and known folders. The finally block
        // puts the old path back even when validation throws, so a refused move leaves the loaded
        // device as it was.
        context.Device.FolderPath = context.NewFolderPath;
        try
        {
            ValidationRules.ValidateDevice(context.Device, devices, folderPaths);
        }
        finally
        {
            context.Device.FolderPath = context.AliasFolderPath;
        }

        // The tags are copied once so the old and new address lists line up index by index for
        // ZipAddressReplacements. The folder path is switched between the two projections and then
        // restored.
        var tags = context.Device.Tags.ToArray();
        var oldAddresses = tags.Select(context.GetTagAlias).ToArray();
        context.Device.FolderPath = context.NewFolderPath;
        var newAddresses = tags.Select(context.GetTagAliasKey).ToArray();
        context.Device.FolderPath = context.AliasFolderPath;

        // A null folder path is reported as an empty string on both sides.
        return new RenameOperation(
            context.AliasFolderPath ?? string.Empty,
            context.NewFolderPath ?? string.Empty,
            ZipAddressReplacements(oldAddresses, newAddresses),
            Array.Empty<TagRenameRule>(),
            Array.Empty<string>(),
            context.SaveDeviceFolderAsync,
            context.SaveDeviceFolderAliasAsync);
    }

    /// <summary>Builds the operation that renames the Process channel
    /// identified by <paramref name="channelId"/>, covering the unit tag
    /// addresses, the channel's own tags and every occurrence formula that
    /// refers to the channel.</summary>
    private async Task<RenameOperation> BuildChannelRenameOperationAsync(
        Guid channelId,
        string newName,
        CancellationToken cancellationToken)
    {
        var context = new ChannelRenameClosure();
        context.ChannelId = channelId;
        context.RewriteTarget = newName;
        context.Owner = this;

        var models = await processService.GetModelsAsync(cancellationToken);
        context.Model = models.FirstOrDefault(context.ContainsChannel)
                        ?? throw CreateNotFoundException(ConfigurationRenameKind.ProcessChannel);
        context.Channel = context.Model.FindChannel(context.ChannelId);
        // The model that gets saved is loaded on its own. Validation and key building use the
        // model taken from the listed models.
        context.ModelToSave = await LoadProcessModelAsync(context.Model.Id, cancellationToken);

        var oldName = context.Channel.Name;
        ValidationRules.ValidateChannelName(context.Model, context.ChannelId, context.RewriteTarget);
        ValidationRules.ValidateSiblingName(
            context.ChannelId,
            oldName,
            context.Model.Channels.Select(c => (c.Id, c.Name)),
            "Process channel");
        ValidationRules.ValidateCriteriaChannels(context.Model, context.ChannelId, context.RewriteTarget);

        context.ProcessKey = TagAddressing.Segment(context.Model.Name);
        context.NewChannelKey = TagAddressing.Segment(oldName);
        context.OldChannelKey = TagAddressing.Segment(context.RewriteTarget);

        // Unit address rules come before the channel's own tag rules in the combined list.
        IReadOnlyList<TagRenameRule> addressReplacements =
        [
            .. ZipAddressReplacements(
                context.Model.Units.Select(context.BuildNewChannelKey).ToArray(),
                context.Model.Units.Select(context.BuildOldChannelKey).ToArray()),
            .. EnumerateChannelReplacements(context.Model, context.Channel, context.NewChannelKey, context.OldChannelKey),
        ];

        var oldIdentifier = ChannelIdentifiers.Sanitize(oldName);
        var newIdentifier = ChannelIdentifiers.Sanitize(context.RewriteTarget);
        // When both names sanitize to the same identifier, the map stays empty, so no occurrence
        // formula is rewritten for the rename.
        context.ReferenceMap = !string.Equals(oldIdentifier, newIdentifier, StringComparison.Ordinal)
            ? new Dictionary<string, string>(StringComparer.Ordinal) { [oldIdentifier] = newIdentifier }
            : new Dictionary<string, string>(StringComparer.Ordinal);

        // Only occurrences whose rewrite changed something are kept. Their count is passed to the
        // operation.
        context.Occurrences = context.Model.Occurrences
            .Select(context.RewriteOccurrence)
            .Where(Selectors.Instance.RewriteChanged)
            .ToArray();
        // This holds the reverse of the reference map, from each new identifier back to its old
        // one.
        context.ReferenceRewrites = context.ReferenceMap.ToDictionary(p => p.Value, p => p.Key, StringComparer.Ordinal);

        return CreateOperation(
            oldName,
            context.RewriteTarget,
            addressReplacements,
            context.Model.Units.Select(u => u.Id).ToArray(),
            context.SaveChannelRenameAsync,
            context.SaveRewrittenModelAsync,
            context.Occurrences.Length,
            null,
            false);
    }

    /// <summary>Builds the operation that renames the evaluation criterion
    /// identified by <paramref name="criterionId"/>. Unit tag addresses are
    /// only rewritten when the criterion's current keys still resolve back
    /// to the same evaluation and criterion.</summary>
    private async Task<RenameOperation> BuildCriterionRenameOperationAsync(
        Guid criterionId,
        string newName,
        CancellationToken cancellationToken)
    {
        var context = new CriterionRenameContext();
        context.CriterionId = criterionId;
        context.CriterionName = newName;
        context.Service = this;

        var models = await processService.GetModelsAsync(cancellationToken);
        context.Model = models.FirstOrDefault(context.ModelHasCriterion)
                        ?? throw CreateNotFoundException(ConfigurationRenameKind.ProcessCriterion);
        var evaluation = context.Model.Evaluations.First(context.DefinitionHasAltCriterion);
        context.Criterion = evaluation.Criteria.First(context.MatchesCriterionIdThird);
        context.TargetModel = await LoadProcessModelAsync(context.Model.Id, cancellationToken);

        // A criterion with a null name is treated as having an empty old name.
        var oldName = context.Criterion.Name?.Trim() ?? string.Empty;
        ValidationRules.ValidateCriterionName(context.Model, evaluation, context.CriterionId, context.CriterionName);

        context.PrefixKey = ProcessTagAddresses.DefinitionKey(evaluation);
        context.PassKey = ProcessTagAddresses.CriterionKey(context.Model, context.Criterion);
        // If the new name is empty, the fail key comes from the criterion's channel name instead.
        // If that channel is not found, the key stays null.
        var channelName = context.CriterionName.Length > 0
            ? context.CriterionName
            : context.Model.FindChannel(context.Criterion.ChannelId)?.Name;
        context.FailKey = channelName == null ? null : TagAddressing.Segment(channelName);

        IReadOnlyList<TagRenameRule> addressReplacements;
        // Addresses are rewritten only when both keys exist and they resolve back to this very
        // evaluation and criterion object. Otherwise the rename goes ahead with no address rules.
        if (context.PassKey == null
            || context.FailKey == null
            || !ReferenceEquals(ProcessTagAddresses.FindEvaluation(context.Model, context.PrefixKey), evaluation)
            || !ReferenceEquals(ProcessTagAddresses.FindCriterion(context.Model, evaluation, context.PassKey), context.Criterion))
        {
            addressReplacements = Array.Empty<TagRenameRule>();
        }
        else
        {
            addressReplacements = ZipAddressReplacements(
                [.. context.Model.Units.Select(context.BuildCriterionPassTag)],
                [.. context.Model.Units.Select(context.BuildCriterionFailTag)]);
        }

        // Criterion renames affect no unit ids and report zero rewritten occurrences.
        return CreateOperation(
            oldName,
            context.CriterionName,
            addressReplacements,
            Array.Empty<Guid>(),
            context.RenameCriterionAsync,
            context.SaveCriterionModelAsync,
            0,
            null,
            false);
    }

    /// <summary>Finds the device a refile moves.</summary>
    private sealed class DeviceFilterClosure
    {
        public Guid DeviceId;
        public ConfigurationRenameService Owner = null!;

        internal bool IsDeviceWithId(Device device) => device.Id == DeviceId;
    }

    /// <summary>
    /// The device a refile moves, its former and new folder path, the tag alias projections and
    /// the save callbacks of the operation.
    /// </summary>
    private sealed class DeviceFolderClosure
    {
        public DeviceFilterClosure FilterClosure = null!;
        public string NewFolderPath = string.Empty;
        public Device Device = null!;
        /// <summary>The folder path the device had before the refile.</summary>
        public string AliasFolderPath = string.Empty;

        internal string GetTagAlias(Tag tag) => TagAddressing.Alias(Device, tag);

        internal string GetTagAliasKey(Tag tag) => TagAddressing.Alias(Device, tag);

        internal async Task SaveDeviceFolderAsync(CancellationToken cancellationToken)
        {
            Device.FolderPath = NewFolderPath;
            await FilterClosure.Owner.connectorProvisioning.SaveDeviceAsync(Device, cancellationToken);
        }

        internal async Task SaveDeviceFolderAliasAsync(CancellationToken cancellationToken)
        {
            Device.FolderPath = AliasFolderPath;
            await FilterClosure.Owner.connectorProvisioning.SaveDeviceAsync(Device, cancellationToken);
        }
    }

    /// <summary>
    /// The channel a rename targets, its model (as listed and as freshly loaded for the restore),
    /// the channel keys of the old and new name, and the occurrence conditions it rewrites.
    /// </summary>
    private sealed partial class ChannelRenameClosure
    {
        public Guid ChannelId;
        /// <summary>The new channel name.</summary>
        public string RewriteTarget = string.Empty;
        public ConfigurationRenameService Owner = null!;
        public ProcessModel Model = null!;
        public ProcessChannel Channel = null!;
        /// <summary>A separately loaded copy of the model, saved by the restore.</summary>
        public ProcessModel ModelToSave = null!;
        public string ProcessKey = string.Empty;
        /// <summary>Segment of the old channel name.</summary>
        public string NewChannelKey = string.Empty;
        /// <summary>Segment of the new channel name.</summary>
        public string OldChannelKey = string.Empty;
        /// <summary>Old channel identifier to new one.</summary>
        public Dictionary<string, string> ReferenceMap = new(StringComparer.Ordinal);
        /// <summary>New channel identifier back to the old one.</summary>
        public Dictionary<string, string> ReferenceRewrites = new(StringComparer.Ordinal);
        public (OccurrenceDefinition Occurrence, string Rewritten)[] Occurrences = [];

        internal bool ContainsChannel(ProcessModel model) => model.FindChannel(ChannelId) is not null;

        internal string BuildNewChannelKey(Unit unit) =>
            $"Process.{ProcessKey}.{TagAddressing.Segment(unit.Name)}.Channels.{NewChannelKey}";

        internal string BuildOldChannelKey(Unit unit) =>
            $"Process.{ProcessKey}.{TagAddressing.Segment(unit.Name)}.Channels.{OldChannelKey}";

        internal (OccurrenceDefinition Occurrence, string Rewritten) RewriteOccurrence(OccurrenceDefinition occurrence) =>
            (occurrence, ChannelExpressions.ReplaceChannelReferences(occurrence.Condition, ReferenceMap));

        /// <summary>
        /// Restores the model as it was loaded before the rename; with rewritten conditions the
        /// save carries the reverse reference map.
        /// </summary>
        internal async Task SaveRewrittenModelAsync(CancellationToken cancellationToken)
        {
            if (Occurrences.Length == 0)
            {
                await Owner.processService.SaveModelAsync(ModelToSave, cancellationToken);
            }
            else
            {
                await Owner.processService.SaveModelReferenceRewriteAsync(ModelToSave, ReferenceRewrites, cancellationToken);
            }
        }
    }

    /// <summary>Shared predicates of the rename operations.</summary>
    private sealed class Selectors
    {
        public static readonly Selectors Instance = new();

        /// <summary>True when the rewrite changed the occurrence's condition.</summary>
        internal bool RewriteChanged((OccurrenceDefinition Occurrence, string Rewritten) pair) =>
            !string.Equals(pair.Occurrence.Condition, pair.Rewritten, StringComparison.Ordinal);
    }
}
