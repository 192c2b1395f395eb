// Stands in for the OPC UA .NET SDK: the server side. A started server keeps its address space in
// memory and registers each of its endpoint URLs in a process-wide registry; a client session opened
// on one of those URLs (Opc.Ua.Client.Session) reaches it directly. There is no wire protocol.
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using Opc.Ua.Server;

namespace Opc.Ua
{
    /// <summary>What a server says about itself.</summary>
    public class ServerProperties
    {
        public string ManufacturerName { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string ProductUri { get; set; } = string.Empty;
        public string SoftwareVersion { get; set; } = string.Empty;
        public string BuildNumber { get; set; } = string.Empty;
        public DateTime BuildDate { get; set; }
    }

    /// <summary>Receives the connections of one endpoint.</summary>
    public interface ITransportListener : IDisposable
    {
        Uri EndpointUrl { get; }
    }

    public class SessionDiagnosticsDataType
    {
        public NodeId SessionId { get; set; } = NodeId.Null;
        public string SessionName { get; set; } = string.Empty;
        public string EndpointUrl { get; set; } = string.Empty;
    }

    /// <summary>
    /// The base of every server. <see cref="StartAsync"/> builds the address space, then for each base
    /// address (primary and alternate) calls <see cref="CreateServiceHostEndpoint"/>, which registers the
    /// server under that URL so that in-process clients find it. The registry ignores the host name of
    /// the URL (a listening server answers on every name of the machine): scheme, port and path decide.
    /// </summary>
    public abstract class ServerBase : IDisposable
    {
        private static readonly ConcurrentDictionary<string, EndpointHost> Hosts = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _registeredKeys = [];

        public ApplicationConfiguration? Configuration { get; private set; }
        public ServerProperties? ServerProperties { get; private set; }
        public X509Certificate2? InstanceCertificate { get; private set; }

        internal bool IsRunning { get; private set; }

