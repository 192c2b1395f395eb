using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Pairing;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration;

namespace Lab.Desktop.Application.Presentation.Connector;
    public sealed partial class ConnectorWorkspace : ObservableState, IDisposable
    {
        private async Task<DeviceNode?> PairMatterDeviceAsync(DriverGroupNode driver,
            MatterPairingRequest request, string desiredName, string? folderPath,
            IProgress<MatterPairingProgress> progress, CancellationToken cancellationToken)
        {
            MatterPairingResult result = await _matterPairing
                .PairAsync(request, progress, cancellationToken)
                .ConfigureAwait(false);
            // A node id of zero means commissioning did not finish, so no device is created.
            if (result.NodeId == 0UL)
            {
                throw new MatterPairingException(MatterPairingFailure.Unexpected);
            }

            // The name is made unique under the driver, and the folder is folded onto
            // the folders already drawn there.
            string? filed = null;
            string unique;
            lock (_treeGate)
            {
                unique = UniqueDeviceName(driver, desiredName);
                if (DeviceFolderPath.TryNormalize(folderPath, out filed))
                {
                    filed = DeviceFolderPath.Fold(filed, DrawnFolderPaths(driver));
                }
            }

            var endpoint = MatterCommissionedEndpoint.Create(result.NodeId);
            var device = new Device
            {
                Name = unique,
                FolderPath = filed,
                DriverKind = DriverKind.Matter,
                Identifier = endpoint.Identifier,
                ServerId = endpoint.ServerId,
                ResourcePath = endpoint.ResourcePath,
                MatterNetworkName = request.Network.Name,
                Enabled = true,
            };
            using SelfMutationScope _ = MarkSelfMutation(device.Id);
            try
            {
                // CancellationToken.None is used because once the pairing has succeeded, the save
                // should not be cut short by the caller's token.
                await _provisioning.SaveDeviceAsync(device, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (EngineeringLockedException error)
            {
                // The node id is shown as 16 hex digits. For example, 0x1A is shown as
                // 000000000000001A, so the engineer can find the already paired node.
                _feed.Report(_text["Matter_PairedButNotAdded", result.NodeId.ToString("X16"),
                        WriteRefusalText(error)], isError: true);
                // The device is commissioned but not stored. Returning null tells the caller
                // nothing was added to the tree.
                return null;
            }
            catch (Exception)
            {
                _feed.Report(_text["Matter_PairedButAddFailed", result.NodeId.ToString("X16")],
                    isError: true);
                return null;
            }

            var node = new DeviceNode(device);
            lock (_treeGate)
            {
                // A new list rather than appending in place, so the group publishes
                // a list of its own.
                driver.SetDevices([.. driver.Devices, node]);
                // Health, the poll index and the tree nodes are rebuilt under the same lock as the
                // list change, so readers never see the new device in one and not the others.
                driver.RecalculateHealth();
                RebuildPollIndex();
                RebuildTreeNodes();
            }

            Raise();
            return node;
        }

        /// <summary>
        ///     Writes the form back to the MQTT broker it was opened for. Returns whether
        ///     that happened.
        /// </summary>
        private async Task<bool> SaveMqttBrokerAsync(MqttBrokerNode broker, long generation)
        {
            // The node becomes a domain value once, here, and only that value
            // reaches the provisioning service.
            using SelfMutationScope _ = MarkSelfMutation(broker.Id);
            var scratch = broker.ToDomain();
            try
            {
                // CancellationToken.None is used, so a save that has started always runs to an
                // outcome.
                await _provisioning.SaveMqttBrokerAsync(scratch, CancellationToken.None);
            }
            catch (Exception error)
            {
                _feed.ReportRefusal(_text["Broker_EditNotSaved", WriteRefusalText(error)], broker.Id);
                // Taken back from the store rather than presumed; the generation is
                // handed along with it.
                if (await ReloadMqttBrokerAsync(broker, generation).ConfigureAwait(false))
                {
                    Raise();
                }
                return false;
            }

            lock (_treeGate)
            {
                broker.AcceptStored(scratch);
                // Device health depends on the broker's settings, so every device under the broker
                // is recalculated.
                foreach (DeviceNode device in broker.Devices)
                {
                    device.RecalculateHealth();
                }
                RebuildPollIndex();
                FindDriverOf(broker)?.RecalculateHealth();
            }
            // The refusal is withdrawn only after a successful save, so the last error stays
            // visible until then.
            _feed.Withdraw(broker.Id);
            Raise();
            return true;
        }

        private async Task<bool> SaveSerialLineAsync(SerialLineNode line, long generation)
        {
            using SelfMutationScope _ = MarkSelfMutation(line.Id);
            // The node becomes a domain value once, here, and only that value
            // reaches the provisioning service.
            var scratch = line.ToDomain();
            try
            {
                await _provisioning.SaveSerialLineAsync(scratch, CancellationToken.None);
            }
            catch (Exception error)
            {
                _feed.ReportRefusal(_text["Line_EditNotSaved", WriteRefusalText(error)], line.Id);
                // Taken back from the store rather than presumed, as for the MQTT broker
                // above.
                if (await ReloadSerialLineAsync(line, generation).ConfigureAwait(false))
                {
                    Raise();
                }
                return false;
            }

            lock (_treeGate)
            {
                // The line takes the saved value, as the broker does above.
                line.AcceptStored(scratch);
                RebuildPollIndex();
                FindDriverOf(line)?.RecalculateHealth();
            }
            _feed.Withdraw(line.Id);
            Raise();
            return true;
        }

        /// <summary>
        ///     Files a device under the folder the engineer asked for. Returns how many
        ///     were moved, 0 when the device already sits there, or null when the move
        ///     was refused.
        /// </summary>
        internal async Task<int?> RefileDeviceAsync(DeviceNode device, string? folderPath)
        {
            ArgumentNullException.ThrowIfNull(device);
            if (RefuseRemovedDevice(device))
            {
                return null;
            }
            if (!DeviceFolderPath.TryNormalize(folderPath, out string? filed))
            {
                _feed.Report(_text["Device_FolderTooDeep"], isError: true);
                return null;
            }
            lock (_treeGate)
            {
                DriverGroupNode? offered = FindDriverOf(device);
                if (offered is not null)
                {
                    // The device being moved is left out of the drawn folders, so its current
                    // folder does not count toward folding.
                    filed = DeviceFolderPath.Fold(filed, DrawnFolderPaths(offered, except: device));
                }
            }
            // A null folder and an empty folder both mean the top level here. So moving from null
            // to empty counts as no move and returns 0.
            if (string.Equals(device.FolderPath ?? string.Empty, filed ?? string.Empty, StringComparison.Ordinal))
            {
                return 0;
            }

            using SelfMutationScope _ = MarkSelfMutation(device.Id);
            // The device itself must save before its folder changes. If that save fails, the tree
            // is not touched.
            if (!await PersistDeviceAsync(device))
            {
                _feed.Report(_text["Device_MoveNotSaved", device.Name, device.ValidationHint(_text)],
                    isError: true);
                return null;
            }
            int moved;
            try
            {
                moved = await _renames.RefileDeviceAsync(device.Id, filed);
            }
            catch (Exception error)
            {
                _feed.Report(_text["Device_NotMoved", WriteRefusalText(error)], isError: true);
                return null;
            }
            ConnectorTreeSnapshot before;
            lock (_treeGate)
            {
                // The snapshot is taken before the device moves, so RaiseTreeChanged can compare
                // the old tree against the new one.
                before = ConnectorTreeSnapshot.Of(_groups);
                device.FileUnder(filed);
                DriverGroupNode? offered = FindDriverOf(device);
                if (offered is not null)
                {
                    // The same list re-published, so whatever is bound to it re-reads
                    // its rows.
                    offered.SetDevices(offered.Devices);
                    offered.RecalculateHealth();
                }
                RebuildPollIndex();
                RebuildTreeNodes();
            }
            RaiseTreeChanged(before);
            return moved;
        }
    }
