using System.Linq;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Presentation.Connector
{
    /// <summary>
    /// What it takes to talk to one station as its equipment reports: the server, the station's
    /// identity, the station file and whether it has connected.
    /// </summary>
    public sealed record InboundEquipmentPreparation(InboundEquipmentServer Server, string Identity, string StationFile, bool HasConnected)
    {
        /// <summary>
        /// What the equipment calls itself, when it is known.
        /// </summary>
        public string? StationName { get; init; }

        /// <summary>
        /// True when the station file was changed.
        /// </summary>
        public bool StationFileChanged { get; init; }
    }

    /// <summary>
    /// Matches the points a device offers against the configured channels, and picks free names for new ones.
    /// </summary>
    public static class MatterDevicePoints
    {
        /// <summary>
        /// The endpoint, cluster and attribute a tag reads, or null when it has no cluster.
        /// </summary>
        public static (int Endpoint, int Cluster, int Attribute)? Of(Lab.Desktop.Domain.Components.Communication.Entities.Tag tag)
        {
            // A tag without a cluster has no address to match on, so it can never be counted as
            // already configured or as missing.
            System.ArgumentNullException.ThrowIfNull(tag);
            if (tag.MatterCluster is not uint cluster) return null;
            return (Lab.Desktop.Domain.Components.Communication.Configuration.TagSourceAddress.MatterEndpoint(tag.MatterEndpoint),
                    (int)cluster,
                    Lab.Desktop.Domain.Components.Communication.Configuration.TagSourceAddress.MatterAttribute(tag.MatterAttribute));
        }

        /// <summary>
        /// The same address for a configured channel, or null when it has no cluster.
        /// </summary>
        public static (int Endpoint, int Cluster, int Attribute)? Of(ChannelNode channel)
        {
            System.ArgumentNullException.ThrowIfNull(channel);
            if (channel.MatterCluster is not int cluster) return null;
            return (Lab.Desktop.Domain.Components.Communication.Configuration.TagSourceAddress.MatterEndpoint(channel.MatterEndpoint),
                    (int)cluster,
                    Lab.Desktop.Domain.Components.Communication.Configuration.TagSourceAddress.MatterAttribute(channel.MatterAttribute));
        }

        /// <summary>
        /// Offered tags whose address no configured channel reads yet, each address once.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<Lab.Desktop.Domain.Components.Communication.Entities.Tag> NotYetOn(
            System.Collections.Generic.IEnumerable<Lab.Desktop.Domain.Components.Communication.Entities.Tag> offered,
            System.Collections.Generic.IEnumerable<ChannelNode> configured)
        {
            System.ArgumentNullException.ThrowIfNull(offered);
            System.ArgumentNullException.ThrowIfNull(configured);
            // Channels without a cluster drop out here, so they never block an offered tag.
            var bridged = configured
                .Select(Of)
                .OfType<(int Endpoint, int Cluster, int Attribute)>()
                .ToHashSet();
            var missing = new System.Collections.Generic.List<Lab.Desktop.Domain.Components.Communication.Entities.Tag>();
            foreach (var point in offered)
            {
                // Adding to the same set that holds the configured addresses makes the first
                // offered tag with an address win; a later duplicate finds it already present and
                // is skipped. Tags without a cluster are never returned.
                if (Of(point) is { } address && bridged.Add(address)) missing.Add(point);
            }
            return missing;
        }

        /// <summary>
        /// <paramref name="desired"/> if neither it nor its segment form is in <paramref name="taken"/>,
        /// otherwise the first <c>"name (2)"</c>, <c>"(3)"</c>... that is free. The chosen name and its
        /// segment key are added to <paramref name="taken"/>.
        /// </summary>
        internal static string FreeName(string desired, System.Collections.Generic.ISet<string> taken)
        {
            System.ArgumentNullException.ThrowIfNull(taken);
            // A name counts as taken when either its exact form or its segment form is present, so
            // "Temp A" and another name that segments the same way cannot both be picked.
            bool IsTaken(string candidate) => taken.Contains(candidate) || taken.Contains(SegmentKey(candidate));
            var name = desired;
            var copy = 2;
            while (IsTaken(name)) name = $"{desired} ({copy++})";
            // Both forms are recorded so that later calls with the same set see this name as
            // taken.
            taken.Add(name);
            taken.Add(SegmentKey(name));
            return name;
        }

        /// <summary>
        /// Every configured channel name, as written and by its segment key, ignoring case.
        /// </summary>
        internal static System.Collections.Generic.HashSet<string> TakenNames(System.Collections.Generic.IEnumerable<ChannelNode> configured)
        {
            // Matching ignores case, so "Pump" and "pump" clash; a set passed to FreeName from
            // here keeps that rule.
            var taken = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var channel in configured)
            {
                // A channel without a name reserves the empty name and its segment form.
                var name = channel.Name ?? string.Empty;
                taken.Add(name);
                taken.Add(SegmentKey(name));
            }
            return taken;
        }

        /// <summary>
        /// A marked key for a name's segment form, so that it cannot collide with a plain name in the same set.
        /// </summary>
        private static string SegmentKey(string name) => "\u0001" + Lab.Desktop.Domain.Components.Communication.Configuration.TagAddressing.Segment(name);
    }
}
