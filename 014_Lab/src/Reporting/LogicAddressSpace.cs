/*
 * Presents devices, tags, logic variables, alarms, runtime state, processes and assets as one tree
 * of addresses that can be browsed folder by folder and resolved to point handles. A null parent
 * gives seven root folders, and every other address is sent to a handler chosen by its root and
 * segment count. AllPoints flattens the whole tree once and caches the result. Connector shape
 * changes, logic runtime changes and process model changes clear that cache through a version
 * counter. Handlers are attached on the first AllPoints read and detached by Dispose.
 */
using Lab.Desktop.Domain;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.UserAssets;
using Lab.Desktop.Domain.Features.UserAssets.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace Reporting;

/// <summary>The <see cref="ILogicAddressSpace"/> over <see cref="ICommunicationService"/>, the <see cref="ILogicRuntime"/> and the
/// services their inputs are authored against: the server's devices and tags and the live runtime values, the fixed shapes, the
/// processes through <see cref="IProcessService"/> and the <see cref="IUserAssetService"/> asset library.
/// </summary>
internal sealed partial class LogicAddressSpace : ILogicAddressSpace, IDisposable
{
    private const string ProcedureRootSegment = "Procedure";
    private const string ChannelsFolder = "Channels";
    private const string ProcedureFolder = "Procedure";
    private const string CommandsFolder = "Commands";
    private const string NextSegment = "Next";
    private const string ProductivityFolder = "Productivity";
    private const string SummaryFolder = "Summary";
    private const string OutputsFolder = "Outputs";
    private const string ProceduresFolder = "Procedures";
    private const string ImagesFolder = "Images";
    private const string IconsFolder = "Icons";
    private const string ColorsFolder = "Colors";
    /// <summary>The productivity axis that groups failed runs by reason.</summary>
    private const string FailureReasonAxisKey = "FailureReason";

    /// <summary>
    /// Child points listed under a Connector tag, named after the ILogicTagReader members so a
    /// browsed name matches a reader member.
    /// </summary>
    private static readonly string[] ValuePointNames =
    [
        nameof(ILogicTagReader.Value), nameof(ILogicTagReader.Status), nameof(ILogicTagReader.SourceTimestamp),
    ];
    /// <summary>
    /// Child points that BrowseVariables gives each variable, named after the ILogicVariableReader
    /// members.
    /// </summary>
    private static readonly string[] ValueSubPointNames =
    [
        nameof(ILogicVariableReader.Value), nameof(ILogicVariableReader.InitialValue), nameof(ILogicVariableReader.CustomIdentifier),
    ];
    /// <summary>
    /// Child points that BrowseAlarms gives each alarm, named after the ILogicAlarmReader members.
    /// </summary>
    private static readonly string[] AlarmPointNames =
    [
        nameof(ILogicAlarmReader.Severity), nameof(ILogicAlarmReader.CustomIdentifier), nameof(ILogicAlarmReader.IsActive),
    ];

    /// <summary>
    /// Leaf points of the System root, turned into nodes by BuildRootNodes when the System root
    /// itself is browsed.
    /// </summary>
    private static readonly (string Name, ApplicationDataType Type)[] TimePointDefinitions;

    /// <summary>The runtime-state children under <c>Server</c>, in browse order.</summary>
    private static readonly (string Name, ApplicationDataType Type)[] RunningPointDefinitions =
    [
        ("Running", ApplicationDataType.Bool), ("StartTime", ApplicationDataType.DateTime),
        ("Uptime", ApplicationDataType.Real), ("SessionCount", ApplicationDataType.Integer),
    ];

    private static readonly (string Name, ApplicationDataType Type)[] StatusPointDefinitions;
    private static readonly string[] CommandNames;
    private static readonly string[] WindowNames;
    private static readonly string[] ExportSectionNames;
    private static readonly string[] MetricNames;
    private static readonly string[] QuantityNames;
    private static readonly string[] AllMetricNames;
    private static readonly (string Name, ApplicationDataType Type)[] LastRunPointDefinitions;
    private static readonly (string Name, ApplicationDataType Type)[] CriterionPointDefinitions;

