/*
 * Builds the rename operation for a device or one of its tags, after a general entry point
 * prepares the requested name and picks a builder for each rename kind. The target is looked up,
 * the new name is tried on it in place and validated against the device inventory and folder
 * paths, and then the former name is put back. Gateway keys and connector aliases of each affected
 * tag are computed under the old name and under the new name, then paired as replacements. The
 * returned operation holds two callbacks that share one closure: one writes and saves the new
 * name, and the other restores the recorded names and saves again.
 */
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.UserAssets.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace Reporting;

internal sealed partial class ConfigurationRenameService : IConfigurationRenameService
{
    /// <summary>
    /// Prepares the name once and hands it to the builder for the kind. Any kind not in the switch
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    private async Task<RenameOperation> BuildRenameOperationAsync(
        ConfigurationRenameKind kind,
        Guid entityId,
        string requestedName,
        CancellationToken cancellationToken)
    {
        var name = kind == ConfigurationRenameKind.ProcessMetadata
            ? ValidationRules.NormalizeConfigurationName(requestedName, kind.ToString())
            : ValidationRules.ValidateConfigurationName(requestedName, kind.ToString());

        // Device renames pass no tag id and no preloaded device list, so the device builder loads
        // the inventory itself.
        return kind switch
        {
            ConfigurationRenameKind.Device => await BuildDeviceOperationAsync(entityId, name, null, cancellationToken, null),
            ConfigurationRenameKind.Tag => await BuildTagOperationAsync(entityId, name, cancellationToken),
            ConfigurationRenameKind.Variable => BuildVariableOperation(entityId, name),
            ConfigurationRenameKind.Alarm => BuildAlarmOperation(entityId, name),
            ConfigurationRenameKind.Image => await BuildUserAssetOperationAsync(UserAssetKind.Image, entityId, name, cancellationToken),
            ConfigurationRenameKind.Icon => await BuildUserAssetOperationAsync(UserAssetKind.Icon, entityId, name, cancellationToken),
            ConfigurationRenameKind.Color => await BuildUserAssetOperationAsync(UserAssetKind.Color, entityId, name, cancellationToken),
            ConfigurationRenameKind.ProcessModel => await BuildProcessModelOperationAsync(entityId, name, cancellationToken),
            ConfigurationRenameKind.ProcessUnit => await BuildUnitOperationAsync(entityId, name, cancellationToken),
            ConfigurationRenameKind.ProcessChannel => await BuildChannelRenameOperationAsync(entityId, name, cancellationToken),
            ConfigurationRenameKind.ProcessEvaluation => await BuildEvaluationOperationAsync(entityId, name, cancellationToken),
            ConfigurationRenameKind.ProcessCriterion => await BuildCriterionRenameOperationAsync(entityId, name, cancellationToken),
            ConfigurationRenameKind.ProcessMetadata => await BuildMetadataFieldOperationAsync(entityId, name, cancellationToken),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
        };
    }

