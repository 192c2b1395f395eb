/*
 * Serves the connector runtime's devices and the Logic's served variables and alarms as an OPC UA
 * address space. Once AttachPublisher has run, the runtime pushes devices and samples through the
 * IConnectorPublisher calls. A once-per-second timer compares shape strings from the current
 * served set, republishes changed devices, rebuilds the Logic folders when their shape moved, and
 * copies Logic values into their nodes. Every change to the nodes and lookup dictionaries happens
 * under the base class's Lock. Client writes and method calls are handed to the runtime or the
 * equipment port and answered synchronously.
 */
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.NodeManager;
using Lab.Desktop.Application.EdgeRuntime.PublicEquipment;
using Lab.Desktop.Application.EdgeRuntime.Runtime;
using Lab.Desktop.Application.EdgeRuntime.Serving;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Opc.Ua.Edge.Translator.Models;
using Opc.Ua.Server;

namespace Opc.Ua.Edge.Translator
{
    /// <summary>
    /// The OPC UA node manager that serves the connector's devices: one folder per published device
    /// under the Objects folder, one variable per served point, kept current from the runtime's
    /// samples, and one method per served device command; a client's write to a writable point goes
    /// to the device through the runtime. The served Logic variables and alarms hang under the
    /// Variables and Alarms folders at their folder addresses, read from the Logic every second; a
    /// change of the served list rebuilds what it changed.
    /// </summary>
    public class UANodeManager : CustomNodeManager2, IConnectorPublisher
    {
        /// <summary>The namespace the served devices' nodes live in.</summary>
        public const string NamespaceUri = "http://opcfoundation.org/UA/EdgeTranslator/";

        private readonly ConnectorRuntime _runtime;
        private readonly ConsoleTelemetry _telemetry;
        private readonly IPublicEquipmentPort _publicEquipment;
        private readonly IOpcUaServedSetSource? _served;
        /// <summary>
        /// Maps each device name to its folder, so a device appears at most once.
        /// </summary>
        private readonly Dictionary<string, FolderState> _devices = new(StringComparer.Ordinal);
        /// <summary>
        /// Maps each tag name to its served variable, so a sample finds its node by tag alone.
        /// </summary>
        private readonly Dictionary<string, BaseDataVariableState> _points = new(StringComparer.Ordinal);
        /// <summary>
        /// Each published device with the shape string it was built from, compared every second to
        /// decide whether it must be built again.
        /// </summary>
        private readonly Dictionary<string, (ConnectorDevice Device, string Shape)> _deviceShapes = new(StringComparer.Ordinal);
        /// <summary>
        /// Every Logic node with the function that reads its current value; rebuilt with the Logic
        /// folders and walked on each refresh.
        /// </summary>
        private readonly List<(BaseDataVariableState Node, Func<(object? Value, bool Good, DateTimeOffset? At)> Read)> _logicValues = [];
        private FolderState? _root;
        private FolderState? _variablesRoot;
        private FolderState? _alarmsRoot;
        /// <summary>
        /// The served Logic shape the folders were last built from.
        /// </summary>
        private string? _logicShape;
        private Timer? _logicRefresh;
        /// <summary>
        /// Volatile, so the timer thread and the runtime's callers see shutdown without taking
        /// Lock.
        /// </summary>
        private volatile bool _shuttingDown;

        public UANodeManager(
            IServerInternal server,
            ApplicationConfiguration configuration,
            ConnectorRuntime runtime,
            ConsoleTelemetry telemetry,
            IPublicEquipmentPort publicEquipment,
            IOpcUaServedSetSource? served = null)
            : base(server, configuration, NamespaceUri)
        {
            _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
            _telemetry = telemetry;
            _publicEquipment = publicEquipment ?? throw new ArgumentNullException(nameof(publicEquipment));
            _served = served;
        }

        /// <summary>The equipment port the served devices' writes and commands may also come from.</summary>
        internal IPublicEquipmentPort PublicEquipment => _publicEquipment;

        /// <summary>
        /// Without a served-set source, everything is served.
        /// </summary>
        private OpcUaServedSet Served => _served?.Current ?? OpcUaServedSet.Everything;