    /// <summary>
    /// Read-only views of the same arrays used for browsing, so these member sets always equal the
    /// child names the tree shows.
    /// </summary>
    internal static IReadOnlyList<string> TagReadMembers => ValuePointNames;

    internal static IReadOnlyList<string> VariableReadMembers => ValueSubPointNames;

    internal static IReadOnlyList<string> AlarmReadMembers => AlarmPointNames;

    private readonly ICommunicationService communicationService;
    private readonly ILogicRuntime logicRuntime;
    private readonly IServiceProvider serviceProvider;
    private readonly DateTimeOffset processStartTime;
    private readonly string applicationVersion;
    /// <summary>
    /// Guards cachedNodes, cacheVersion, isSubscribed and disposed. Dispose also reads
    /// userAssetService under it.
    /// </summary>
    private readonly object cacheLock = new();
    private IReadOnlyList<LogicBrowseNode>? cachedNodes;
    private bool isSubscribed, disposed;
    /// <summary>
    /// Raised by every invalidation. AllPoints compares it before and after flattening so that a
    /// result built during a change is not cached.
    /// </summary>
    private int cacheVersion;
    /// <summary>
    /// The process service captured when subscribing, so Dispose detaches from that same instance.
    /// It stays null when no process service is registered.
    /// </summary>
    private IProcessService? _processes;
    private readonly object assetLock = new();
    private IUserAssetService? userAssetService;
    private IReadOnlyList<UserAsset>? assetSnapshotCache;
    private int assetVersion;

    public LogicAddressSpace(ICommunicationService communication, ILogicRuntime logic, IServiceProvider services)
    {
        communicationService = communication;
        logicRuntime = logic;
        serviceProvider = services;
        // The Process object is disposed at once, since only its start time is read.
        using var entry = Process.GetCurrentProcess();
        // Process.StartTime is a local time, so the offset comes from the local time zone.
        processStartTime = new DateTimeOffset(entry.StartTime);
        // The entry assembly can be null, and this assembly is used then. A missing version number
        // becomes "unknown".
        applicationVersion = (Assembly.GetEntryAssembly() ?? typeof(LogicAddressSpace).Assembly).GetName().Version?.ToString() ?? "unknown";
    }

    /// <inheritdoc/>
    public IReadOnlyList<LogicBrowseNode> Browse(LogicAddress? parent = null) =>
        parent is null
            ? [
                CreateNode("System", new LogicAddress(LogicRoot.System, [])), CreateNode("Server", new LogicAddress(LogicRoot.Server, [])),
                CreateNode("Connector", new LogicAddress(LogicRoot.Connector, [])), CreateNode("Variables", new LogicAddress(LogicRoot.Variables, [])),
                CreateNode("Alarms", new LogicAddress(LogicRoot.Alarms, [])), CreateNode("Process", new LogicAddress(LogicRoot.Process, [])),
                CreateNode("Assets", new LogicAddress(LogicRoot.Assets, [])),
            ]
            : parent.Root switch
            {
                LogicRoot.System when parent.Segments.Count == 0 => BuildRootNodes(LogicRoot.System, TimePointDefinitions),
                LogicRoot.Server when parent.Segments.Count == 0 => BuildRootNodes(LogicRoot.Server, RunningPointDefinitions),
                LogicRoot.Connector => BrowseDevices(parent),
                LogicRoot.Variables => BrowseVariables(parent),
                LogicRoot.Alarms => BrowseAlarms(parent),
                LogicRoot.Process => BrowseByDepth(parent),
                LogicRoot.Assets => GetBrowseNodes(parent),
                _ => [],
            };