    /// <summary>
    /// A null tagId renames the device, and a value renames that tag of the device. When
    /// knownDevices is given, it is used as the inventory instead of a repository read.
    /// </summary>
    private async Task<RenameOperation> BuildDeviceOperationAsync(
        Guid deviceId,
        string requestedName,
        Guid? tagId,
        CancellationToken cancellationToken,
        IReadOnlyList<Device>? knownDevices)
    {
        // The closures hold the state that the lookup predicates and the save callbacks read
        // later, so they outlive this method through the returned operation.
        var idClosure = new DeviceIdClosure();
        idClosure.DeviceId = deviceId;
        idClosure.NewName = requestedName;
        idClosure.Owner = this;

        var closure = new DeviceTagRenameClosure();
        closure.IdClosure = idClosure;

        IReadOnlyList<Device> deviceInventory;
        if (knownDevices is null)
        {
            // The repository comes from a scope created only for this read and disposed when the
            // block ends.
            await using var devicesLoadAsyncScope = scopeFactory.CreateAsyncScope();
            var dataSource = devicesLoadAsyncScope.ServiceProvider.GetRequiredService<IConfigRepository>();
            deviceInventory = await dataSource.GetDevicesAsync(cancellationToken);

            closure.Device = deviceInventory.FirstOrDefault(idClosure.MatchesDeviceId)
                             ?? throw CreateNotFoundException(ConfigurationRenameKind.Device);
        }
        else
        {
            deviceInventory = knownDevices;
            // With a preloaded list the device is taken with First, so a missing id raises First's
            // exception rather than the not-found exception.
            closure.Device = deviceInventory.First(idClosure.IsSameDevice);
        }

        if (tagId.HasValue)
        {
            closure.TagId = tagId.GetValueOrDefault();
            closure.Tag = closure.Device.Tags.FirstOrDefault(closure.IsTargetTag)
                          ?? throw CreateNotFoundException(ConfigurationRenameKind.Tag);
        }
        else
        {
            closure.Tag = null;
        }

        string formerName = closure.Tag?.Name ?? closure.Device.Name;

        var folderPaths = await ListDeviceFolderPathsAsync(closure.Device);

        // Writes to the tag when one was selected and to the device otherwise, so one call serves
        // both rename kinds.
        void ApplyName(string name)
        {
            if (closure.Tag is null)
            {
                closure.Device.Name = name;
            }
            else
            {
                closure.Tag.Name = name;
            }
        }

        // Validation inspects the entity as it would be after the rename, so the new name is
        // applied first.
        ApplyName(idClosure.NewName);
        try
        {
            ValidationRules.ValidateDevice(closure.Device, deviceInventory, folderPaths);
        }
        finally
        {
            // The finally restores the former name even when validation throws, so a rejected name
            // leaves the entity unchanged.
            ApplyName(formerName);
        }

        // This is read after the restore, so it holds the device's current name, which the restore
        // callback writes back.
        closure.FormerDeviceName = closure.Device.Name;
        // A device rename affects every tag of the device, while a tag rename affects only that
        // tag. ToArray copies the list, so later changes to the device's tags don't alter it.
        closure.Tags = closure.Tag is null ? closure.Device.Tags.ToArray() : new[] { closure.Tag };
        // Records each tag's name before any save, keyed by tag id.
        closure.NameById = closure.Tags.ToDictionary(tag => tag.Id, tag => tag.Name);

        // Both projections are computed while the former name is in place.
        string[] formerGatewayKeys = closure.Tags.Select(closure.GatewayKeyOf).ToArray();
        string[] formerConnectorAliases = closure.Tags.Select(closure.ConnectorAliasOf).ToArray();

        // The same projections are recomputed under the new name, and then the former name goes
        // back. For tags A and B with the device renamed from Press1 to Press2, index 0 of each
        // array belongs to A and index 1 to B, computed with Press1 and with Press2 respectively.
        ApplyName(idClosure.NewName);
        string[] updatedGatewayKeys = closure.Tags.Select(closure.GatewayKeyFor).ToArray();
        string[] updatedConnectorAliases = closure.Tags.Select(closure.ConnectorAliasFor).ToArray();
        ApplyName(formerName);

        // The old and new arrays are paired by index, which relies on both Select calls walking
        // Tags in the same order.
        var gatewayReplacements = ZipAddressReplacements(formerGatewayKeys, updatedGatewayKeys);
        var connectorReplacements = ZipAddressReplacements(formerConnectorAliases, updatedConnectorAliases);

        // The last two arguments are the callback that applies the new name and the callback that
        // restores the old names.
        return new RenameOperation(
            formerName,
            idClosure.NewName,
            connectorReplacements,
            gatewayReplacements,
            formerGatewayKeys,
            closure.SaveDeviceNameAsync,
            closure.SaveDeviceTagsAsync);
    }

    /// <summary>
    /// The device id and requested name of one device or tag rename, with the device lookups.
    /// </summary>
    private sealed class DeviceIdClosure
    {
        public Guid DeviceId;
        public string NewName = string.Empty;
        public ConfigurationRenameService Owner = null!;

        /// <summary>
        /// MatchesDeviceId serves the repository lookup and IsSameDevice serves the preloaded
        /// lookup; both compare only the id.
        /// </summary>
        internal bool MatchesDeviceId(Device device) => device.Id == DeviceId;

        internal bool IsSameDevice(Device device) => device.Id == DeviceId;
    }

    /// <summary>
    /// The device (and, for a tag rename, the tag) being renamed, its affected tags with their
    /// former names, the address projections and the save callbacks of the operation.
    /// </summary>
    private sealed class DeviceTagRenameClosure
    {
        public DeviceIdClosure IdClosure = null!;
        public Device Device = null!;
        public Guid TagId;
        public Tag? Tag;
        /// <summary>The device name the rollback writes back.</summary>
        public string FormerDeviceName = string.Empty;
        public Tag[] Tags = [];
        public Dictionary<Guid, string> NameById = new();

        internal bool IsTargetTag(Tag tag) => tag.Id == TagId;

        /// <summary>
        /// The Of and For projections compute the same thing; which name they see depends only on
        /// what ApplyName set when they run.
        /// </summary>
        internal string GatewayKeyOf(Tag tag) => TagAddressing.GatewayKey(Device, tag);

        internal string GatewayKeyFor(Tag tag) => TagAddressing.GatewayKey(Device, tag);

        internal string ConnectorAliasOf(Tag tag) => TagAddressing.Alias(Device, tag);

        internal string ConnectorAliasFor(Tag tag) => TagAddressing.Alias(Device, tag);

        /// <summary>Writes the new name onto the tag, or onto the device for a device rename, and saves the device.</summary>
        internal async Task SaveDeviceNameAsync(CancellationToken cancellationToken)
        {
            if (Tag is null)
            {
                Device.Name = IdClosure.NewName;
            }
            else
            {
                Tag.Name = IdClosure.NewName;
            }

            // Saving goes through the owning service's connectorProvisioning field, reached
            // through the id closure.
            await IdClosure.Owner.connectorProvisioning.SaveDeviceAsync(Device, cancellationToken);
        }

        /// <summary>Restores the device name and the former names of the affected tags, and saves the device.</summary>
        internal async Task SaveDeviceTagsAsync(CancellationToken cancellationToken)
        {
            // The device name and each affected tag name go back to the values recorded while the
            // operation was built, whichever kind was renamed.
            Device.Name = FormerDeviceName;
            foreach (var tag in Tags)
            {
                tag.Name = NameById[tag.Id];
            }

            await IdClosure.Owner.connectorProvisioning.SaveDeviceAsync(Device, cancellationToken);
        }
    }
}