        public override void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences)
        {
            // Lock is the base node manager's lock, and the dictionaries and folders here are only
            // changed while holding it.
            lock (Lock)
            {
                _root = new FolderState(null)
                {
                    NodeId = new NodeId("Devices", NamespaceIndex),
                    BrowseName = new QualifiedName("Devices", NamespaceIndex),
                    DisplayName = new LocalizedText("Devices"),
                    ReferenceTypeId = ReferenceTypeIds.Organizes,
                };
                // The inverse reference from the folder and the forward reference added to the
                // Objects folder together make Devices browsable from Objects.
                _root.AddReference(ReferenceTypeIds.Organizes, true, ObjectIds.ObjectsFolder);
                AddExternalReference(ObjectIds.ObjectsFolder, ReferenceTypeIds.Organizes, false, _root.NodeId, externalReferences);
                AddPredefinedNode(SystemContext, _root);

                _variablesRoot = LogicRootFolder(LogicRoot.Variables, externalReferences);
                _alarmsRoot = LogicRootFolder(LogicRoot.Alarms, externalReferences);
            }

            // Publishes every device the runtime already hosts, and every later one.
            _runtime.AttachPublisher(this);
            // Started after the lock is released; the first tick runs at once and later ticks come
            // each second on the thread pool.
            _logicRefresh = new Timer(_ => RefreshLogic(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        }

        /// <summary>Stops taking the runtime's publications; the server is about to stop.</summary>
        public void BeginShutdown()
        {
            // Set first, so callbacks that start from here on return at once.
            _shuttingDown = true;
            _logicRefresh?.Dispose();
        }

        private FolderState LogicRootFolder(LogicRoot root, IDictionary<NodeId, IList<IReference>> externalReferences)
        {
            // The root's enum name serves as both its node id and its browse name, e.g. Variables.
            var folder = NewFolder(null, root.ToString(), root.ToString());
            folder.AddReference(ReferenceTypeIds.Organizes, true, ObjectIds.ObjectsFolder);
            AddExternalReference(ObjectIds.ObjectsFolder, ReferenceTypeIds.Organizes, false, folder.NodeId, externalReferences);
            AddPredefinedNode(SystemContext, folder);
            return folder;
        }

        private FolderState NewFolder(NodeState? parent, string nodeId, string name) => new(parent)
        {
            NodeId = new NodeId(nodeId, NamespaceIndex),
            BrowseName = new QualifiedName(name, NamespaceIndex),
            DisplayName = new LocalizedText(name),
            ReferenceTypeId = ReferenceTypeIds.Organizes,
        };

        public void PublishDevice(ConnectorDevice device)
        {
            ArgumentNullException.ThrowIfNull(device);
            // Publications after shutdown began are dropped.
            if (_shuttingDown)
                return;

            lock (Lock)
            {
                // Before CreateAddressSpace has run there is no Devices folder, so the device is
                // skipped.
                if (_root is null)
                    return;

                // A republished device replaces its earlier folder whole.
                RemoveDevice(device.Name);

                var folder = new FolderState(_root)
                {
                    NodeId = new NodeId(device.Name, NamespaceIndex),
                    BrowseName = new QualifiedName(device.Name, NamespaceIndex),
                    DisplayName = new LocalizedText(device.Name),
                    ReferenceTypeId = ReferenceTypeIds.Organizes,
                };

                // Read once, so every point and command of this device is judged by the same
                // served set.
                var served = Served;
                foreach (var point in device.Points)
                {
                    var key = point.Tag.Name;
                    if (!served.ServesTag(key))
                        continue;

                    // Writable only when the served set allows it, and the user access level is
                    // set the same.
                    var access = served.TagWritable(key) ? AccessLevels.CurrentReadOrWrite : AccessLevels.CurrentRead;
                    // Node ids join device and property, e.g. device Pump and property Speed give
                    // Pump/Speed. The tag in Handle tells OnWritePoint where a write goes.
                    var variable = new BaseDataVariableState(folder)
                    {
                        NodeId = new NodeId($"{device.Name}/{point.PropertyName}", NamespaceIndex),
                        BrowseName = new QualifiedName(point.PropertyName, NamespaceIndex),
                        DisplayName = new LocalizedText(point.PropertyName),
                        AccessLevel = access,
                        UserAccessLevel = access,
                        StatusCode = StatusCodes.BadWaitingForInitialData,
                        Handle = point.Tag,
                        OnSimpleWriteValue = OnWritePoint,
                    };
                    folder.AddChild(variable);
                    _points[key] = variable;

                    // Starts as BadWaitingForInitialData; a sample the runtime already holds is
                    // applied at once instead of waiting for the next one.
                    if (_runtime.TryReadPublishedSample(key, out var sample))
                        Apply(variable, sample);
                }

                // A device without actions serves no methods.
                foreach (var (command, action) in device.Description.Actions ?? [])
                {
                    if (!served.ServesCommand(device.Name, command))
                        continue;

                    var method = new MethodState(folder)
                    {
                        NodeId = new NodeId($"{device.Name}/{command}", NamespaceIndex),
                        BrowseName = new QualifiedName(command, NamespaceIndex),
                        DisplayName = new LocalizedText(command),
                        Handle = (device.Name, command),
                        OnCallMethod = OnCallCommand,
                    };
                    // Input arguments are declared only when the action has input properties, each
                    // by name as a scalar of BaseDataType.
                    if (action.Input?.Properties is { Count: > 0 } inputs)
                        method.InputArguments = new PropertyState<Argument[]>(method)
                        {
                            NodeId = new NodeId($"{device.Name}/{command}/InputArguments", NamespaceIndex),
                            BrowseName = new QualifiedName("InputArguments"),
                            DisplayName = new LocalizedText("InputArguments"),
                            Value = [.. inputs.Keys.Select(name => new Argument(name, DataTypeIds.BaseDataType, ValueRanks.Scalar, null))],
                        };
                    folder.AddChild(method);
                }

                // The finished folder is attached last and then registered, so its points and
                // methods appear in one step. The shape is stored so a later refresh can tell when
                // the served set changed this device.
                _root.AddChild(folder);
                _devices[device.Name] = folder;
                _deviceShapes[device.Name] = (device, ShapeOf(served, device));
                AddPredefinedNode(SystemContext, folder);
            }
        }

        public void WithdrawDevice(string deviceName)
        {
            // Withdrawal is still taken during shutdown.
            lock (Lock)
                RemoveDevice(deviceName);
        }

        public void PublishSample(AssetTag tag, PublishedTagSample sample)
        {
            ArgumentNullException.ThrowIfNull(tag);
            if (_shuttingDown)
                return;

            lock (Lock)
            {
                // Samples for tags with no served variable are dropped.
                if (_points.TryGetValue(tag.Name, out var variable))
                    Apply(variable, sample);
            }
        }

        private static void Apply(BaseDataVariableState variable, PublishedTagSample sample)
        {
            variable.Value = sample.Value;
            variable.StatusCode = sample.Status;
            variable.Timestamp = sample.Timestamp;
        }

        private void RemoveDevice(string deviceName)
        {
            // The shape is removed even when no folder exists, so the refresh stops tracking the
            // device.
            _deviceShapes.Remove(deviceName);
            if (!_devices.Remove(deviceName, out var folder))
                return;

            // Points are found by their parent folder and copied to an array before the dictionary
            // changes.
            foreach (var key in _points.Where(pair => pair.Value.Parent == folder).Select(pair => pair.Key).ToArray())
                _points.Remove(key);
            DeleteNode(SystemContext, folder.NodeId);
        }

        /// <summary>
        /// Builds the served Logic variables and alarms again when the list's shape changed, then
        /// brings their values up to date.
        /// </summary>
        private void RefreshLogic()
        {
            if (_shuttingDown)
                return;

            try
            {
                var served = Served;
                lock (Lock)
                {
                    // Nothing is refreshed until CreateAddressSpace has made both Logic roots.
                    if (_variablesRoot is null || _alarmsRoot is null)
                        return;

                    // A device whose served points or commands changed is published again.
                    foreach (var (device, shape) in _deviceShapes.Values.ToArray())
                    {
                        // The shapes are copied first because PublishDevice rewrites the
                        // dictionary. PublishDevice re-enters Lock, which the same thread may take
                        // again.
                        if (!string.Equals(ShapeOf(served, device), shape, StringComparison.Ordinal))
                            PublishDevice(device);
                    }

                    // Rebuilt only when the served Logic shape string differs from the one last
                    // built.
                    if (!string.Equals(served.LogicShape, _logicShape, StringComparison.Ordinal))
                    {
                        BuildLogic(served, _variablesRoot, _alarmsRoot);
                        _logicShape = served.LogicShape;
                    }

                    // Runs on every tick whatever the shape. A value not yet good shows
                    // BadWaitingForInitialData, and one without a time stamp gets the current
                    // time.
                    foreach (var (node, read) in _logicValues)
                    {
                        var (value, good, at) = read();
                        node.Value = value;
                        node.StatusCode = good ? StatusCodes.Good : StatusCodes.BadWaitingForInitialData;
                        node.Timestamp = at?.UtcDateTime ?? DateTime.UtcNow;
                    }
                }
            }
            catch (Exception exception)
            {
                // A failing tick is logged and the timer keeps running, so the next second tries
                // again.
                AppLog.For(LogSource.Server, "OPC UA server").Warning(exception, "The served Logic variables and alarms could not be brought up to date.");
            }
        }

        /// <summary>
        /// Passes every point tag name and command name, so the served set decides which of them
        /// count toward the shape.
        /// </summary>
        private static string ShapeOf(OpcUaServedSet served, ConnectorDevice device) =>
            served.DeviceShape(device.Name, device.Points.Select(point => point.Tag.Name), device.Description.Actions?.Keys ?? Enumerable.Empty<string>());

        private void BuildLogic(OpcUaServedSet served, FolderState variablesRoot, FolderState alarmsRoot)
        {
            // Old children of both roots are deleted and their readers cleared before anything is
            // added.
            foreach (var root in new[] { variablesRoot, alarmsRoot })
            {
                var children = new List<BaseInstanceState>();
                root.GetChildren(SystemContext, children);
                foreach (var child in children)
                    DeleteNode(SystemContext, child.NodeId);
            }
            _logicValues.Clear();

            // Shared by the variables and alarms of one build and keyed by folder node id, so
            // entries with a common path prefix reuse the same folders.
            var folders = new Dictionary<string, FolderState>(StringComparer.Ordinal);
            foreach (var entry in served.Variables)
            {
                var parent = LogicFolder(variablesRoot, entry.Folders, folders);
                // Writable only when the entry allows it; OnWriteVariable checks the flag again.
                var access = entry.Writable ? AccessLevels.CurrentReadOrWrite : AccessLevels.CurrentRead;
                var variable = new BaseDataVariableState(parent)
                {
                    NodeId = new NodeId(entry.NodeId, NamespaceIndex),
                    BrowseName = new QualifiedName(entry.Variable.Name, NamespaceIndex),
                    DisplayName = new LocalizedText(entry.Variable.Name),
                    DataType = new NodeId(OpcUaBuiltInTypes.Identifier(entry.Type)),
                    AccessLevel = access,
                    UserAccessLevel = access,
                    StatusCode = StatusCodes.BadWaitingForInitialData,
                    Handle = entry,
                    OnSimpleWriteValue = OnWriteVariable,
                };
                parent.AddChild(variable);
                var definition = entry.Variable;
                // The reader takes one snapshot per tick, so value, quality and time stamp come
                // from the same moment.
                _logicValues.Add((variable, () =>
                {
                    var snapshot = definition.Snapshot();
                    return (snapshot.Value, snapshot.Good, snapshot.ApplicationTimestamp);
                }));
            }

            foreach (var entry in served.Alarms)
            {
                var parent = LogicFolder(alarmsRoot, entry.Folders, folders);
                // Each alarm is an object with five read-only members whose node ids append the
                // member to the alarm's, e.g. X gives X.Active.
                var alarm = new BaseObjectState(parent)
                {
                    NodeId = new NodeId(entry.NodeId, NamespaceIndex),
                    BrowseName = new QualifiedName(entry.Alarm.Name, NamespaceIndex),
                    DisplayName = new LocalizedText(entry.Alarm.Name),
                    ReferenceTypeId = ReferenceTypeIds.Organizes,
                };
                parent.AddChild(alarm);
                var definition = entry.Alarm;
                (string Member, Func<object?> Read)[] members =
                [
                    ("Active", () => definition.IsActive),
                    ("Acked", () => definition.IsAcked),
                    ("State", () => (int)definition.CurrentState),
                    ("Priority", () => definition.Priority.ToString()),
                    ("Message", () => definition.Message ?? string.Empty),
                ];
                // State is served as the integer of the current state, Priority as text, and a
                // null message as empty text.
                foreach (var (member, read) in members)
                {
                    var variable = new BaseDataVariableState(alarm)
                    {
                        NodeId = new NodeId($"{entry.NodeId}.{member}", NamespaceIndex),
                        BrowseName = new QualifiedName(member, NamespaceIndex),
                        DisplayName = new LocalizedText(member),
                        AccessLevel = AccessLevels.CurrentRead,
                        UserAccessLevel = AccessLevels.CurrentRead,
                    };
                    alarm.AddChild(variable);
                    // Alarm members always read as good, stamped with the last transition or, when
                    // there is none, the current time.
                    _logicValues.Add((variable, () => (read(), true, definition.LastTransitionAt())));
                }
            }

            // The roots are registered again so the new children become part of the address space.
            AddPredefinedNode(SystemContext, variablesRoot);
            AddPredefinedNode(SystemContext, alarmsRoot);
        }

        /// <summary>The folder at the end of a served browse path, made on the way when missing.</summary>
        private FolderState LogicFolder(FolderState root, IReadOnlyList<OpcUaServedFolder> path, Dictionary<string, FolderState> folders)
        {
            // An empty path returns the root itself. Otherwise each step is looked up by node id
            // and made under the previous step when missing.
            var parent = root;
            foreach (var step in path)
            {
                if (!folders.TryGetValue(step.NodeId, out var folder))
                {
                    folder = NewFolder(parent, step.NodeId, step.Name);
                    parent.AddChild(folder);
                    folders[step.NodeId] = folder;
                }
                parent = folder;
            }

            return parent;
        }

        /// <summary>A client's write to a served Logic variable: handed to the station's equipment port.</summary>
        private ServiceResult OnWriteVariable(ISystemContext context, NodeState node, ref object? value)
        {
            // Unknown handles and writes during shutdown are refused as an unknown node.
            if (node.Handle is not OpcUaServedVariable entry || _shuttingDown)
                return new ServiceResult(StatusCodes.BadNodeIdUnknown);
            if (!entry.Writable)
                return new ServiceResult(StatusCodes.BadNotWritable);

            // The write waits on the port's answer, so the client's write returns only after the
            // station has taken or refused it.
            var result = _publicEquipment.WriteVariableAsync(
                new PublicVariableWriteRequest(entry.Variable.Id, entry.NodeId, value, ClientOf(context))).GetAwaiter().GetResult();
            return result.Succeeded
                ? ServiceResult.Good
                : new ServiceResult(StatusCodes.BadCommunicationError, $"The station did not take the write to {entry.NodeId} ({result.Status}).");
        }

        /// <summary>A client's call of a served device command: handed to the station's equipment port.</summary>
        private ServiceResult OnCallCommand(ISystemContext context, MethodState method, IList<object?> inputArguments, IList<object?> outputArguments)
        {
            // The handle holds the device and command names set when the method was built.
            if (method.Handle is not (string device, string command) || _shuttingDown)
                return new ServiceResult(StatusCodes.BadMethodInvalid);

            // Inputs are copied to an array in call order, and the call waits for the port's
            // answer.
            var result = _publicEquipment.CallAsync(
                new PublicCommandRequest(device, command, [.. inputArguments], ClientOf(context))).GetAwaiter().GetResult();
            // A refusal prefers the port's cause over the generic message; an answer goes back as
            // the single output argument.
            if (!result.Issued)
                return new ServiceResult(StatusCodes.BadCommunicationError, result.Cause ?? $"The device did not take the command {command} ({result.Status}).");
            if (result.Answer is not null)
                outputArguments.Add(result.Answer);
            return ServiceResult.Good;
        }

        /// <summary>
        /// Only the session id and the user's display name are known here. The last field is a new
        /// 32-digit hex id, different on every call.
        /// </summary>
        private static PublicEquipmentClient ClientOf(ISystemContext context) => new(
            context.SessionId?.ToString() ?? string.Empty,
            string.Empty,
            string.Empty,
            context.UserIdentity?.DisplayName,
            Guid.NewGuid().ToString("N"));

        /// <summary>A client's write: handed to the device through the runtime; refused when the runtime cannot take it.</summary>
        private ServiceResult OnWritePoint(ISystemContext context, NodeState node, ref object? value)
        {
            if (node.Handle is not AssetTag tag || _shuttingDown)
                return new ServiceResult(StatusCodes.BadNodeIdUnknown);

            // The runtime answers true when it took the write; the counters are skipped when no
            // telemetry was given.
            if (_runtime.WriteTagToDevice(tag.Name, value))
            {
                _telemetry?.TagWrites.Add(1);
                return ServiceResult.Good;
            }

            _telemetry?.TagWriteErrors.Add(1);
            return new ServiceResult(StatusCodes.BadCommunicationError, $"The device did not take the write to {tag.Name}.");
        }
    }
}