    /// <inheritdoc/>
    public LogicPointHandle? Resolve(LogicAddress address) => address.Root switch
    {
        LogicRoot.System when address.Segments.Count == 1 => ResolveSystemPoint(address.Segments[0]),
        LogicRoot.Server when address.Segments.Count == 1 => ResolveSessionPoint(address.Segments[0]),
        LogicRoot.Connector when address.Segments.Count is >= 3 and <= 5 => ResolveTagPoint(address),
        LogicRoot.Variables when IsWithinDepthLimit(address) => ResolveVariablePoint(address),
        LogicRoot.Alarms when IsWithinDepthLimit(address) => ResolveAlarmPoint(address),
        LogicRoot.Process when IsLastRunAddress(address) => ResolveLastRunPoint(address),
        LogicRoot.Process when IsMetadataProcedureAddress(address) => CreatePointHandle(address),
        LogicRoot.Process when address.Segments.Count == 4 => ResolveUnitSectionPoint(address),
        LogicRoot.Process when address.Segments.Count is >= 6 and <= 7 => ResolveProductivityPoint(address),
        LogicRoot.Assets when address.Segments.Count == 2 => ResolvePoint(address.Segments[0], address.Segments[1]),
        _ => null,
    };

    /// <inheritdoc/>
    public IReadOnlyList<LogicBrowseNode> AllPoints
    {
        get
        {
            // Subscribing comes before the cache check, so any change after the first flatten
            // clears what this call stores.
            SubscribeToChanges();
            int generation;
            // The generation is read in the same lock as the cache check, which ties it to the
            // state the flatten starts from.
            lock (cacheLock) { if (cachedNodes is not null) return cachedNodes; generation = cacheVersion; }
            // Flattening walks the Browse tree outside the lock, so the lock is never held across
            // Browse or service calls. Two callers can both flatten at once.
            var points = ILogicAddressSpace.Flatten(this);
            // The result is stored only if no invalidation came in between. For example,
            // generation 3 is read, a ShapeChanged raises it to 4, and the list is returned but
            // not cached, so the next read flattens again.
            lock (cacheLock) { if (generation == cacheVersion) cachedNodes = points; return points; }
        }
    }

    // Subscribe to the change feeds once.
    private void SubscribeToChanges()
    {
        lock (cacheLock)
        {
            // The flag is set under the lock, so handlers are attached at most once and never
            // after Dispose has run.
            if (isSubscribed || disposed) return;
            isSubscribed = true;
        }

        // Device and tag shape changes and logic runtime changes both go to the same cache
        // invalidation.
        communicationService.Connector.ShapeChanged += OnShapeChanged;
        logicRuntime.Changed += OnShapeChanged;
        // The process service is optional, and GetService returns null when it is not registered,
        // so no process handler is attached then.
        if (serviceProvider.GetService<IProcessService>() is { } processes)
        {
            _processes = processes;
            processes.ModelsChanged += OnModelsChanged;
        }

        // Dispose detaches OnUserAssetsChanged from whatever userAssetService holds when it runs.
        GetUserAssetService();
    }

    /// <summary>Stop watching the change feeds.</summary>
    public void Dispose()
    {
        bool attached;
        IUserAssetService? assets;
        lock (cacheLock)
        {
            // A second Dispose returns here, so handlers are never removed twice.
            if (disposed) return;
            disposed = true;
            // The flag is captured so the feed handlers are removed only if SubscribeToChanges
            // attached them.
            attached = isSubscribed;
            assets = userAssetService;
        }

        // The asset handler is detached whenever the field holds a service, whether or not the
        // other feeds were attached.
        if (assets is not null) assets.Changed -= OnUserAssetsChanged;
        if (!attached) return;
        communicationService.Connector.ShapeChanged -= OnShapeChanged;
        logicRuntime.Changed -= OnShapeChanged;
        if (_processes is not null) _processes.ModelsChanged -= OnModelsChanged;
    }

    private void OnShapeChanged(object? sender, EventArgs e) => InvalidateCache();

    /// <summary>
    /// The changed model is ignored, and any model change drops the whole cached list.
    /// </summary>
    private void OnModelsChanged(object? sender, ProcessModel model) => InvalidateCache();

    // Drop the cached flatten under the lock.
    private void InvalidateCache()
    {
        // Raising the version as well as clearing the list stops a flatten already running from
        // storing its older result.
        lock (cacheLock) { cachedNodes = null; cacheVersion++; }
    }

    // The folder nodes, all openable, keyed by one address form.
    private static LogicBrowseNode CreateNode(string name, LogicAddress address) =>
        new(name, LogicNodeKind.Folder, address, address.ToExpressionText(), true, null, false);

