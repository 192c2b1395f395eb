using Lab.Desktop.Application.EdgeRuntime.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.PublicEquipment;
using Lab.Desktop.Application.EdgeRuntime.Runtime;
using Lab.Desktop.Application.EdgeRuntime.Serving;
using Opc.Ua.Edge.Translator.Models;
using Opc.Ua.Server;

namespace Opc.Ua.Edge.Translator
{
    /// <summary>
    /// The OPC UA node manager that serves the connector's devices: one folder per published device
    /// under the Objects folder, one variable per served point, kept current from the runtime's
    /// samples; a client's write to a writable point goes to the device through the runtime.
    /// </summary>
    public class UANodeManager : CustomNodeManager2, IConnectorPublisher
    {
        /// <summary>The namespace the served devices' nodes live in.</summary>
        public const string NamespaceUri = "http://opcfoundation.org/UA/EdgeTranslator/";

        private readonly ConnectorRuntime _runtime;
        private readonly ConsoleTelemetry _telemetry;
        private readonly IPublicEquipmentPort _publicEquipment;
        private readonly IOpcUaServedSetSource? _served;
        private readonly Dictionary<string, FolderState> _devices = new(StringComparer.Ordinal);
        private readonly Dictionary<string, BaseDataVariableState> _points = new(StringComparer.Ordinal);
        private FolderState? _root;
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

        private OpcUaServedSet Served => _served?.Current ?? OpcUaServedSet.Everything;

        public override void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences)
        {
            lock (Lock)
            {
                _root = new FolderState(null)
                {
                    NodeId = new NodeId("Devices", NamespaceIndex),
                    BrowseName = new QualifiedName("Devices", NamespaceIndex),
                    DisplayName = new LocalizedText("Devices"),
                    ReferenceTypeId = ReferenceTypeIds.Organizes,
                };
                _root.AddReference(ReferenceTypeIds.Organizes, true, ObjectIds.ObjectsFolder);
                AddExternalReference(ObjectIds.ObjectsFolder, ReferenceTypeIds.Organizes, false, _root.NodeId, externalReferences);
                AddPredefinedNode(SystemContext, _root);
            }

            // Publishes every device the runtime already hosts, and every later one.
            _runtime.AttachPublisher(this);
        }

        /// <summary>Stops taking the runtime's publications; the server is about to stop.</summary>
        public void BeginShutdown() => _shuttingDown = true;

        public void PublishDevice(ConnectorDevice device)
        {
            ArgumentNullException.ThrowIfNull(device);
            if (_shuttingDown)
                return;

            lock (Lock)
            {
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

                var served = Served;
                foreach (var point in device.Points)
                {
                    var key = point.Tag.Name;
                    if (!served.ServesTag(key))
                        continue;

                    var access = served.TagWritable(key) ? AccessLevels.CurrentReadOrWrite : AccessLevels.CurrentRead;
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

                    if (_runtime.TryReadPublishedSample(key, out var sample))
                        Apply(variable, sample);
                }

                _root.AddChild(folder);
                _devices[device.Name] = folder;
                AddPredefinedNode(SystemContext, folder);
            }
        }

        public void WithdrawDevice(string deviceName)
        {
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
            if (!_devices.Remove(deviceName, out var folder))
                return;

            foreach (var key in _points.Where(pair => pair.Value.Parent == folder).Select(pair => pair.Key).ToArray())
                _points.Remove(key);
            DeleteNode(SystemContext, folder.NodeId);
        }

        /// <summary>A client's write: handed to the device through the runtime; refused when the runtime cannot take it.</summary>
        private ServiceResult OnWritePoint(ISystemContext context, NodeState node, ref object? value)
        {
            if (node.Handle is not AssetTag tag || _shuttingDown)
                return new ServiceResult(StatusCodes.BadNodeIdUnknown);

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
