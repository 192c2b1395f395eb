using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Definitions;

namespace Lab.Desktop.Application.EdgeRuntime.Serving;

/// <summary>
/// What the currently served OPC UA process image serves: the tag keys exposed as OPC UA variables (with each
/// one's writability), the (device, command) pairs exposed as OPC UA methods, and the structured variables and
/// alarms that make up the browse address space. <see cref="Everything"/> serves every tag and every command.
/// </summary>
public sealed class OpcUaServedSet
{
    /// <summary>
    /// Empty and Everything share the same empty maps and lists; only servesEverything tells them
    /// apart, so tag and command lookups on Everything never consult the maps.
    /// </summary>
    public static OpcUaServedSet Empty { get; } = new(
        0,
        new Dictionary<string, bool>(StringComparer.Ordinal),
        new HashSet<string>(StringComparer.Ordinal),
        [],
        []);

    /// <summary>
    /// The set that serves every tag and every command, each tag writable, and exposes nothing for browsing.
    /// Distinct from <see cref="Empty"/>, which serves and browses nothing.
    /// </summary>
    public static OpcUaServedSet Everything { get; } = new(
        0,
        new Dictionary<string, bool>(StringComparer.Ordinal),
        new HashSet<string>(StringComparer.Ordinal),
        [],
        [],
        servesEverything: true);

    private readonly IReadOnlyDictionary<string, bool> _tags;
    private readonly IReadOnlySet<string> _commands;

    public OpcUaServedSet(
        int rowCount,
        IReadOnlyDictionary<string, bool> tags,
        IReadOnlySet<string> commands,
        IReadOnlyList<OpcUaServedVariable> variables,
        IReadOnlyList<OpcUaServedAlarm> alarms)
        : this(rowCount, tags, commands, variables, alarms, servesEverything: false)
    {
    }

    private OpcUaServedSet(
        int rowCount,
        IReadOnlyDictionary<string, bool> tags,
        IReadOnlySet<string> commands,
        IReadOnlyList<OpcUaServedVariable> variables,
        IReadOnlyList<OpcUaServedAlarm> alarms,
        bool servesEverything)
    {
        RowCount = rowCount;
        _tags = tags;
        _commands = commands;
        Variables = variables;
        Alarms = alarms;
        ServesEverything = servesEverything;
        // The "\n--\n" separator keeps variables and alarms apart, so a variable shape can never
        // be confused with an alarm shape; sorting makes the text independent of list order.
        LogicShape = string.Join('\n', variables.Select(variable => variable.Shape).Order(StringComparer.Ordinal))
            + "\n--\n" + string.Join('\n', alarms.Select(alarm => alarm.Shape).Order(StringComparer.Ordinal));
    }

    public bool ServesEverything { get; }

    public int RowCount { get; }

    public IReadOnlyList<OpcUaServedVariable> Variables { get; }

    public IReadOnlyList<OpcUaServedAlarm> Alarms { get; }

    /// <summary>
    /// The served variables' and alarms' shapes, each list sorted ordinally: two sets that present the same
    /// variables and alarms share this text.
    /// </summary>
    public string LogicShape { get; }

    /// <summary>
    /// Writability rides on the dictionary value, so a key present with false is served read-only
    /// while an absent key is not served at all.
    /// </summary>
    public bool ServesTag(string tagKey) => ServesEverything || _tags.ContainsKey(tagKey);

    /// <summary>
    /// A tag absent from the map is reported not writable, even though TagWritable does not first
    /// require ServesTag.
    /// </summary>
    public bool TagWritable(string tagKey) => ServesEverything || (_tags.TryGetValue(tagKey, out var writable) && writable);

    /// <summary>
    /// Commands are matched on the joined "device:command" key, so a device name containing ':' can
    /// collide with another device and command pair.
    /// </summary>
    public bool ServesCommand(string deviceName, string command) => ServesEverything || _commands.Contains(CommandKey(deviceName, command));

    /// <summary>
    /// The text fingerprint of one served device: its served points with their writability and its served
    /// commands, sorted ordinally.
    /// </summary>
    public string DeviceShape(string deviceName, IEnumerable<string> points, IEnumerable<string> commands)
    {
        ArgumentNullException.ThrowIfNull(points);
        ArgumentNullException.ThrowIfNull(commands);
        // Each point becomes "name=rw" or "name=r" and each command "()name"; for example points A
        // (writable) and B plus command Go give "()Go\nA=rw\nB=r" after ordinal sorting.
        return string.Join('\n', points
            .Where(ServesTag)
            .Select(point => $"{point}={(TagWritable(point) ? "rw" : "r")}")
            .Concat(commands.Where(command => ServesCommand(deviceName, command)).Select(command => $"(){command}"))
            .Order(StringComparer.Ordinal));
    }

    /// <summary>
    /// Served command keys must be built with this same method, or ServesCommand will never match
    /// them.
    /// </summary>
    public static string CommandKey(string deviceName, string command) => deviceName + ":" + command;
}