    // The communication library's standard data type as the one behind a point binds to.
    private static ApplicationDataType ToApplicationDataType(OpcUaDataType type) => WotTypeMap.WotType(type) switch
    {
        "boolean" => ApplicationDataType.Bool,
        "integer" => ApplicationDataType.Integer,
        "number" => ApplicationDataType.Real,
        _ => type == OpcUaDataType.DateTime ? ApplicationDataType.DateTime : ApplicationDataType.String,
    };

    /// <summary>
    /// Each entry becomes a leaf point one segment under the root, typed from the definition and
    /// not openable. For example, Server's "Uptime" becomes address Server/Uptime with type Real.
    /// </summary>
    private static LogicBrowseNode[] BuildRootNodes(LogicRoot root, (string Name, ApplicationDataType Type)[] points) =>
        [.. points.Select(point =>
        {
            var address = new LogicAddress(root, [point.Name]);
            return new LogicBrowseNode(point.Name, LogicNodeKind.Point, address, address.ToExpressionText(), false, point.Type, false);
        })];

    // Connector //////////////////////////////////////////////////////////////////////////////

    private IReadOnlyList<LogicBrowseNode> BrowseDevices(LogicAddress address)
    {
        // Only enabled devices take part in any Connector browse.
        var devices = communicationService.Connector.Devices.Where(entry => entry.Enabled).ToArray();
        // At the Connector root, one folder is made per distinct driver kind, sorted ordinally and
        // encoded with TagAddressing.Segment.
        if (address.Segments.Count == 0)
        {
            return [.. devices
                .Select(entry => entry.DriverKind.ToString())
                .Distinct(StringComparer.Ordinal)
                .OrderBy(kind => kind, StringComparer.Ordinal)
                .Select(kind => CreateNode(kind, address.Append(TagAddressing.Segment(kind))))];
        }

        // The first segment is the encoded driver kind. Each device of that kind is paired with
        // its folder path, encoded segment by segment, so paths compare directly with address
        // segments laid out as kind, folders, device, tag.
        var collections = devices
            .Where(entry => string.Equals(TagAddressing.Segment(entry.DriverKind.ToString()), address.Segments[0], StringComparison.Ordinal))
            .Select(entry => (Device: entry, Path: (IReadOnlyList<string>)DeviceFolderPath.Segments(entry.FolderPath).Select(segment => TagAddressing.Segment(segment)).ToArray()))
            .ToArray();
        // When the address names a device exactly, the children are its tags that have a non-empty
        // GatewayKey, sorted by name, each an openable typed point.
        var device = FindDevice(collections, address.Segments);
        if (device is not null)
        {
            return [.. device.Tags
                .Where(tag => !string.IsNullOrEmpty(tag.GatewayKey))
                .OrderBy(tag => tag.Name, StringComparer.Ordinal)
                .Select(tag => { var child = address.Append(TagAddressing.Segment(tag.Name)); return new LogicBrowseNode(tag.Name, LogicNodeKind.Point, child, child.ToExpressionText(), true, ToApplicationDataType(tag.EngineeringType), false); })];
        }

        // With at least kind, device and tag segments, the address may name a tag. Its parent must
        // be a device, and the last segment must equal a tag's encoded name, which gives the tag's
        // value members.
        if (address.Segments.Count >= 3)
        {
            var parentDevice = FindDevice(collections, [.. address.Segments.Take(address.Segments.Count - 1)]);
            if (parentDevice is not null
                && parentDevice.Tags.Any(tag => string.Equals(TagAddressing.Segment(tag.Name), address.Segments[^1], StringComparison.Ordinal)))
            {
                return ToNodeArray(address, ValuePointNames);
            }
        }

        // Sub-folders of the device at this depth, then the devices whose folder ends right here.
        var depth = address.Segments.Count - 1;
        var deviceNodes = new List<(string name, LogicBrowseNode point)>();
        var children = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (candidate, path) in collections)
        {
            // PrefixMatches reads path up to segments.Count - 2, and the length check keeps that
            // in range.
            if (path.Count < depth || !PrefixMatches(path, address.Segments)) continue;
            // A device node is openable only when it has tags.
            if (path.Count == depth) { var child = address.Append(TagAddressing.Segment(candidate.Name)); deviceNodes.Add((candidate.Name, new LogicBrowseNode(candidate.Name, LogicNodeKind.Folder, child, child.ToExpressionText(), candidate.Tags.Count > 0, null, true))); continue; }
            var nested = path[depth];
            // Sub-folders are keyed by encoded segment but keep the raw folder name for display.
            // TryAdd keeps the first raw name, so folders that encode the same way show as one.
            children.TryAdd(nested, DeviceFolderPath.Segments(candidate.FolderPath)[depth]);
        }

