using System.Collections.Concurrent;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The Birth/Death sequence counter: one running count per broker/group/node, and — this is why it
/// lives apart from anything that holds a session — one that carries on across the disconnects and
/// restarts the edge node is entitled to have, rather than starting at 0 again for every session.
/// </summary>
internal static class SparkplugBirthDeathSequences
{
    /// <summary>The sequence number rolls over to 0 after 255.</summary>
    private const int Count = 256;

    /// <summary>
    /// The value stored is the last number handed out, not the next one, which is why the first
    /// Next stores and returns 0.
    /// </summary>
    private static readonly ConcurrentDictionary<(Guid BrokerId, string GroupId, string EdgeNodeId), int> Last = new();

    /// <summary>The next sequence number for this edge node, starting at 0.</summary>
    public static long Next(Guid brokerId, string groupId, string edgeNodeId) =>
        Last.AddOrUpdate((brokerId, groupId, edgeNodeId), 0, (_, last) => (last + 1) % Count);

    /// <summary>
    /// Takes back the number <see cref="Next"/> handed out, when nothing was ever sent on it, so the
    /// counter stands at the number before it again. Only if it still holds that number — a later
    /// <see cref="Next"/> may have overtaken it, and then it stands.
    /// </summary>
    public static void Return(Guid brokerId, string groupId, string edgeNodeId, long sequence)
    {
        // Return moves the counter back one step, but only while the counter still equals the
        // returned number. Returning 0 puts it back to 255, since (0 + 256 - 1) % 256 = 255.
        Last.TryUpdate((brokerId, groupId, edgeNodeId), (int)((sequence + Count - 1) % Count), (int)sequence);
    }
}
