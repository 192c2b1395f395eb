/*
 * Removes or renames a device folder under a driver. Each method normalizes the path and snapshots
 * the affected devices while holding `_treeGate`. It then moves those devices with
 * `RefileAllAsync` outside the lock, carries the folder declaration with `CarryDeclarationAsync`,
 * and reports a localized outcome to `_feed`. If refiling fails, the method reports how far it got
 * and returns false without carrying the declaration.
 */
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;


namespace Lab.Desktop.Application.Presentation.Connector;

public sealed partial class ConnectorWorkspace : ObservableState, IDisposable
{
    public async Task<bool> RemoveFolderAsync(DriverGroupNode driver, string folderPath)
    {
        ArgumentNullException.ThrowIfNull(driver);
        // A path that cannot be normalized returns false without reporting anything.
        if (!DeviceFolderPath.TryNormalize(folderPath, out var folder) || folder is null)
        {
            return false;
        }

        List<DeviceNode> devices;
        // The device list is copied while the gate is held, so the awaited refiling below works on
        // a fixed snapshot rather than the live collection.
        using (_treeGate.EnterScope())
        {
            // `IsSame` matches only devices filed directly in this folder; rename uses `IsWithin`
            // instead and so also picks up subfolders.
            devices = [.. driver.Devices.Where((device) => DeviceFolderPath.IsSame(device.FolderPath, folder))];
        }

        // A null destination takes the devices out of the folder.
        var (connected, references, failure) = await RefileAllAsync(driver, devices, folder, destination: null);
        if (failure is not null)
        {
            // The report gives progress, for example 2 of 5 devices moved before the failure,
            // along with the failure text.
            _feed.Report(_text[devices.Count == 1 ? "Folder_RemoveStoppedOne" : "Folder_RemoveStoppedMany", DeviceFolderPath.Name(folder), connected, devices.Count, failure], isError: true);
            return false;
        }

        // The declaration is carried only after every device has been refiled.
        await CarryDeclarationAsync(driver, folder, destination: null);

        // The message key depends on how many devices were moved: 0, exactly 1, or more.
        _feed.Report(WithReferenceCount(_text[connected switch
        {
            0 => "Folder_Removed",
            1 => "Folder_RemovedOneDevice",
            _ => "Folder_RemovedDevices"
        }, DeviceFolderPath.Name(folder), connected], references));
        return true;
    }

    public async Task<bool> RenameFolderAsync(DriverGroupNode driver, string folderPath, string newName)
    {
        ArgumentNullException.ThrowIfNull(driver);
        if (!DeviceFolderPath.TryNormalize(folderPath, out var folder) || folder is null)
        {
            return false;
        }

        // The new name is combined with the old parent, so a rename never moves the folder to
        // another parent; a failed combine reports the '/' separator message.
        if (!DeviceFolderPath.TryCombine(DeviceFolderPath.Parent(folder), newName, out var renamed) || renamed is null)
        {
            _feed.Report(_text["Folder_NameSeparator", '/']!, isError: true);
            return false;
        }

        // An ordinally identical result is a no-op that still counts as success.
        if (string.Equals(folder, renamed, StringComparison.Ordinal))
        {
            return true;
        }

        string? halted = null;
        var devices = new List<DeviceNode>();

        using (_treeGate.EnterScope())
        {
            // The taken-name check is skipped when `IsSame` treats old and new as the same folder;
            // otherwise any drawn folder at or under the new path blocks the rename.
            if (!DeviceFolderPath.IsSame(folder, renamed) &&
                DrawnFolderPaths(driver, except: null).Any((path) => DeviceFolderPath.IsWithin(path, renamed)))
            {
                halted = _text["Folder_NameTaken", newName.Trim()]!;
            }
            else if (DeviceOwningSegment(driver, DeviceFolderPath.Parent(folder), DeviceFolderPath.Name(renamed)) is { } owner)
            {
                halted = _text["Folder_SegmentTaken", newName.Trim(), TagAddressing.Segment(DeviceFolderPath.Name(renamed)), owner.Name]!;
            }
            else
            {
                // `IsWithin` includes devices in nested subfolders, and all of them are moved to
                // the new path.
                devices = [.. driver.Devices.Where((device) => DeviceFolderPath.IsWithin(device.FolderPath, folder))];
            }
        }

        // Errors are reported after leaving the gate.
        if (halted is not null)
        {
            _feed.Report(halted, isError: true);
            return false;
        }

        var (connected, references, failure) = await RefileAllAsync(driver, devices, folder, renamed);
        if (failure is not null)
        {
            _feed.Report(_text[devices.Count == 1 ? "Folder_RenameStoppedOne" : "Folder_RenameStoppedMany", DeviceFolderPath.Name(folder), connected, devices.Count, failure, renamed], isError: true);
            return false;
        }

        await CarryDeclarationAsync(driver, folder, renamed);

        _feed.Report(WithReferenceCount(_text["Folder_Renamed", DeviceFolderPath.Name(folder), DeviceFolderPath.Name(renamed)], references));
        return true;
    }
}
