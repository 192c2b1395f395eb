namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// Names in the Sparkplug metric tree. Levels are separated by '/', so a
/// '/' inside a name is replaced, and the ids that become topic levels
/// drop the topic wildcards as well.
/// </summary>
public static class SparkplugPublishName
{
    /// <summary>The group used when no group id is stored.</summary>
    public const string DefaultGroupId = "FentatiaLab";

    /// <summary>The level Logic variables are published under.</summary>
    public const string LogicFolder = "Logic";

    /// <summary>The level alarms are published under; each alarm is a
    /// level of its own holding the members in <see cref="AlarmMembers"/>.</summary>
    public const string AlarmsFolder = "Alarms";
    public const string AlarmActive = "Active";
    public const string AlarmAcked = "Acked";
    public const string AlarmState = "State";
    public const string AlarmPriority = "Priority";
    public const string AlarmMessage = "Message";

    /// <summary>The stored group id if <paramref name="storedGroupId"/>
    /// is not empty, otherwise <see cref="DefaultGroupId"/>.</summary>
    public static string GroupIdOf(string? storedGroupId) =>
        NormalizeGroupId(storedGroupId) ?? DefaultGroupId;

    /// <summary>Trimmed, or null for empty / whitespace.</summary>
    public static string? NormalizeGroupId(string? groupId)
    {
        string text = groupId?.Trim() ?? string.Empty;
        return text.Length == 0 ? null : text;
    }

    /// <summary>
    /// True when no group id is given, or when the given one is a valid
    /// Sparkplug id without control characters.
    /// </summary>
    public static bool IsValidGroupId(string? groupId)
    {
        // Whitespace-only counts as no group id, so it is valid and falls back to DefaultGroupId.
        string? clean = NormalizeGroupId(groupId);
        return clean is null || (MqttTopic.IsSparkplugId(clean) &&
            clean.All(character => !char.IsControl(character)));
    }

    /// <summary>One topic level: '+', '/', '#' and control characters are
    /// replaced.</summary>
    public static string Id(string name) =>
        Replace(name, character => character is '+' or '/' or '#' || char.IsControl(character));

    /// <summary>
    /// Station and device names become single topic levels and follow the same replacement as Id.
    /// </summary>
    public static string EdgeNodeId(string stationName) => Id(stationName);

    public static string DeviceId(string deviceName) => Id(deviceName);

    /// <summary>One level of a metric name: '/' would open a level of its
    /// own, so it is replaced, as are control characters.</summary>
    public static string Level(string name) =>
        Replace(name, character => character == '/' || char.IsControl(character));

    /// <summary>
    /// A tag name is one level, so "A/B" becomes "A_B" rather than two levels.
    /// </summary>
    public static string ForTag(string tagName) => Level(tagName);

    /// <summary>
    /// The metric name of a variable, e.g. <c>Logic/Motors/Pump/Running</c>.
    /// </summary>
    public static string ForVariable(IEnumerable<string> folders, string variableName) =>
        Join(LogicFolder, folders, variableName);

    /// <summary>
    /// The level an alarm is published under, e.g.
    /// <c>Alarms/Motors/Pump/OverCurrent</c>; its members are added with
    /// <see cref="AlarmMember"/>.
    /// </summary>
    public static string ForAlarm(IEnumerable<string> folders, string alarmName) =>
        Join(AlarmsFolder, folders, alarmName);

    /// <summary>One member of an alarm under the level
    /// <see cref="ForAlarm"/> returned.</summary>
    public static string AlarmMember(string alarmFolder, string member) =>
        $"{alarmFolder}/{member}";

    /// <summary>
    /// The members each alarm is published as.
    /// </summary>
    public static IReadOnlyList<string> AlarmMembers { get; } =
        [AlarmActive, AlarmAcked, AlarmState, AlarmPriority, AlarmMessage];

    /// <summary>
    /// The root, each folder as a level and the name, joined by '/'.
    /// </summary>
    private static string Join(string root, IEnumerable<string> folders, string name)
    {
        ArgumentNullException.ThrowIfNull(folders);
        // Folders and the name are escaped one by one and the root is not, so a folder "Pump/1"
        // stays one level "Pump_1".
        string[] fragments = [root, .. folders.Select(Level), Level(name)];
        return string.Join('/', fragments);
    }

    // Replaced characters become '_'; an empty name becomes '_' too, since a
    // metric path with an empty segment is never delivered.
    private static string Replace(string? name, Func<char, bool> replaced)
    {
        // Text is trimmed first, so leading and trailing spaces are dropped from every level and
        // id.
        string text = name?.Trim() ?? string.Empty;
        if (text.Length == 0)
        {
            return "_";
        }

        var builder = new System.Text.StringBuilder(text.Length);
        foreach (char character in text)
        {
            builder.Append(replaced(character) ? '_' : character);
        }

        return builder.ToString();
    }
}
