using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// The points of an SNMP device, compared by the numeric OID their address names, so the
/// suggestion list and the channel-edit form agree on which point is which.
/// </summary>
public static class SnmpDevicePoints
{
    /// <summary>
    /// The numeric dotted OID the address is written under, or null for an address that is not
    /// an OID at all.
    /// </summary>
    public static string? Of(Tag tag)
    {
        ArgumentNullException.ThrowIfNull(tag);
        return SnmpOid.TryParse(tag.Address, out var oid) ? oid.Numeric : null;
    }

    public static string? Of(ChannelNode channel)
    {
        ArgumentNullException.ThrowIfNull(channel);
        return SnmpOid.TryParse(channel.Address, out var oid) ? oid.Numeric : null;
    }

    /// <summary>
    /// <paramref name="offered"/> minus every tag whose OID is already configured on the device
    /// or repeats an earlier offered one. A tag with no parseable OID is left out.
    /// </summary>
    public static IReadOnlyList<Tag> NotYetOn(
        IEnumerable<Tag> offered, IEnumerable<ChannelNode> configured)
    {
        ArgumentNullException.ThrowIfNull(offered);
        ArgumentNullException.ThrowIfNull(configured);
        // Channels whose address is no OID are dropped here, so they never block an offered tag.
        var onDevice = configured.Select(Of).OfType<string>().ToHashSet(StringComparer.Ordinal);
        var kept = new List<Tag>();
        foreach (var tag in offered)
        {
            var point = Of(tag);
            // Add returns false for an OID already present, which drops both points on the device
            // and repeats among the offered; the first offered tag with an OID wins.
            if (point is not null && onDevice.Add(point))
            {
                kept.Add(tag);
            }
        }

        // Offered order is kept, with only the rejected tags removed.
        return kept;
    }
}
