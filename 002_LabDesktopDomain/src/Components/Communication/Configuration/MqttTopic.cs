using System.Text;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// The rules of an MQTT topic name and a topic filter — deterministic value
/// semantics with no framework dependency, weighed before the broker is ever
/// spoken to.
/// </summary>
/// <remarks>
/// <para>
/// A topic name (<see cref="IsTopicName"/>) is what a measurement is
/// published under: at least one character, never the NUL escape, at most
/// 65 535 encoded bytes, and carrying neither wildcard. A topic
/// filter (<see cref="IsTopicFilter"/>) is what a tag subscribes with: the
/// same well-formedness, a <c>+</c> only ever standing alone as a whole
/// level, and a <c>#</c> only that way round and only as the very last level.
/// </para>
/// <para>
/// The separator of an MQTT topic is <c>/</c>; a leading <c>/</c> names an
/// empty first level, which is a topic of its own.
/// </para>
/// </remarks>
public static class MqttTopic
{
    /// <summary>The most bytes one topic may encode to.</summary>
    public const int MaximumBytes = 65_535;

    /// <summary>The first level of a Sparkplug B topic — the specification's own namespace.</summary>
    public const string SparkplugNamespace = "spBv1.0";

    /// <summary>The character that stands for any one level, exactly.</summary>
    public const char SingleLevelWildcard = '+';

    /// <summary>The character that stands for the current level and all its descendants.</summary>
    public const char MultiLevelWildcard = '#';

    // ── Reading a topic ───────────────────────────────────────────────────

    /// <summary>Whether <paramref name="topic"/> names a wildcard — a filter, not a name.</summary>
    /// <exception cref="System.ArgumentNullException"><paramref name="topic"/> is <see langword="null"/>.</exception>
    public static bool HasWildcard(string topic)
    {
        System.ArgumentNullException.ThrowIfNull(topic);

        return
            topic.IndexOf(SingleLevelWildcard) >= 0 ||
            topic.IndexOf(MultiLevelWildcard) >= 0;
    }

    /// <summary>
    /// Whether <paramref name="topic"/> is a topic fit for the wire: not
    /// empty, not the NUL escape, well-formed UTF-16 that encodes within
    /// <see cref="MaximumBytes"/> bytes of UTF-8.
    /// </summary>
    public static bool IsWellFormed(string topic)
    {
        // Null and empty both fail here rather than throw, so a caller can test any text off the
        // wire without guarding first.
        if (string.IsNullOrEmpty(topic) || topic.IndexOf('\0') >= 0)
        {
            return false;
        }

        for (var index = 0; index < topic.Length; index++)
        {
            var character = topic[index];

            // A surrogate must come as a high then a low half; a lone half has no UTF-8 encoding
            // and would not count bytes faithfully.
            if (char.IsHighSurrogate(character))
            {
                if (index + 1 >= topic.Length || !char.IsLowSurrogate(topic[index + 1]))
                {
                    return false;
                }

                // The low half was just checked, so the loop skips it rather than seeing it again
                // as a stray low surrogate.
                index++;
            }
            else if (char.IsLowSurrogate(character))
            {
                return false;
            }
        }

        // The byte count, not the character count, is what the limit bounds: a topic of 30 000
        // three-byte characters is 90 000 bytes and fails.
        return Encoding.UTF8.GetByteCount(topic) <= MaximumBytes;
    }

    /// <summary>Whether <paramref name="topic"/> is a well-formed topic with no wildcard in it.</summary>
    public static bool IsTopicName(string topic)
    {
        return IsWellFormed(topic) && !HasWildcard(topic);
    }

