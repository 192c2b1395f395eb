/*
 * Computes comparable database read keys for a device's tags through `DatabaseTagAddress`, and
 * filters offered tags down to those whose key the device does not already carry.
 */
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;

namespace Lab.Desktop.Application.Presentation.Connector;
public static class DatabaseDevicePoints
{
    public static string Of(Device device, Tag tag)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(tag);

        return DatabaseTagAddress.ReadKeyOf(DatabaseTagAddress.BuildHref(device, tag));
    }

    public static IReadOnlyList<Tag> NotYetOn(IEnumerable<Tag> offered, DeviceNode device)
    {
        ArgumentNullException.ThrowIfNull(offered);
        ArgumentNullException.ThrowIfNull(device);

        // A single stored `Device` is built once and reused to compute keys for both existing
        // channels and offered tags.
        var stored = device.ToDevice();
        var onDevice = device.Channels
            .Select((channel) => Of(stored, channel.ToTag(device.Id, false)))
            .ToHashSet(StringComparer.Ordinal);

        var added = new List<Tag>();
        foreach (var tag in offered)
        {
            // `HashSet.Add` returns false for a key already present, so both existing tags and
            // repeats within `offered` are dropped; the first occurrence wins and input order is
            // kept.
            if (onDevice.Add(Of(stored, tag)))
            {
                added.Add(tag);
            }
        }
        return added;
    }
}