        var points = new List<LogicBrowseNode>();
        // Folders are sorted case-insensitively by raw name and come before the devices, which are
        // sorted ordinally. Each folder address re-encodes its raw name.
        foreach (var child in children.Values.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)) { var folderAddress = address.Append(TagAddressing.Segment(child)); points.Add(new LogicBrowseNode(child, LogicNodeKind.Folder, folderAddress, folderAddress.ToExpressionText(), true, null, false)); }
        points.AddRange(deviceNodes.OrderBy(item => item.name, StringComparer.Ordinal).Select(item => item.point));
        return points;
    }

    // The device whose folder path the address's segments, in order, spell.
    private static Lab.Desktop.Domain.Components.Communication.Entities.Device? FindDevice(
        IReadOnlyList<(Lab.Desktop.Domain.Components.Communication.Entities.Device Device, IReadOnlyList<string> Path)> candidates,
        IReadOnlyList<string> segments)
    {
        // A device address needs at least a kind and a device segment.
        if (segments.Count < 2) return null;
        foreach (var (candidate, path) in candidates)
        {
            // The path length must equal the segment count minus kind and device. For example,
            // [Modbus, Line1, Press] needs a one-folder path.
            if (path.Count != segments.Count - 2) continue;
            // The last segment must be the encoded device name, here Press.
            if (!string.Equals(TagAddressing.Segment(candidate.Name), segments[^1], StringComparison.Ordinal)) continue;

            var folders = path;
            // The device segment is dropped, and PrefixMatches then checks the remaining folder
            // segments, here requiring path [Line1].
            if (PrefixMatches(folders, [.. segments.Take(segments.Count - 1)])) return candidate;
        }

        return null;
    }

    // Segments start with the parent, so the device and folder position tell whether a path is of this parent's folder.
    private static bool PrefixMatches(IReadOnlyList<string> path, IReadOnlyList<string> segments)
    {
        // Index 0 holds the driver kind and is skipped, so segments[i] is compared with path[i-1].
        // A single segment always matches. Callers must ensure path has at least segments.Count -
        // 1 entries.
        for (var index = 1; index < segments.Count; index++) if (!string.Equals(path[index - 1], segments[index], StringComparison.Ordinal)) return false;
        return true;
    }

    // Variables and alarms ////////////////////////////////////////////////////////////////////

    private static bool IsWithinDepthLimit(LogicAddress address) => address.Segments.Count is >= 1 and <= 4;

    /// <summary>
    /// Variables form a folder tree by FolderId. Each variable is typed by its OutputType and gets
    /// the variable reader members as children.
    /// </summary>
    private IReadOnlyList<LogicBrowseNode> BrowseVariables(LogicAddress address) =>
        BrowseFolderTree<VariableDefinition>(address, LogicSection.Variables, ValueSubPointNames, logicRuntime.Variables, variable => variable.Name, variable => variable.FolderId, variable => variable.OutputType);

    /// <summary>
    /// Alarms use the same folder tree as variables, but each alarm is typed Bool and gets the
    /// alarm reader members as children.
    /// </summary>
    private IReadOnlyList<LogicBrowseNode> BrowseAlarms(LogicAddress address) =>
        BrowseFolderTree<AlarmDefinition>(address, LogicSection.Alarms, AlarmPointNames, logicRuntime.Alarms, alarm => alarm.Name, alarm => alarm.FolderId, alarm => ApplicationDataType.Bool);
}
