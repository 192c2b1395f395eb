using System;
using System.Collections.Generic;
using System.Linq;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// What tells one point on a registered file from another: the read key of a tag's href
/// (<see cref="FileTagAddress.ReadKeyOf" />).
/// </summary>
public static class FileDevicePoints
{
    /// <summary>
    /// <paramref name="tag" />'s point key on <paramref name="device" /> — the read key of the href
    /// <see cref="FileTagAddress.BuildHref" /> builds for it.
    /// </summary>
    /// <returns>The tag's point key.</returns>
    public static string Of(Device device, Tag tag)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(tag);
        return FileTagAddress.ReadKeyOf(FileTagAddress.BuildHref(device, tag));
    }

    /// <summary>
    /// The offered tags <paramref name="device" /> has no channel row for yet — the complement of
    /// <see cref="Of" /> over the offered tags and the device's own point keys. A key offered twice
    /// is kept once.
    /// </summary>
    /// <remarks>
    /// The device passes through its stored form first (<see cref="DeviceNode.ToDevice" />). The
    /// surviving tags keep <paramref name="offered" />'s order.
    /// </remarks>
    /// <returns>The unclaimed tags, in <paramref name="offered" /> order.</returns>
    public static IReadOnlyList<Tag> NotYetOn(
        IEnumerable<Tag> offered, DeviceNode device)
    {
        ArgumentNullException.ThrowIfNull(offered);
        ArgumentNullException.ThrowIfNull(device);
        // Keys are built from the stored device form, so offered tags and existing channels are
        // compared under the same href rules.
        var stored = device.ToDevice();
        var onThePage = device.Channels
            .Select(channel => Of(stored, channel.ToTag(device.Id, false)))
            .ToHashSet(StringComparer.Ordinal);
        var unclaimed = new List<Tag>();
        foreach (var tag in offered)
        {
            // HashSet.Add returns false for a key already present, so one test drops tags the
            // device already has and repeats among the offered ones; for two offered tags with one
            // key, the first is kept.
            if (onThePage.Add(Of(stored, tag)))
            {
                unclaimed.Add(tag);
            }
        }

        return unclaimed;
    }
}