    /// <summary>
    /// Whether <paramref name="filter"/> is a well-formed MQTT topic filter:
    /// a <c>+</c> occupies a whole level, a <c>#</c> a whole level that is
    /// the last one.
    /// </summary>
    public static bool IsTopicFilter(string filter)
    {
        if (!IsWellFormed(filter))
        {
            return false;
        }

        // Split keeps empty levels, so "a//b" has three levels and a leading "/" gives an empty
        // first one, each checked like any other.
        var levels = filter.Split('/');

        for (var index = 0; index < levels.Length; index++)
        {
            var level = levels[index];

            // "#" must be the whole level and the last one: "a/#" passes, "a/#/b" and "a/b#" fail.
            if (level.IndexOf(MultiLevelWildcard) >= 0 &&
                (level.Length != 1 || index != levels.Length - 1))
            {
                return false;
            }

            if (level.IndexOf(SingleLevelWildcard) >= 0 && level.Length != 1)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Whether the filter <paramref name="filter"/> subscribes to the topic
    /// <paramref name="topic"/> — the wildcards' own matching, which is what a
    /// broker applies. A topic that begins with <c>$</c> is answered by no
    /// filter that begins with a wildcard.
    /// </summary>
    /// <exception cref="System.ArgumentNullException">
    /// <paramref name="filter"/> or <paramref name="topic"/> is
    /// <see langword="null"/>.
    /// </exception>
    public static bool Matches(string filter, string topic)
    {
        System.ArgumentNullException.ThrowIfNull(filter);
        System.ArgumentNullException.ThrowIfNull(topic);

        // A topic under "$" is heard only by a filter that spells its first level out; "#" or
        // "+/..." never reaches it.
        if (topic.StartsWith('$') && filter.Length > 0 &&
            (filter[0] == SingleLevelWildcard || filter[0] == MultiLevelWildcard))
        {
            return false;
        }

        var filterLevels = filter.Split('/');
        var topicLevels = topic.Split('/');

        for (var index = 0; index < filterLevels.Length; index++)
        {
            var level = filterLevels[index];

            // "#" also matches the parent level itself: "a/#" matches "a", since the check comes
            // before the topic runs out of levels.
            if (level.Length == 1 && level[0] == MultiLevelWildcard)
            {
                return true;
            }

            // The filter still has levels the topic lacks, and none of them is "#", so the topic
            // is too short.
            if (index >= topicLevels.Length)
            {
                return false;
            }

            if (level.Length == 1 && level[0] == SingleLevelWildcard)
            {
                continue;
            }

            // Levels compare ordinally; topics are case-sensitive.
            if (!string.Equals(level, topicLevels[index], StringComparison.Ordinal))
            {
                return false;
            }
        }

        // Every filter level matched, so only a topic with extra levels is left to reject: "a/+"
        // does not match "a/b/c".
        return filterLevels.Length == topicLevels.Length;
    }

    /// <summary>
    /// Whether <paramref name="id"/> is one level a Sparkplug topic can carry — a
    /// topic name with no separator in it.
    /// </summary>
    public static bool IsSparkplugId(string id)
    {
        // One level of a Sparkplug topic, so a "/" would split it into two; wildcards are refused
        // through IsTopicName.
        return IsTopicName(id) && id.IndexOf('/') < 0;
    }

    // ── Building a Sparkplug topic ────────────────────────────────────────

    /// <summary>
    /// A topic of the Sparkplug namespace — <c>spBv1.0/{group}/{type}/{edge
    /// node}</c>, with <c>/{device}</c> appended when one is named. The
    /// segments are taken as given.
    /// </summary>
    public static string Sparkplug(
        string groupId,
        string messageType,
        string edgeNodeId,
        string deviceId = null)
    {
        // A null or empty device leaves the topic at four levels; no segment is checked here, so
        // callers validate with IsSparkplugId first.
        return string.IsNullOrEmpty(deviceId)
            ? $"{SparkplugNamespace}/{groupId}/{messageType}/{edgeNodeId}"
            : $"{SparkplugNamespace}/{groupId}/{messageType}/{edgeNodeId}/{deviceId}";
    }

    /// <summary>
    /// The filter that hears every topic one edge node produces in a group,
    /// its devices' topics included, whatever the message type.
    /// </summary>
    public static string SparkplugEdgeNodeFilter(string groupId, string edgeNodeId)
    {
        // "+" stands for the message type level and "#" covers both the node's own topics and its
        // device level.
        return $"{SparkplugNamespace}/{groupId}/{SingleLevelWildcard}/{edgeNodeId}/{MultiLevelWildcard}";
    }

    /// <summary>The filter that watches a Sparkplug broker's whole conversation.</summary>
    public static string SparkplugAllFilter => $"{SparkplugNamespace}/{MultiLevelWildcard}";
}
