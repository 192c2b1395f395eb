/*
 * Adds devices to a driver group, and declares device folders under one, in the connector tree.
 * Both paths check the request first, report any refusal through the feed and return null, and
 * only change in-memory state after the store call succeeds. Device adds go through an async gate
 * one at a time, and touch the tree only under the tree lock, where the name and folder are
 * resolved. After a successful save the node is appended to its driver, serial line and broker,
 * indexes are rebuilt and a change is raised. Folder creation folds the path, checks segment
 * ownership under the same lock, declares the folder and then refreshes the driver's declared
 * folders.
 */
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Primitives;

namespace Lab.Desktop.Application.Presentation.Connector;

public sealed partial class ConnectorWorkspace
{
    // Adds a device to the driver: one add at a time, the store first, then the tree.
    private async Task<DeviceNode?> AddDeviceCoreAsync(
        DriverGroupNode? driver,
        SerialLineNode? serialLine,
        MqttBrokerNode? broker,
        string? desiredName,
        string? folderPath)
    {
        if (driver is null)
        {
            return null;
        }
        if (!_driverAvailability.IsAvailable(driver.Kind))
        {
            _feed.Report(_text["Device_NotAdded", ConnectorDriverText.MissingNotice(_text)], true);
            return null;
        }
        if (driver.Kind == DriverKind.Matter)
        {
            _feed.Report(_text["Device_PairMatterInstead"], true);
            return null;
        }
        // A Modbus RTU driver needs a serial line, and any line that is passed must belong to this
        // driver.
        if ((driver.IsModbusRtu && serialLine is null)
            || (serialLine is not null && !driver.SerialLines.Contains(serialLine)))
        {
            _feed.Report(_text["Device_SelectRtuLine"], true);
            return null;
        }
        if (driver.IsMqtt && (broker is null || !driver.MqttBrokers.Contains(broker)))
        {
            _feed.Report(_text["Device_SelectBroker"], true);
            return null;
        }

        // Without this gate, two concurrent adds could both compute the same unique name before
        // either node reaches the tree, because the lock is released while the save is awaited.
        await _deviceAddGate.WaitAsync();
        try
        {
            string name;
            string? folder = null;
            lock (_treeGate)
            {
                name = UniqueDeviceName(driver, desiredName ?? _text["Device_DefaultName"].Value);
                // Only a device with neither a serial line nor a broker gets a folder, and its
                // normalized path is folded onto the driver's drawn folder paths.
                if (serialLine is null && broker is null && DeviceFolderPath.TryNormalize(folderPath, out folder))
                {
                    folder = DeviceFolderPath.Fold(folder, DrawnFolderPaths(driver, null));
                }
            }

            Device device = new()
            {
                Name = name,
                FolderPath = folder,
                DriverKind = driver.Kind,
                Port = driver.Driver.NewDevicePort,
                Enabled = true,
            };

            using (MarkSelfMutation(new[] { device.Id }))
            {
                if (serialLine is not null && driver.IsGenericSerialTcp)
                {
                    device.GenericTransport = GenericTransport.SerialLine;
                    device.SerialLineId = serialLine.Id;
                    device.SerialLine = serialLine.ToDomain();
                }
                else if (serialLine is not null && driver.IsScpi)
                {
                    device.ScpiTransport = ScpiTransport.SerialLine;
                    device.SerialLineId = serialLine.Id;
                    device.SerialLine = serialLine.ToDomain();
                }
                else if (serialLine is not null && driver.IsOmron)
                {
                    // Omron host-link units run from 0 to 31 and the lowest free one is taken. The
                    // result is nullable so that unit 0 is not mistaken for "none free"; for
                    // example, with units 0 and 1 in use, unit 2 is chosen.
                    HashSet<byte> usedUnits = serialLine.Devices.Select(existing => existing.UnitId).ToHashSet();
                    int? freeUnit = Enumerable.Range(0, 32)
                        .Where(unit => !usedUnits.Contains((byte)unit))
                        .Select(unit => (int?)unit)
                        .FirstOrDefault();
                    if (freeUnit is null)
                    {
                        _feed.Report(_text["Device_LineFull", serialLine.Name], true);
                        return null;
                    }
                    device.FinsTransport = FinsTransport.HostLink;
                    device.UnitId = (byte)freeUnit.Value;
                    device.SerialLineId = serialLine.Id;
                    device.SerialLine = serialLine.ToDomain();
                }
                else if (serialLine is not null)
                {
                    // Here units run from 1 to 247, so FirstOrDefault returns 0 only when every
                    // unit is taken. For example, a line whose devices use units 1 and 3 gives the
                    // new device unit 2.
                    HashSet<byte> usedUnits = serialLine.Devices.Select(existing => existing.UnitId).ToHashSet();
                    int freeUnit = Enumerable.Range(1, 247).FirstOrDefault(unit => !usedUnits.Contains((byte)unit));
                    if (freeUnit == 0)
                    {
                        _feed.Report(_text["Device_LineFull", serialLine.Name], true);
                        return null;
                    }
                    device.UnitId = (byte)freeUnit;
                    device.SerialLineId = serialLine.Id;
                    device.SerialLine = serialLine.ToDomain();
                }
                if (broker is not null)
                {
                    device.MqttBrokerId = broker.Id;
                    device.MqttBroker = broker.ToDeviceContext();
                }

                // The device is saved before the tree changes. If the save fails, the device is
                // dropped and the tree is left untouched.
                try
                {
                    await _provisioning.SaveDeviceAsync(device, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    _feed.Report(_text["Device_NotAdded", WriteRefusalText(ex)], true);
                    return null;
                }

                DeviceNode node;
                lock (_treeGate)
                {
                    node = new DeviceNode(device);
                    // The device lists are replaced with new arrays holding the old entries plus
                    // the node, rather than being changed in place.
                    driver.SetDevices([.. driver.Devices, node]);
                    if (serialLine is not null)
                    {
                        serialLine.SetDevices([.. serialLine.Devices, node]);
                    }
                    if (broker is not null)
                    {
                        broker.SetDevices([.. broker.Devices, node]);
                    }
                    driver.RecalculateHealth();
                    RebuildPollIndex();
                    RebuildTreeNodes();
                }
                // The change is raised after the tree lock has been released.
                Raise();
                return node;
            }
        }
        finally
        {
            // Releasing the gate in finally frees it on every early return and on every exception.
            _deviceAddGate.Release();
        }
    }

    // Declares a device folder under the driver; the path is folded onto the drawn folders and refused when a device already owns the segment.
    internal async Task<string?> CreateTagFolderAsync(DriverGroupNode driver, string path)
    {
        ArgumentNullException.ThrowIfNull(driver);
        // Modbus RTU drivers take no folders, and this returns null without reporting anything.
        if (driver.IsModbusRtu)
        {
            return null;
        }
        // Any path that cannot be normalized is reported with the too-deep message.
        if (!DeviceFolderPath.TryNormalize(path, out string? normalized) || normalized is null)
        {
            _feed.Report(_text["Folder_NameTooDeep"], true);
            return null;
        }

        string? refusal = null;
        lock (_treeGate)
        {
            // When Fold yields null, the normalized path is kept as it is.
            normalized = DeviceFolderPath.Fold(normalized, DrawnFolderPaths(driver, null)) ?? normalized;
            // The refusal text is built inside the lock but reported only after the lock is left.
            DeviceNode? owner = DeviceOwningSegment(driver, DeviceFolderPath.Parent(normalized), DeviceFolderPath.Name(normalized));
            if (owner is not null)
            {
                refusal = _text["Folder_SegmentTaken", DeviceFolderPath.Name(normalized), TagAddressing.Segment(DeviceFolderPath.Name(normalized)), owner.Name];
            }
        }
        if (refusal is not null)
        {
            _feed.Report(refusal, true);
            return null;
        }

        string? created;
        try
        {
            // The folder is declared in the connector-devices area, scoped to this driver, and the
            // path the register returns is what the caller receives.
            created = await _folderRegister.DeclareAsync(DeclaredFolderArea.ConnectorDevices, ScopeOf(driver), normalized, default);
        }
        catch (Exception ex)
        {
            _feed.Report(_text["Folder_NotCreated", RefusalText(ex)], true);
            return null;
        }
        // The driver's declared folders are refreshed only after the declaration succeeds.
        await RefreshDeclaredFoldersAsync(driver);
        return created;
    }
}
