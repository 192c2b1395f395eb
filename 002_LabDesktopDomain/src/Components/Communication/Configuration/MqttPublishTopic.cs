using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// The topics the station publishes under: checks for a publish topic, the station's
/// default prefix, and the topic of a tag, a variable or an alarm under a prefix.
/// </summary>
public static class MqttPublishTopic
{
    /// <summary>
    /// The product segment of every station publish topic, named once so
    /// <see cref="DefaultPrefix"/> and any check against it agree.
    /// </summary>
    public const string ProductLevel = "ganterlab";

    /// <summary>The level variables are published under.</summary>
    public const string LogicLevel = "logic";

    /// <summary>The level alarm state changes are published under. See <see cref="LogicLevel"/>.</summary>
    public const string AlarmsLevel = "alarms";

    /// <summary>The level a write command is published under.</summary>
    public const string WriteLevel = "set";

    /// <summary>
    /// Why the station cannot use <paramref name="topic"/> to publish, or <c>null</c>
    /// when it can. <c>null</c> also covers an absent or empty topic — that is
    /// "publishing disabled", not a fault.
    /// </summary>
    public static MqttPublishRefusalReason? Check(string? topic)
    {
        if (string.IsNullOrEmpty(topic)) return null;
        // Control characters are refused in addition to the well-formedness check.
        if (!MqttTopic.IsWellFormed(topic) || topic.Any(char.IsControl))
            return MqttPublishRefusalReason.TopicMalformed;
        if (MqttTopic.HasWildcard(topic)) return MqttPublishRefusalReason.TopicWildcard;
        // Topics starting with '$' are refused for publishing, since brokers reserve them for
        // their own use.
        return topic[0] == '$' ? MqttPublishRefusalReason.TopicReserved : null;
    }

    /// <summary>The prefix a station proposes: the product name, then the station's own.</summary>
    public static string DefaultPrefix(string stationName) => ProductLevel + "/" + Level(stationName);

    /// <summary>
    /// <paramref name="prefix"/> with surrounding whitespace and trailing slashes
    /// taken off, or <c>null</c> when there is nothing left.
    /// </summary>
    public static string? NormalizePrefix(string? prefix)
    {
        // Only trailing slashes are removed; a leading '/' stays and produces an empty first
        // level.
        string trimmed = prefix?.Trim().TrimEnd('/') ?? string.Empty;
        return trimmed.Length == 0 ? null : trimmed;
    }

    /// <summary>A name as one topic level — wildcards and slashes would reshape the hierarchy, so they cannot appear in one.</summary>
    public static string Level(string? name)
    {
        string trimmed = name?.Trim() ?? string.Empty;
        // An empty name becomes "_" so it still takes up a level instead of collapsing into
        // "a//b".
        if (trimmed.Length == 0) return "_";
        var builder = new StringBuilder(trimmed.Length);
        foreach (char ch in trimmed)
            builder.Append(ch is '#' or '+' or '/' || char.IsControl(ch) || char.IsWhiteSpace(ch) ? '_' : ch);
        return builder.ToString();
    }

    /// <summary>The write topic of <paramref name="topic"/>: one <see cref="WriteLevel"/> level on.</summary>
    public static string WriteTopicOf(string topic)
    {
        ArgumentNullException.ThrowIfNull(topic);
        return topic + "/" + WriteLevel;
    }

    /// <summary>The topic of one device's tag: the device, then the tag, under the prefix.</summary>
    public static string ForTag(string? prefix, string deviceName, string tagName)
        => Join(prefix, [Level(deviceName), Level(tagName)]);

    /// <summary>
    /// The topic of one variable: <see cref="LogicLevel"/>, each folder as a level, then
    /// the variable, under the prefix.
    /// </summary>
    public static string ForVariable(string? prefix, IEnumerable<string> folders, string variableName)
        => Join(prefix, [LogicLevel, .. folders.Select(Level), Level(variableName)]);

    /// <summary>As <see cref="ForVariable"/>, under <see cref="AlarmsLevel"/>.</summary>
    public static string ForAlarm(string? prefix, IEnumerable<string> folders, string alarmName)
        => Join(prefix, [AlarmsLevel, .. folders.Select(Level), Level(alarmName)]);

    /// <summary>
    /// The one place a prefix and levels become the topic that is written to the wire;
    /// without a prefix the levels stand at the root.
    /// </summary>
    private static string Join(string? prefix, IReadOnlyList<string> levels)
    {
        string? scope = NormalizePrefix(prefix);
        string suffix = string.Join('/', levels);
        // A prefix of only slashes or whitespace normalises to null, so the levels then start at
        // the root.
        return scope is null ? suffix : scope + "/" + suffix;
    }
}