        /// <summary>Starts the server on a configuration; called by the application instance.</summary>
        public virtual async Task StartAsync(ApplicationConfiguration configuration, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(configuration);
            if (IsRunning)
                throw new InvalidOperationException("The server is already running.");
            Configuration = configuration;

            foreach (CertificateIdentifier identifier in configuration.SecurityConfiguration?.ApplicationCertificates ?? [])
            {
                InstanceCertificate = await identifier.FindAsync(true, configuration.ApplicationUri, null, ct).ConfigureAwait(false);
                if (InstanceCertificate is not null)
                    break;
            }

            ServerProperties = LoadServerProperties();
            StartApplication(configuration);
            try
            {
                EndpointConfiguration endpointConfiguration = EndpointConfiguration.Create(configuration);
                IEnumerable<string> addresses = configuration.ServerConfiguration.BaseAddresses
                    .Concat(configuration.ServerConfiguration.AlternateBaseAddresses)
                    .Distinct(StringComparer.OrdinalIgnoreCase);
                foreach (string address in addresses)
                {
                    var url = new Uri(address);
                    CreateServiceHostEndpoint(url, CreateEndpoints(url, configuration), endpointConfiguration,
                        new InProcessTransportListener(url), configuration.CertificateValidator!);
                }
                IsRunning = true;
                OnServerStarted();
            }
            catch
            {
                await StopAsync().ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>Withdraws the endpoints, closes the sessions and releases the address space.</summary>
        public virtual Task StopAsync()
        {
            IsRunning = false;
            lock (_registeredKeys)
            {
                foreach (string key in _registeredKeys)
                {
                    if (Hosts.TryGetValue(key, out EndpointHost? host) && host.Server == this)
                        Hosts.TryRemove(key, out _);
                }
                _registeredKeys.Clear();
            }
            StopApplication();
            return Task.CompletedTask;
        }

        /// <summary>Makes the server reachable at <paramref name="endpointUri"/> with the given validator for client certificates.</summary>
        public virtual void CreateServiceHostEndpoint(
            Uri endpointUri,
            EndpointDescriptionCollection endpoints,
            EndpointConfiguration endpointConfiguration,
            ITransportListener listener,
            ICertificateValidator certificateValidator)
        {
            string key = KeyOf(endpointUri);
            var host = new EndpointHost(this, endpointUri, endpoints, certificateValidator);
            if (!Hosts.TryAdd(key, host))
            {
                // The server's alternate address differs from its primary by the host name alone: the same listener.
                if (Hosts.TryGetValue(key, out EndpointHost? held) && ReferenceEquals(held.Server, this))
                    return;
                throw new ServiceResultException(StatusCodes.BadCommunicationError,
                    "Another OPC UA server already listens at " + endpointUri + ".");
            }
            lock (_registeredKeys)
                _registeredKeys.Add(key);
        }

        protected virtual ServerProperties LoadServerProperties() => new();

        /// <summary>Builds the address space (see <see cref="StandardServer"/>).</summary>
        protected virtual void StartApplication(ApplicationConfiguration configuration) { }

        protected virtual void StopApplication() { }

        /// <summary>Called once the endpoints are registered.</summary>
        internal virtual void OnServerStarted() { }

        /// <summary>Opens a session on this server for an in-process client.</summary>
        internal abstract ServerSession OpenSession(EndpointHost host, EndpointDescription endpoint, string sessionName,
            X509Certificate2? clientCertificate, UserIdentityToken? identityToken);

        internal abstract ApplicationDescription Description { get; }

        internal static EndpointHost? Find(string endpointUrl) =>
            Uri.TryCreate(endpointUrl, UriKind.Absolute, out Uri? uri) && Hosts.TryGetValue(KeyOf(uri), out EndpointHost? host) ? host : null;

        private static string KeyOf(Uri uri) =>
            uri.Scheme + "://:" + uri.Port + "/" + uri.AbsolutePath.Trim('/');

        private EndpointDescriptionCollection CreateEndpoints(Uri url, ApplicationConfiguration configuration)
        {
            // This stub ignores the security policies listed in the configuration and always
            // builds the same endpoints: one SignAndEncrypt Basic256Sha256 endpoint when a
            // certificate was found, and one None endpoint when unsecured endpoints are allowed or
            // no certificate was found. The SDK builds its endpoint descriptions from the
            // configured security policies.
            var endpoints = new EndpointDescriptionCollection();
            ApplicationDescription server = DescriptionFor(configuration, url);
            if (InstanceCertificate is not null)
            {
                endpoints.Add(new EndpointDescription
                {
                    EndpointUrl = url.ToString(),
                    Server = server,
                    ServerCertificate = InstanceCertificate.RawData,
                    SecurityMode = MessageSecurityMode.SignAndEncrypt,
                    SecurityPolicyUri = SecurityPolicies.Basic256Sha256,
                    SecurityLevel = 3,
                });
            }
            if (configuration.ServerConfiguration.AllowUnsecuredEndpoint || InstanceCertificate is null)
            {
                endpoints.Add(new EndpointDescription
                {
                    EndpointUrl = url.ToString(),
                    Server = server,
                    ServerCertificate = InstanceCertificate?.RawData,
                    SecurityMode = MessageSecurityMode.None,
                    SecurityPolicyUri = SecurityPolicies.None,
                    SecurityLevel = 0,
                });
            }
            return endpoints;
        }

        internal static ApplicationDescription DescriptionFor(ApplicationConfiguration configuration, params Uri[] urls) => new()
        {
            ApplicationUri = configuration.ApplicationUri,
            ProductUri = configuration.ProductUri,
            ApplicationName = new LocalizedText(configuration.ApplicationName),
            ApplicationType = ApplicationType.Server,
            DiscoveryUrls = new StringCollection(urls.Select(u => u.ToString())),
        };

        public virtual void Dispose()
        {
            StopAsync().GetAwaiter().GetResult();
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>One registered endpoint URL of a running server.</summary>
    internal sealed record EndpointHost(ServerBase Server, Uri Url, EndpointDescriptionCollection Endpoints, ICertificateValidator? Validator);

    internal sealed class InProcessTransportListener(Uri endpointUrl) : ITransportListener
    {
        public Uri EndpointUrl { get; } = endpointUrl;
        public void Dispose() { }
    }
}

namespace Opc.Ua.Server
{
    /// <summary>A session of the server, as handlers of its events see it.</summary>
    public interface ISession : IDisposable
    {
        NodeId Id { get; }
        SessionDiagnosticsDataType SessionDiagnostics { get; }
        X509Certificate2? ClientCertificate { get; }
        IUserIdentity? Identity { get; }
        EndpointDescription EndpointDescription { get; }
    }

    public class ImpersonateEventArgs : EventArgs
    {
        public ImpersonateEventArgs(UserIdentityToken? newIdentity) => NewIdentity = newIdentity;

        /// <summary>The token the client offered (null when it offered none).</summary>
        public UserIdentityToken? NewIdentity { get; }

        /// <summary>Set by a handler to the user the session runs as.</summary>
        public IUserIdentity? Identity { get; set; }
    }

    public delegate void ImpersonateEventHandler(ISession session, ImpersonateEventArgs args);

    /// <summary>Keeps the sessions of a server.</summary>
    public interface ISessionManager
    {
        /// <summary>Raised when a session is activated; a handler sets the identity or throws to refuse it.</summary>
        event ImpersonateEventHandler ImpersonateUser;

        IList<ISession> GetSessions();

        /// <summary>Closes a session; its client's next call fails with BadSessionClosed.</summary>
        bool CloseSession(NodeId sessionId);
    }

    /// <summary>The server as its node managers and event handlers see it.</summary>
    public interface IServerInternal
    {
        NamespaceTable NamespaceUris { get; }
        ISessionManager SessionManager { get; }
        MasterNodeManager NodeManager { get; }
        ServerSystemContext DefaultSystemContext { get; }
        ServerProperties? ServerProperties { get; }
    }

    /// <summary>The context passed to node managers and method handlers.</summary>
    public class ServerSystemContext : ISystemContext
    {
        public ServerSystemContext(IServerInternal server) : this(server.NamespaceUris, null, null) { }

        internal ServerSystemContext(NamespaceTable namespaceUris, NodeId? sessionId, IUserIdentity? userIdentity)
        {
            NamespaceUris = namespaceUris;
            SessionId = sessionId;
            UserIdentity = userIdentity;
        }

        public NodeId? SessionId { get; }
        public IUserIdentity? UserIdentity { get; }
        public NamespaceTable NamespaceUris { get; }
    }

    /// <summary>A part of the address space, owning the nodes of its namespaces.</summary>
    public interface INodeManager
    {
        IEnumerable<string> NamespaceUris { get; }

        /// <summary>Creates the nodes; references from nodes of other managers are added to <paramref name="externalReferences"/>.</summary>
        void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences);

        void DeleteAddressSpace();

        /// <summary>The node with this id if this manager owns it, else null.</summary>
        object? GetManagerHandle(NodeId nodeId);

        /// <summary>Adds references other managers asked for to the nodes of this manager.</summary>
        void AddReferences(IDictionary<NodeId, IList<IReference>> references);
    }

    /// <summary>
    /// The usual base of a node manager: owns the nodes registered with <see cref="AddPredefinedNode"/>
    /// (and their children) in its namespaces. Override <see cref="CreateAddressSpace"/> to build them;
    /// hang a top node under the Objects folder with <see cref="AddExternalReference"/> (or by adding the
    /// reference to the externalReferences entry of <see cref="ObjectIds.ObjectsFolder"/>). Nodes can be
    /// added and deleted while the server runs; hold <see cref="Lock"/> while changing them.
    /// </summary>
    public class CustomNodeManager2 : INodeManager, IDisposable
    {
        private readonly Dictionary<NodeId, NodeState> _nodes = [];
        private readonly string[] _namespaceUris;

        public CustomNodeManager2(IServerInternal server, ApplicationConfiguration? configuration, params string[] namespaceUris)
        {
            Server = server ?? throw new ArgumentNullException(nameof(server));
            _namespaceUris = namespaceUris ?? [];
            NamespaceIndexes = _namespaceUris.Select(server.NamespaceUris.GetIndexOrAppend).ToArray();
            SystemContext = server.DefaultSystemContext;
        }

        public IServerInternal Server { get; }
        public ServerSystemContext SystemContext { get; }
        public object Lock { get; } = new();
        public IEnumerable<string> NamespaceUris => _namespaceUris;
        public IReadOnlyList<ushort> NamespaceIndexes { get; }

        /// <summary>The index of the first namespace.</summary>
        public ushort NamespaceIndex => NamespaceIndexes.Count > 0 ? NamespaceIndexes[0] : (ushort)0;

        /// <summary>The nodes this manager owns, by id.</summary>
        protected IReadOnlyDictionary<NodeId, NodeState> PredefinedNodes => _nodes;

        public virtual void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences) { }

        public virtual void DeleteAddressSpace()
        {
            lock (Lock)
            {
                foreach (NodeState node in _nodes.Values)
                    node.Dispose();
                _nodes.Clear();
            }
        }

        /// <summary>Registers a node and all its children, so clients can browse, read, write and call them.</summary>
        protected virtual void AddPredefinedNode(ISystemContext context, NodeState node)
        {
            ArgumentNullException.ThrowIfNull(node);
            lock (Lock)
            {
                _nodes[node.NodeId] = node;
                var children = new List<BaseInstanceState>();
                node.GetChildren(context, children);
                foreach (BaseInstanceState child in children)
                    AddPredefinedNode(context, child);
            }
        }

        /// <summary>Removes a node and its children; false when the node is not known.</summary>
        public virtual bool DeleteNode(ISystemContext context, NodeId nodeId)
        {
            lock (Lock)
            {
                if (!_nodes.TryGetValue(nodeId, out NodeState? node))
                    return false;
                RemoveWithChildren(context, node);
                if (node is BaseInstanceState { Parent: { } parent } instance)
                    parent.RemoveChild(instance);
                return true;
            }
        }

        private void RemoveWithChildren(ISystemContext context, NodeState node)
        {
            _nodes.Remove(node.NodeId);
            var children = new List<BaseInstanceState>();
            node.GetChildren(context, children);
            foreach (BaseInstanceState child in children)
                RemoveWithChildren(context, child);
        }

        /// <summary>The node with this id, or null.</summary>
        public NodeState? Find(NodeId nodeId)
        {
            lock (Lock)
                return _nodes.TryGetValue(nodeId, out NodeState? node) ? node : null;
        }

        public virtual object? GetManagerHandle(NodeId nodeId) => Find(nodeId);

        public virtual void AddReferences(IDictionary<NodeId, IList<IReference>> references)
        {
            lock (Lock)
            {
                foreach ((NodeId sourceId, IList<IReference> list) in references)
                {
                    if (!_nodes.TryGetValue(sourceId, out NodeState? source))
                        continue;
                    foreach (IReference reference in list)
                        source.AddReference(reference.ReferenceTypeId, reference.IsInverse, reference.TargetId);
                }
            }
        }

        /// <summary>Asks the owner of <paramref name="sourceId"/> to add a reference to <paramref name="targetId"/>.</summary>
        protected void AddExternalReference(NodeId sourceId, NodeId referenceTypeId, bool isInverse, NodeId targetId,
            IDictionary<NodeId, IList<IReference>> externalReferences)
        {
            if (!externalReferences.TryGetValue(sourceId, out IList<IReference>? list))
                externalReferences[sourceId] = list = new List<IReference>();
            list.Add(new NodeStateReference(referenceTypeId, isInverse, targetId));
        }

        public virtual void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Holds the standard Root and Objects folders and dispatches to the node managers; it answers the
    /// Browse, Read, Write and Call services of in-process sessions.
    /// </summary>
    public class MasterNodeManager : IDisposable
    {
        private readonly IServerInternal _server;
        private readonly List<INodeManager> _managers;
        private readonly Dictionary<NodeId, NodeState> _core = [];
        private readonly object _coreLock = new();

        public MasterNodeManager(IServerInternal server, ApplicationConfiguration configuration, string? dynamicNamespaceUri,
            params INodeManager[] additionalManagers)
        {
            _server = server ?? throw new ArgumentNullException(nameof(server));
            _managers = [.. additionalManagers ?? []];
            if (!string.IsNullOrEmpty(dynamicNamespaceUri))
                server.NamespaceUris.GetIndexOrAppend(dynamicNamespaceUri);

            // Only the Root and Objects folders exist here. The SDK's address space also holds the
            // standard Types and Views folders, the Server object and its diagnostics, so browsing
            // or reading those nodes gives BadNodeIdUnknown in this stub.
            var root = new FolderState(null) { NodeId = ObjectIds.RootFolder, BrowseName = "Root", DisplayName = "Root" };
            var objects = new FolderState(root) { NodeId = ObjectIds.ObjectsFolder, BrowseName = "Objects", DisplayName = "Objects" };
            root.AddChild(objects);
            _core[root.NodeId] = root;
            _core[objects.NodeId] = objects;
        }

        public IReadOnlyList<INodeManager> NodeManagers => _managers;

        /// <summary>Builds every manager's address space and links what they ask to be linked.</summary>
        public virtual void Startup()
        {
            var externalReferences = new Dictionary<NodeId, IList<IReference>>();
            foreach (INodeManager manager in _managers)
                manager.CreateAddressSpace(externalReferences);

            lock (_coreLock)
            {
                foreach ((NodeId sourceId, IList<IReference> list) in externalReferences)
                {
                    if (!_core.TryGetValue(sourceId, out NodeState? source))
                        continue;
                    foreach (IReference reference in list)
                        source.AddReference(reference.ReferenceTypeId, reference.IsInverse, reference.TargetId);
                }
            }
            foreach (INodeManager manager in _managers)
                manager.AddReferences(externalReferences);
        }

        public virtual void Shutdown()
        {
            foreach (INodeManager manager in _managers)
                manager.DeleteAddressSpace();
        }

        public void Dispose()
        {
            foreach (INodeManager manager in _managers)
                (manager as IDisposable)?.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>The node and the lock guarding it, or null.</summary>
        private (NodeState Node, object Gate)? Resolve(NodeId? nodeId)
        {
            if (NodeId.IsNull(nodeId))
                return null;
            lock (_coreLock)
            {
                if (_core.TryGetValue(nodeId!, out NodeState? core))
                    return (core, _coreLock);
            }
            foreach (INodeManager manager in _managers)
            {
                if (manager.GetManagerHandle(nodeId!) is NodeState node)
                    return (node, manager is CustomNodeManager2 custom ? custom.Lock : manager);
            }
            return null;
        }

        internal List<ReferenceDescription>? Browse(ISystemContext context, BrowseDescription description)
        {
            if (Resolve(description.NodeId) is not { } source)
                return null;

            var references = new List<(NodeId Type, bool Forward, ExpandedNodeId Target)>();
            lock (source.Gate)
            {
                var children = new List<BaseInstanceState>();
                source.Node.GetChildren(context, children);
                foreach (BaseInstanceState child in children)
                    references.Add((child.ReferenceTypeId, true, child.NodeId));
                if (source.Node is BaseInstanceState { Parent: { } parent } instance)
                    references.Add((instance.ReferenceTypeId, false, parent.NodeId));
                if (source.Node.TypeDefinition is { } typeDefinition)
                    references.Add((ReferenceTypeIds.HasTypeDefinition, true, typeDefinition));
                var own = new List<IReference>();
                source.Node.GetReferences(context, own);
                foreach (IReference reference in own)
                    references.Add((reference.ReferenceTypeId, !reference.IsInverse, reference.TargetId));
            }

            var result = new List<ReferenceDescription>();
            var mask = (BrowseResultMask)description.ResultMask;
            foreach ((NodeId type, bool forward, ExpandedNodeId targetId) in references)
            {
                if (description.BrowseDirection == BrowseDirection.Forward && !forward)
                    continue;
                if (description.BrowseDirection == BrowseDirection.Inverse && forward)
                    continue;
                if (!ReferenceTypeIds.Matches(description.ReferenceTypeId, description.IncludeSubtypes, type))
                    continue;
                NodeId? localTarget = ExpandedNodeId.ToNodeId(targetId, _server.NamespaceUris);
                if (Resolve(localTarget) is not { } target)
                    continue;
                if (description.NodeClassMask != 0 && ((uint)target.Node.NodeClass & description.NodeClassMask) == 0)
                    continue;

                var reference = new ReferenceDescription { NodeId = localTarget! };
                if (mask.HasFlag(BrowseResultMask.ReferenceTypeId)) reference.ReferenceTypeId = type;
                if (mask.HasFlag(BrowseResultMask.IsForward)) reference.IsForward = forward;
                if (mask.HasFlag(BrowseResultMask.NodeClass)) reference.NodeClass = target.Node.NodeClass;
                if (mask.HasFlag(BrowseResultMask.BrowseName)) reference.BrowseName = target.Node.BrowseName;
                if (mask.HasFlag(BrowseResultMask.DisplayName)) reference.DisplayName = target.Node.DisplayName;
                if (mask.HasFlag(BrowseResultMask.TypeDefinition) && target.Node.TypeDefinition is { } targetType)
                    reference.TypeDefinition = targetType;
                result.Add(reference);
            }
            return result;
        }

        internal DataValue Read(ISystemContext context, ReadValueId request)
        {
            if (Resolve(request.NodeId) is not { } found)
                return new DataValue(StatusCodes.BadNodeIdUnknown);

            lock (found.Gate)
            {
                NodeState node = found.Node;
                var variable = node as BaseVariableState;
                var method = node as MethodState;
                switch (request.AttributeId)
                {
                    case Attributes.NodeId: return new DataValue(new Variant(node.NodeId));
                    case Attributes.NodeClass: return new DataValue(new Variant((int)node.NodeClass));
                    case Attributes.BrowseName: return new DataValue(new Variant(node.BrowseName));
                    case Attributes.DisplayName: return new DataValue(new Variant(node.DisplayName));
                    case Attributes.Description: return new DataValue(new Variant(node.Description));
                    case Attributes.Value when variable is not null:
                        if ((variable.AccessLevel & AccessLevels.CurrentRead) == 0)
                            return new DataValue(StatusCodes.BadNotReadable);
                        return new DataValue(new Variant(variable.Value), variable.StatusCode, variable.Timestamp)
                        {
                            ServerTimestamp = DateTime.UtcNow,
                        };
                    case Attributes.DataType when variable is not null: return new DataValue(new Variant(variable.EffectiveDataType));
                    case Attributes.ValueRank when variable is not null: return new DataValue(new Variant(variable.ValueRank));
                    case Attributes.AccessLevel when variable is not null: return new DataValue(new Variant(variable.AccessLevel));
                    case Attributes.UserAccessLevel when variable is not null: return new DataValue(new Variant(variable.UserAccessLevel));
                    case Attributes.Executable when method is not null: return new DataValue(new Variant(method.Executable));
                    case Attributes.UserExecutable when method is not null: return new DataValue(new Variant(method.UserExecutable));
                    // Attributes that the cases above don't cover give BadAttributeIdInvalid in
                    // this stub, even where the node has them, such as WriteMask, ArrayDimensions,
                    // MinimumSamplingInterval, Historizing or EventNotifier. The SDK returns their
                    // values.
                    default: return new DataValue(StatusCodes.BadAttributeIdInvalid);
                }
            }
        }

        internal StatusCode Write(ISystemContext context, WriteValue request)
        {
            if (Resolve(request.NodeId) is not { } found)
                return StatusCodes.BadNodeIdUnknown;
            if (request.AttributeId != Attributes.Value || found.Node is not BaseVariableState variable)
                return StatusCodes.BadNotWritable;

            lock (found.Gate)
            {
                if ((variable.AccessLevel & AccessLevels.CurrentWrite) == 0 || (variable.UserAccessLevel & AccessLevels.CurrentWrite) == 0)
                    return StatusCodes.BadNotWritable;
                object? value = request.Value?.Value;
                if (variable.OnSimpleWriteValue is { } handler)
                {
                    ServiceResult result;
                    try
                    {
                        result = handler(context, variable, ref value) ?? ServiceResult.Good;
                    }
                    catch (Exception exception)
                    {
                        result = new ServiceResult(exception);
                    }
                    if (ServiceResult.IsBad(result))
                        return result.StatusCode;
                }
                // The written value is stored without checking it against the variable's DataType
                // or ValueRank. The SDK refuses a value of the wrong type with BadTypeMismatch.
                variable.Value = value;
                variable.StatusCode = request.Value?.StatusCode ?? StatusCodes.Good;
                return StatusCodes.Good;
            }
        }

        internal CallMethodResult Call(ISystemContext context, CallMethodRequest request)
        {
            if (Resolve(request.ObjectId) is null)
                return new CallMethodResult { StatusCode = StatusCodes.BadNodeIdUnknown };
            // Only the existence of both nodes is checked here. Executable and UserExecutable are
            // not consulted, so a call to a method marked not executable still runs its handler.
            if (Resolve(request.MethodId) is not { Node: MethodState method })
                return new CallMethodResult { StatusCode = StatusCodes.BadMethodInvalid };

            var inputs = request.InputArguments.Select(v => v.Value).ToList();
            var outputs = new List<object?>();
            // The handler runs outside the manager's lock: it may take time or touch other nodes.
            ServiceResult result = method.Call(context, inputs, outputs);
            var answer = new CallMethodResult { StatusCode = result.StatusCode };
            answer.OutputArguments.AddRange(outputs.Select(o => new Variant(o)));
            return answer;
        }
    }

    /// <summary>A server with the standard services: builds its address space from the node managers it creates.</summary>
    public class StandardServer : ServerBase
    {
        private ServerInternalData? _internal;

        protected override void StartApplication(ApplicationConfiguration configuration)
        {
            var data = new ServerInternalData(this);
            _internal = data;
            data.NodeManager = CreateMasterNodeManager(data, configuration);
            data.NodeManager.Startup();
        }

        protected override void StopApplication()
        {
            ServerInternalData? data = _internal;
            if (data is null)
                return;
            data.Sessions.CloseAll();
            data.NodeManager?.Shutdown();
            data.NodeManager?.Dispose();
            _internal = null;
        }

        /// <summary>Creates the master node manager with the server's own node managers.</summary>
        protected virtual MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration) =>
            new(server, configuration, null);

        /// <summary>Called after the server has started and its endpoints are reachable.</summary>
        protected virtual void OnServerStarted(IServerInternal server) { }

        internal override void OnServerStarted() => OnServerStarted(_internal!);

        /// <summary>The running server's context, or null when stopped.</summary>
        public IServerInternal? CurrentInstance => _internal;

        internal override ApplicationDescription Description =>
            DescriptionFor(Configuration!, [.. Configuration!.ServerConfiguration.BaseAddresses.Select(a => new Uri(a))]);

        internal override ServerSession OpenSession(EndpointHost host, EndpointDescription endpoint, string sessionName,
            X509Certificate2? clientCertificate, UserIdentityToken? identityToken)
        {
            ServerInternalData data = _internal ?? throw new ServiceResultException(StatusCodes.BadNotConnected, "The server is stopped.");
            var session = new ServerSession(data, endpoint, sessionName, clientCertificate);
            if (endpoint.SecurityMode > MessageSecurityMode.None && clientCertificate is not null && host.Validator is not null)
            {
                host.Validator.ValidateAsync(new X509Certificate2Collection(clientCertificate)).GetAwaiter().GetResult();
            }
            var args = new ImpersonateEventArgs(identityToken);
            data.Sessions.RaiseImpersonate(session, args);
            session.Identity = args.Identity ?? identityToken switch
            {
                null or AnonymousIdentityToken => new UserIdentity(),
                _ => throw new ServiceResultException(StatusCodes.BadIdentityTokenRejected, "The server accepts no user token."),
            };
            data.Sessions.Add(session);
            return session;
        }
    }

    /// <summary>A standard server that could also dial out to clients (not done in process).</summary>
    public class ReverseConnectServer : StandardServer
    {
    }

    internal sealed class ServerInternalData(ServerBase server) : IServerInternal
    {
        public NamespaceTable NamespaceUris { get; } = new();
        public SessionManager Sessions { get; } = new();
        public ISessionManager SessionManager => Sessions;
        public MasterNodeManager NodeManager { get; set; } = null!;
        public ServerSystemContext DefaultSystemContext => new(NamespaceUris, null, null);
        public ServerProperties? ServerProperties => server.ServerProperties;
    }

    internal sealed class SessionManager : ISessionManager
    {
        private readonly ConcurrentDictionary<NodeId, ServerSession> _sessions = new();

        public event ImpersonateEventHandler? ImpersonateUser;

        internal void RaiseImpersonate(ISession session, ImpersonateEventArgs args) => ImpersonateUser?.Invoke(session, args);

        internal void Add(ServerSession session) => _sessions[session.Id] = session;

        public IList<ISession> GetSessions() => _sessions.Values.Cast<ISession>().ToList();

        public bool CloseSession(NodeId sessionId)
        {
            if (!_sessions.TryRemove(sessionId, out ServerSession? session))
                return false;
            session.Closed = true;
            return true;
        }

        internal void CloseAll()
        {
            foreach (NodeId id in _sessions.Keys.ToList())
                CloseSession(id);
        }
    }

    /// <summary>A session of an in-process client on the server.</summary>
    internal sealed class ServerSession : ISession
    {
        private readonly ServerInternalData _server;
        private readonly ConcurrentDictionary<string, List<ReferenceDescription>> _continuationPoints = new();

        internal ServerSession(ServerInternalData server, EndpointDescription endpoint, string sessionName, X509Certificate2? clientCertificate)
        {
            _server = server;
            Id = new NodeId(Guid.NewGuid(), 1);
            EndpointDescription = endpoint;
            ClientCertificate = clientCertificate;
            SessionDiagnostics = new SessionDiagnosticsDataType { SessionId = Id, SessionName = sessionName ?? string.Empty, EndpointUrl = endpoint.EndpointUrl };
        }

        public NodeId Id { get; }
        public SessionDiagnosticsDataType SessionDiagnostics { get; }
        public X509Certificate2? ClientCertificate { get; }
        public IUserIdentity? Identity { get; set; }
        public EndpointDescription EndpointDescription { get; }
        internal volatile bool Closed;

        internal NamespaceTable NamespaceUris => _server.NamespaceUris;

        private ServerSystemContext Context => new(_server.NamespaceUris, Id, Identity);

        private MasterNodeManager Master
        {
            get
            {
                if (Closed)
                    throw new ServiceResultException(StatusCodes.BadSessionClosed, "The session is closed.");
                return _server.NodeManager;
            }
        }

        internal BrowseResultCollection Browse(uint maxReferencesPerNode, BrowseDescriptionCollection nodesToBrowse)
        {
            var results = new BrowseResultCollection();
            foreach (BrowseDescription description in nodesToBrowse)
            {
                List<ReferenceDescription>? references = Master.Browse(Context, description);
                results.Add(references is null
                    ? new BrowseResult { StatusCode = StatusCodes.BadNodeIdUnknown }
                    : Page(references, maxReferencesPerNode));
            }
            return results;
        }

        internal BrowseResultCollection BrowseNext(bool release, ByteStringCollection continuationPoints)
        {
            _ = Master;
            var results = new BrowseResultCollection();
            foreach (byte[] point in continuationPoints)
            {
                string key = Convert.ToHexString(point ?? []);
                if (!_continuationPoints.TryRemove(key, out List<ReferenceDescription>? rest))
                {
                    results.Add(new BrowseResult { StatusCode = StatusCodes.BadContinuationPointInvalid });
                    continue;
                }
                // The rest of a continued browse comes back in one page, because the limit passed
                // is its own count. The SDK keeps the original maxReferencesPerNode for each
                // BrowseNext.
                results.Add(release ? new BrowseResult() : Page(rest.ToList(), (uint)rest.Count));
            }
            return results;
        }

        private BrowseResult Page(List<ReferenceDescription> references, uint max)
        {
            var result = new BrowseResult();
            if (max == 0 || references.Count <= max)
            {
                result.References.AddRange(references);
                return result;
            }
            result.References.AddRange(references.Take((int)max));
            byte[] point = Guid.NewGuid().ToByteArray();
            _continuationPoints[Convert.ToHexString(point)] = references.Skip((int)max).ToList();
            result.ContinuationPoint = point;
            return result;
        }

        internal DataValueCollection Read(ReadValueIdCollection nodesToRead)
        {
            var results = new DataValueCollection();
            foreach (ReadValueId request in nodesToRead)
                results.Add(Master.Read(Context, request));
            return results;
        }

        internal StatusCodeCollection Write(WriteValueCollection nodesToWrite)
        {
            var results = new StatusCodeCollection();
            foreach (WriteValue request in nodesToWrite)
                results.Add(Master.Write(Context, request));
            return results;
        }

        internal CallMethodResultCollection Call(CallMethodRequestCollection methodsToCall)
        {
            var results = new CallMethodResultCollection();
            foreach (CallMethodRequest request in methodsToCall)
                results.Add(Master.Call(Context, request));
            return results;
        }

        public void Dispose() => _server.Sessions.CloseSession(Id);
    }
}
