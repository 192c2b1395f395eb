using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Makaretu.Dns;
using Matter.Core;
using Opc.Ua.Edge.Translator.Interfaces;
using Serilog;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

internal sealed partial class MatterController : IMatterController, IDisposable
{
    /// <summary>
    /// The leading dot makes this match only the end of a full instance name such as
    /// FABRIC-NODE._matter._tcp.local; every comparison against it ignores case.
    /// </summary>
    private const string MatterService = "._matter._tcp.local";

    /// <summary>
    /// Passed to OperationalNodeQuery.AskUntilFoundAsync together with IntervalAfter while waiting
    /// for a node to announce its address.
    /// </summary>
    private static readonly TimeSpan OperationalAddressLookInterval = TimeSpan.FromMilliseconds(250);

    private readonly MulticastService _mdnsService;
    private readonly ServiceDiscovery _serviceDiscovery;
    private readonly Fabric _fabric;
    /// <summary>
    /// One runtime per node id. AcquireNode creates it, every lease on that node shares it, and
    /// ForgetNodeRuntime or Dispose shuts it down.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, MatterNodeRuntime> _nodeRuntimes;
    /// <summary>
    /// SRV target host names that arrived without an address record, mapped to the node id text and
    /// port. An entry is removed once a usable address for that host is seen.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string NodeId, ushort Port)> _unresolvedHosts;
    /// <summary>
    /// Instance name mapped to a short description of its latest SRV record. It is cleared at the
    /// start of each address wait and feeds the timeout warning and HeardAnnouncements.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _heardAnnouncements;
    /// <summary>
    /// Used as a set: the byte value is ignored, and only the interface descriptions collected for
    /// the timeout warning matter.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _discoveryInterfaces;
    /// <summary>
    /// AskForHost sends its A and AAAA queries through this delegate; every other query goes
    /// straight to _mdnsService.SendQuery.
    /// </summary>
    private readonly Action<Message> _sendQuery;
    /// <summary>
    /// Dispose enters this gate after the shutdown token has been cancelled, so teardown runs
    /// outside any pairing's commissioning turn.
    /// </summary>
    private readonly MatterCommissioningGate _commissioningGate;
    private readonly CancellationTokenSource _shutdown;
    /// <summary>
    /// Guards the dispose state and runtime creation in AcquireNode, so no runtime can be added
    /// after Dispose has shut the existing ones down.
    /// </summary>
    private readonly object _disposeGate;
    /// <summary>
    /// Guards the lazy start of mDNS and the commissioner, and the move to BeginningShutdown. A
    /// start therefore either finishes before shutdown and is seen by Dispose, or it is refused.
    /// </summary>
    private readonly object _startGate;
    /// <summary>
    /// Works with _saveRunning and _savePending so that no more than one background fabric save
    /// runs at a time.
    /// </summary>
    private readonly object _saveGate;
    private BluetoothCommissioner? _commissioner;
    /// <summary>
    /// Set only after MulticastService.Start returns, so Dispose stops the service only if it
    /// actually started.
    /// </summary>
    private bool _mdnsStarted;
    private bool _saveRunning;
    private bool _savePending;
    /// <summary>
    /// Holds a DisposeState value. It is an int so that ThrowIfDisposed can read it with
    /// Volatile.Read outside the locks.
    /// </summary>
    private int _disposeState;
    /// <summary>
    /// Each teardown flag is set only after its step succeeds. If a later step throws,
    /// _disposeState never reaches Disposed, and a repeated Dispose skips the steps that already
    /// finished.
    /// </summary>
    private bool _sessionsClosed;
    private bool _commissionerDisposed;
    private bool _serviceDiscoveryDisposed;
    private bool _mdnsDisposed;

    internal MatterController() : this(Fabric.Load())
    {
    }

    internal MatterController(Fabric fabric) : this(fabric, null)
    {
    }

    public IReadOnlyList<Node> SnapshotCommissionedNodes()
    {
        ThrowIfDisposed();
        // ToArray returns a separate array ordered by NodeId, but the Node objects in it are the
        // live fabric entries.
        return _fabric.Nodes.Values.OrderBy(static node => node.NodeId).ToArray();
    }

    public async Task<MatterPairingResult> PairAsync(MatterPairingRequest request,
        IProgress<MatterPairingProgress> progress, CancellationToken cancellationToken)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        progress?.Report(new MatterPairingProgress(MatterPairingStage.Validating, true));
        ValidatedMatterPairingInput input;
        try
        {
            input = MatterPairingInputParser.Parse(request.SetupPayload, request.Network);
        }
        catch (MatterPairingInputException invalid)
        {
            // A setup payload failure maps to InvalidSetupCode, a Thread dataset failure to
            // InvalidThreadDataset, and any other field to InvalidWiFiCredentials. The node id is
            // null because none has been allocated yet.
            throw new MatterPairingException(invalid.Field switch
            {
                MatterPairingInputField.SetupPayload => MatterPairingFailure.InvalidSetupCode,
                MatterPairingInputField.ThreadOperationalDataset => MatterPairingFailure.InvalidThreadDataset,
                _ => MatterPairingFailure.InvalidWiFiCredentials,
            }, null, invalid);
        }

        // The shutdown token is linked, so that a pairing stops on controller shutdown as well as
        // on the caller's cancellation.
        var runShutdown = _shutdown.Token;
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, runShutdown);
        // Only one pairing runs at a time. Waiting on the linked token means a cancel or shutdown
        // while queued ends the wait. The turn is released at method exit, after the save.
        using var commissioningTurn = await _commissioningGate.EnterAsync(operation.Token)
            .ConfigureAwait(false);
        var operationToken = operation.Token;
        // The commissioner is created on first use. It receives AllocateOperationalNodeId as the
        // source of the new node's id.
        var node = await StartCommissioner().CommissionAsync(input, AllocateOperationalNodeId, progress,
            operationToken).ConfigureAwait(false);
        // mDNS is started whether or not commissioning succeeded, so the new node's announcements
        // can update its address. This call also throws ObjectDisposedException if shutdown began
        // meanwhile.
        StartOperationalDiscovery();

        if (!node.IsCommissioned)
        {
            throw new MatterPairingException(MatterPairingFailure.NetworkJoinFailed, node.NodeId);
        }

        // The fabric is saved only after commissioning has succeeded. A failed pairing therefore
        // leaves the saved fabric unchanged.
        progress?.Report(new MatterPairingProgress(MatterPairingStage.SavingFabric, false));
        try
        {
            // Cancellation here surfaces as OperationCanceledException, because the filter below
            // maps only the persistence exception types to FabricPersistenceFailed.
            await _fabric.SaveAsync(operationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsFabricPersistenceFailure(exception))
        {
            throw new MatterPairingException(MatterPairingFailure.FabricPersistenceFailed, node.NodeId, exception);
        }

        progress?.Report(new MatterPairingProgress(MatterPairingStage.Completed, false));
        return new MatterPairingResult(node.NodeId);
    }

    public bool MatchesConfiguredEndpoint(string? discoveredEndpoint, string? configuredEndpoint)
    {
        ThrowIfDisposed();
        return EndpointsMatch(discoveredEndpoint, configuredEndpoint);
    }

    /// <summary>
    /// The two endpoints are compared only by node id, so different host names still match. Parse
    /// failures of the four listed kinds give false instead of an exception.
    /// </summary>
    internal static bool EndpointsMatch(string? discoveredEndpoint, string? configuredEndpoint)
    {
        try
        {
            var discovered = MatterCommissionedEndpoint.Parse(discoveredEndpoint!);
            var configured = ParseEndpoint(configuredEndpoint);
            return MatterCommissionedEndpoint.TryParseConfiguration(configured[0], configured[1], out var configuredNodeId)
                   && discovered.NodeId == configuredNodeId;
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException
                                          or IndexOutOfRangeException or OverflowException)
        {
            return false;
        }
    }

    public MatterNodeLease AcquireNode(string? endpoint)
    {
        // ResolveNode throws for a malformed or unknown address before any runtime is created.
        var node = ResolveNode(endpoint);
        StartOperationalDiscovery();
        MatterNodeLease lease;
        lock (_disposeGate)
        {
            ThrowIfDisposed();
            // The runtime is created inside _disposeGate so that Dispose cannot miss it. The
            // runtime calls the session factory, which captures the node resolved above.
            var runtime = _nodeRuntimes.GetOrAdd(
                node.NodeId,
                _ => new MatterNodeRuntime(
                    node.NodeId,
                    cancellationToken => OpenSessionAsync(node, cancellationToken)));
            lease = runtime.Acquire();
        }

        // Checked again once the lease is held. If the node is no longer in the fabric, the lease
        // is released and the runtime is removed and shut down before the call fails.
        if (!HoldsNode(node.NodeId))
        {
            lease.Dispose();
            ForgetNodeRuntime(node.NodeId);
            throw new MatterInteractionException(
                $"Commissioned Matter node {node.NodeId:X16} is not present in this fabric.");
        }

        return lease;
    }

    public Task<object?> ReadAttributeAsync(MatterNodeLease lease, ushort endpoint, uint clusterId,
        uint attributeId, CancellationToken cancellationToken)
    {
        var node = FindCommissionedNode(lease.NodeId);
        // The node is looked up in the fabric on each call. ExecuteAsync supplies the session and
        // token to the delegate.
        return lease.ExecuteAsync(
            (session, token) => node.ReadAttributeAsync(_fabric, session, endpoint, clusterId, attributeId, token),
            cancellationToken);
    }

    public Task<IReadOnlyList<MatterAttributeReport>> ReadAttributesAsync(MatterNodeLease lease,
        IReadOnlyList<MatterAttributePath> paths, CancellationToken cancellationToken)
    {
        var node = FindCommissionedNode(lease.NodeId);
        return lease.ExecuteAsync(
            (session, token) => node.ReadAttributesAsync(
                _fabric, session, paths, $"of the structure of node {lease.NodeId:X16}", token),
            cancellationToken);
    }

    public Task<MatterStatusAnswer> WriteAsync(MatterNodeLease lease, MatterValueWrite write,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(write);
        var node = FindCommissionedNode(lease.NodeId);
        // A set Command means a command invoke with Fields; otherwise it is an attribute write.
        // The missing Attribute or Value errors sit inside the delegate, so they are thrown only
        // when ExecuteAsync runs it.
        return lease.ExecuteAsync(
            (session, token) => write.Command is { } function
                ? node.InvokeAsync(_fabric, session, write.Endpoint, write.Cluster, function,
                    write.Fields, write.Description, token)
                : node.WriteAttributeAsync(_fabric, session,
                    new MatterAttributePath(write.Endpoint, write.Cluster,
                        write.Attribute ?? throw new ArgumentException(
                            "An attribute write names its attribute.", nameof(write))),
                    write.Value ?? throw new ArgumentException(
                        "An attribute write carries its value.", nameof(write)),
                    write.Description, token),
            cancellationToken);
    }

    public void Dispose()
    {
        // Cancelling first lets a running pairing unwind, so entering the commissioning gate below
        // does not wait on a pairing that never ends.
        BeginShutdown();
        lock (_disposeGate)
        {
            if (_disposeState == DisposeState.Disposed)
            {
                return;
            }

            // Teardown order is sessions, then commissioner, then service discovery, then mDNS,
            // then the shutdown token source.
            using var _ = _commissioningGate.Enter();
            if (!_sessionsClosed)
            {
                // Close secure-session stream owners while the address records
                // and session contexts can still be touched.
                foreach (var runtime in _nodeRuntimes.Values)
                {
                    runtime.Shutdown();
                }

                _sessionsClosed = true;
            }

            BluetoothCommissioner? commissioner;
            bool mdnsStarted;
            lock (_startGate)
            {
                // Observe which components reached an OS start. A never-started
                // component must not be shut down below.
                commissioner = _commissioner;
                mdnsStarted = _mdnsStarted;
            }

            if (!_commissionerDisposed)
            {
                commissioner?.Dispose();
                _commissionerDisposed = true;
            }

            if (!_serviceDiscoveryDisposed)
            {
                // Handlers are detached before Dispose so that no further discovery event reaches
                // this object.
                _serviceDiscovery.ServiceDiscovered -= OnServiceDiscovered;
                _serviceDiscovery.ServiceInstanceDiscovered -= OnServiceInstanceDiscovered;
                _serviceDiscovery.Dispose();
                _serviceDiscoveryDisposed = true;
            }

            if (!_mdnsDisposed)
            {
                _mdnsService.NetworkInterfaceDiscovered -= OnNetworkInterfaceDiscovered;
                _mdnsService.AnswerReceived -= OnAnswerReceived;
                if (mdnsStarted)
                {
                    // Closes the sockets owned by MulticastService.
                    _mdnsService.Stop();
                }

                _mdnsService.Dispose();
                _mdnsDisposed = true;
            }

            _disposeState = DisposeState.Disposed;
            // The token source is disposed last. BeginShutdown returns early once the state is
            // Disposed, so it never cancels a disposed source.
            _shutdown.Dispose();
        }
    }

    public void BeginShutdown()
    {
        // Calling this again is harmless: the token is already cancelled and the commissioner is
        // told again.
        lock (_disposeGate)
        {
            if (_disposeState == DisposeState.Disposed)
            {
                return;
            }

            BluetoothCommissioner? commissioner;
            lock (_startGate)
            {
                // The state changes inside _startGate, so StartOperationalDiscovery and
                // StartCommissioner, which check it under the same lock, cannot start anything
                // after this point. The commissioner read here includes any commissioner created
                // before that.
                _disposeState = DisposeState.BeginningShutdown;
                commissioner = _commissioner;
            }

            _shutdown.Cancel();
            commissioner?.BeginShutdown();
        }
    }

    internal bool IsOperationalDiscoveryStarted
    {
        get
        {
            lock (_startGate)
            {
                return _mdnsStarted;
            }
        }
    }

    internal bool IsCommissionerStarted
    {
        get
        {
            lock (_startGate)
            {
                return _commissioner != null;
            }
        }
    }

    /// <summary>Starts the mDNS service exactly once before the
    /// first operational discovery.</summary>
    /// <remarks>The multicast socket pump outlives the first user operation.
    /// Suppressing its creation context prevents that hidden owner from
    /// retaining the calling fiber's trace and synchronization context.</remarks>
    private void StartOperationalDiscovery()
    {
        lock (_startGate)
        {
            ThrowIfDisposed();
            if (!_mdnsStarted)
            {
                // ExecutionContext.SuppressFlow throws InvalidOperationException when flow is
                // already suppressed, so Start is called directly in that case.
                if (ExecutionContext.IsFlowSuppressed())
                {
                    _mdnsService.Start();
                }
                else
                {
                    using var _ = ExecutionContext.SuppressFlow();
                    _mdnsService.Start();
                }

                // If Start throws, the flag stays false: the next call tries again, and Dispose
                // does not call Stop.
                _mdnsStarted = true;
            }
        }
    }

    /// <summary>
    /// Creates the commissioner once under _startGate and refuses to do so after shutdown has
    /// begun. Dispose reads the same field under the same lock.
    /// </summary>
    private BluetoothCommissioner StartCommissioner()
    {
        lock (_startGate)
        {
            ThrowIfDisposed();
            var commissioner = _commissioner;
            if (commissioner is null)
            {
                commissioner = new BluetoothCommissioner(_fabric);
                _commissioner = commissioner;
            }

            return commissioner;
        }
    }

    private Node ResolveNode(string? endpoint)
    {
        // A malformed URI fails here with FormatException. A well-formed one whose segments are
        // not a commissioned node id reaches the branch below.
        var parsed = ParseEndpoint(endpoint);
        if (!MatterCommissionedEndpoint.TryParseConfiguration(parsed[0], parsed[1], out var parsedNodeId))
        {
            // A disposed controller reports ObjectDisposedException here instead of the not-linked
            // error.
            ThrowIfDisposed();
            throw new MatterInteractionException(
                "This Matter Device is not linked to a commissioned node in the local Fabric. Pair it again or use Discover to recover it.");
        }

        // Every URI form must identify one commissioned node.
        return FindCommissionedNode(parsedNodeId);
    }

    private async Task<ISession> OpenSessionAsync(Node node, CancellationToken cancellationToken)
    {
        // Both a last known IP address that parses and a non-zero port are required; otherwise the
        // session fails with a transport error.
        if (string.IsNullOrWhiteSpace(node.LastKnownIpAddress) || node.LastKnownPort == 0 ||
            !IPAddress.TryParse(node.LastKnownIpAddress, out var ipAddress))
        {
            throw new MatterTransportException(
                $"Commissioned Matter node {node.NodeId:X16} has no usable network address.");
        }

        return await new CASEClient(node, _fabric, ipAddress, node.LastKnownPort)
            .EstablishSessionAsync(cancellationToken).ConfigureAwait(false);
    }

    private Node FindCommissionedNode(ulong nodeId) =>
        _fabric.Nodes.Values.FirstOrDefault(node => node.NodeId == nodeId)
        ?? throw new MatterInteractionException(
            $"Commissioned Matter node {nodeId:X16} is not present in this fabric.");

    private ulong AllocateOperationalNodeId()
    {
        ulong nodeId;
        do
        {
            // Eight random bytes are read big-endian and the top bit is cleared, so the id is at
            // most 0x7FFFFFFFFFFFFFFF; for example, all bytes 0xFF give exactly that value.
            nodeId = BinaryPrimitives.ReadUInt64BigEndian(RandomNumberGenerator.GetBytes(8))
                     & 0x7fffffffffffffff;
        }
        // Zero, the fabric's root node id and any id already in the fabric are rejected, and a new
        // value is drawn.
        while (nodeId == 0 || nodeId == _fabric.RootNodeId ||
               _fabric.Nodes.Values.Any(node => node.NodeId == nodeId));

        return nodeId;
    }

    private async Task<Node?> WaitForOperationalAddressAsync(ulong nodeId)
    {
        // The wait ends after 90 seconds or at controller shutdown, whichever comes first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(90));
        var instanceName = OperationalNodeQuery.InstanceName(_fabric.CompressedFabricId, nodeId);
        // Clearing this makes the timeout warning list only the announcements heard during this
        // wait.
        _heardAnnouncements.Clear();
        try
        {
            // Sends the node's query again and again until AddressedNode returns the node.
            return await OperationalNodeQuery.AskUntilFoundAsync(
                () => AskForOperationalNode(instanceName, nodeId),
                () => AddressedNode(nodeId),
                OperationalNodeQuery.IntervalAfter, OperationalAddressLookInterval,
                timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested == false)
        {
            // Reached only on timeout; cancellation caused by shutdown is not caught and
            // propagates. The warning shows at most 12 announcements and 12 interfaces, and the
            // method returns null.
            var heard = _heardAnnouncements.IsEmpty
                ? "none"
                : string.Join("; ", _heardAnnouncements.Take(12).Select(
                    static item => $"{item.Key} ({item.Value})"));
            var interfaces = _discoveryInterfaces.IsEmpty
                ? "none reported"
                : string.Join("; ", _discoveryInterfaces.Keys.Take(12));
            MatterDiagnosticLog.Warning("Commissioning",
                $"Node {nodeId:X16} did not announce itself on the local network within " +
                $"{(int)TimeSpan.FromSeconds(90).TotalSeconds} s (asked for as {instanceName}). " +
                $"Matter announcements heard meanwhile: {heard}. Interfaces searched: {interfaces}.");
            return null;
        }
    }

    private Node? AddressedNode(ulong nodeId)
    {
        var node = FindCommissionedNode(nodeId);
        // Null tells the query loop to keep asking. FindCommissionedNode throws if the node has
        // left the fabric.
        return string.IsNullOrWhiteSpace(node.LastKnownIpAddress) || node.LastKnownPort == 0
            ? null : node;
    }

    private void AskForOperationalNode(string instanceName, ulong nodeId)
    {
        try
        {
            _mdnsService.SendQuery(OperationalNodeQuery.For(instanceName));
        }
        catch (Exception exception) when (exception is System.Net.Sockets.SocketException
                                          or InvalidOperationException or IOException)
        {
            // A socket that closes while a request is in flight is treated like
            // any other transient network problem.
            MatterDiagnosticLog.WriteLine(nodeId, "Discovery",
                "The query for the device on the local network could not be sent ({0}).",
                exception.GetType().Name);
        }
    }

    private bool HoldsNode(ulong nodeId)
    {
        return _fabric.Nodes.Values.Any(node => node.NodeId == nodeId);
    }

    private void ForgetNodeRuntime(ulong nodeId)
    {
        // TryRemove ensures only one caller shuts down a given runtime.
        if (!_nodeRuntimes.TryRemove(nodeId, out var runtime))
        {
            return;
        }

        try
        {
            runtime.Shutdown();
        }
        catch (Exception exception)
        {
            // A failed close is only logged, so the caller's own error, such as the one in
            // AcquireNode, still reaches the user.
            MatterDiagnosticLog.WriteLine(nodeId, "Commissioning",
                "The session of a node that left the Fabric could not be closed ({0}).",
                exception.GetType().Name);
        }
    }

    /// <summary>
    /// Only these exception types count as a failed save; any other exception, including
    /// cancellation, passes through unchanged.
    /// </summary>
    private static bool IsFabricPersistenceFailure(Exception exception) =>
        exception is IOException
            or UnauthorizedAccessException
            or System.Text.Json.JsonException
            or Newtonsoft.Json.JsonException;

    internal static bool HasOperationalCredentials(Node node)
    {
        ArgumentNullException.ThrowIfNull(node);
        var operationalCertificate = node.OperationalNOCAsTLV;
        // Requires both a non-empty operational certificate in TLV form and a subject public key.
        return operationalCertificate is { Length: > 0 } && node.SubjectPublicKey != null;
    }

    private static string[] ParseEndpoint(string? endpoint)
    {
        // The trimmed text must be an absolute URI with the matter scheme (any case), a host, and
        // no query or fragment.
        if (!Uri.TryCreate(endpoint?.Trim(), UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, "matter", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(uri.Host) ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new FormatException("Expected Matter address matter://name/commissioned/node-id.");
        }

        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.UnescapeDataString)
            .ToArray();
        if (segments.Length != 2)
        {
            throw new FormatException("Expected Matter address matter://name/commissioned/node-id.");
        }

        return segments;
    }

    private void OnNetworkInterfaceDiscovered(object? sender, NetworkInterfaceEventArgs e)
    {
        foreach (var networkInterface in e.NetworkInterfaces)
        {
            // Each interface is recorded once under its name and type, for the timeout warning.
            _discoveryInterfaces.TryAdd(
                $"{networkInterface.Name} ({networkInterface.NetworkInterfaceType})", 0);
        }

        // Asks the newly reported interface for every Matter service record.
        _mdnsService.SendQuery("_matter._tcp.local", DnsClass.IN, DnsType.ANY);
    }

    private void OnAnswerReceived(object? sender, MessageEventArgs e)
    {
        // Runs first so that host names left pending by earlier messages are resolved with
        // addresses carried in this one.
        var changed = NoteAnnouncements(e);
        // SRV records are taken only from Answers, but their addresses may come from either
        // section. The sender endpoint supplies the scope for link-local IPv6.
        foreach (var (nodeId, address, port) in ResolveOperationalAdvertisements(
                     e.Message.Answers.OfType<SRVRecord>(),
                     e.Message.Answers.OfType<AddressRecord>()
                         .Concat(e.Message.AdditionalRecords.OfType<AddressRecord>()),
                     _fabric.CompressedFabricId,
                     e.RemoteEndPoint))
        {
            changed |= _fabric.UpdateNodeWithIPAddress(nodeId, address.ToString(), port);
        }

        foreach (var (announcedNodeId, parameters) in ReadAnnouncedSessionParameters(
                     e.Message.Answers.Concat(e.Message.AdditionalRecords).OfType<TXTRecord>(),
                     _fabric.CompressedFabricId))
        {
            // Node id text that is not hexadecimal is ignored. Session parameters are set in
            // memory only and do not count toward a save.
            if (ulong.TryParse(announcedNodeId, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var id))
            {
                var known = _fabric.Nodes.Values.FirstOrDefault(node => node.NodeId == id);
                if (known != null)
                {
                    known.SessionParameters = parameters;
                }
            }
        }

        if (changed)
        {
            RequestFabricSave();
        }
    }

    internal static IReadOnlyList<(string NodeId, MatterSessionParameters Parameters)> ReadAnnouncedSessionParameters(
        IEnumerable<TXTRecord> records, ReadOnlySpan<byte> compressedFabricId)
    {
        ArgumentNullException.ThrowIfNull(records);
        // The prefix is the compressed fabric id as 16 uppercase hex digits followed by a dash. An
        // id span shorter than 8 bytes makes ReadUInt64BigEndian throw.
        var prefix = BinaryPrimitives.ReadUInt64BigEndian(compressedFabricId)
            .ToString("X16", CultureInfo.InvariantCulture) + "-";
        var announced = new List<(string NodeId, MatterSessionParameters Parameters)>();
        foreach (var record in records)
        {
            var name = record.Name.ToString().TrimEnd('.');
            if (name.EndsWith(MatterService, StringComparison.OrdinalIgnoreCase) &&
                name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                // The node id is the text between the prefix and the service suffix. For
                // A1B2C3D4E5F60718-00000000000000AB._matter._tcp.local, the length 52 minus 19
                // minus 17 leaves the 16-character 00000000000000AB.
                var nodeId = name.Substring(prefix.Length, name.Length - MatterService.Length - prefix.Length);
                announced.Add((nodeId, MatterSessionParameters.FromTxt(record.Strings)));
            }
        }

        return announced;
    }

    internal IReadOnlyDictionary<string, string> HeardAnnouncements => _heardAnnouncements;

    internal bool NoteAnnouncements(MessageEventArgs e)
    {
        var addresses = e.Message.Answers.OfType<AddressRecord>()
            .Concat(e.Message.AdditionalRecords.OfType<AddressRecord>())
            .ToArray();
        var fabricPrefix = BinaryPrimitives.ReadUInt64BigEndian(_fabric.CompressedFabricId)
            .ToString("X16", CultureInfo.InvariantCulture) + "-";
        // SRV records are taken from both sections here, so every Matter announcement is recorded,
        // whichever fabric it belongs to.
        foreach (var server in e.Message.Answers.Concat(e.Message.AdditionalRecords).OfType<SRVRecord>())
        {
            var instance = server.Name.ToString().TrimEnd('.');
            if (!instance.EndsWith(MatterService, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var host = server.Target.ToString().TrimEnd('.');
            var hasAddress = addresses.Any(address => string.Equals(
                address.Name.ToString().TrimEnd('.'), host, StringComparison.OrdinalIgnoreCase));
            _heardAnnouncements[instance] =
                $"{host}:{server.Port}{(hasAddress ? string.Empty : ", no address")} from {e.RemoteEndPoint?.Address}";
            // Only this fabric's instances with no address in the same message are kept pending,
            // and their host is asked for A and AAAA records.
            if (!hasAddress && instance.StartsWith(fabricPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // After the prefix, the node id ends at the first dot, for example
                // 00000000000000AB from 00000000000000AB._matter._tcp.local.
                var nodeId = instance.Substring(fabricPrefix.Length).Split('.')[0];
                _unresolvedHosts[host] = (nodeId, server.Port);
                AskForHost(server.Target, DnsType.A);
                AskForHost(server.Target, DnsType.AAAA);
            }
        }

        var changed = false;
        foreach (var named in addresses.GroupBy(
                     address => address.Name.ToString().TrimEnd('.'), StringComparer.OrdinalIgnoreCase))
        {
            // This is the point where answers to the earlier A and AAAA queries complete a pending
            // host.
            if (_unresolvedHosts.TryGetValue(named.Key, out var pending))
            {
                var preferred = PreferredOperationalAddress(named.Select(address => address.Address), e.RemoteEndPoint);
                // A host with only unscoped link-local addresses has no preferred address, so it
                // stays pending until a usable address arrives.
                if (preferred != null)
                {
                    changed |= _fabric.UpdateNodeWithIPAddress(pending.NodeId, preferred.ToString(), pending.Port);
                    _unresolvedHosts.TryRemove(named.Key, out _);
                }
            }
        }

        return changed;
    }

    private void AskForHost(DomainName host, DnsType type)
    {
        // A plain query (QR false) with one question for the host.
        var query = new Message { Opcode = MessageOperation.Query, QR = false };
        query.Questions.Add(new Question { Name = host, Class = DnsClass.IN, Type = type });
        _sendQuery(query);
    }

    private void RequestFabricSave()
    {
        lock (_saveGate)
        {
            // A request made while a save is running only marks another pass; the running loop
            // then saves once more. Many requests during one save therefore produce a single extra
            // save.
            if (_saveRunning)
            {
                _savePending = true;
                return;
            }

            _saveRunning = true;
        }

        // Runs on the thread pool and is not tied to the shutdown token.
        _ = Task.Run(SaveFabricUntilQuietAsync, CancellationToken.None);
    }

    private async Task SaveFabricUntilQuietAsync()
    {
        while (true)
        {
            try
            {
                await _fabric.SaveAsync().ConfigureAwait(false);
            }
            catch (Exception exception) when (IsFabricPersistenceFailure(exception))
            {
                // A persistence failure is logged, and the loop still checks whether another save
                // was requested meanwhile.
                MatterDiagnosticLog.WriteLine(
                    "Could not save the Matter fabric after a device announcement: " + exception.Message);
            }

            lock (_saveGate)
            {
                // The running flag is cleared under the same lock that RequestFabricSave checks,
                // so a request is either seen here or starts a new loop.
                if (!_savePending)
                {
                    _saveRunning = false;
                    return;
                }

                _savePending = false;
            }
        }
    }

    internal static IReadOnlyList<(string NodeId, IPAddress Address, ushort Port)> ResolveOperationalAdvertisements(
        IEnumerable<SRVRecord> servers,
        IEnumerable<AddressRecord> addresses,
        ReadOnlySpan<byte> compressedFabricId,
        IPEndPoint? receivedFrom = null)
    {
        ArgumentNullException.ThrowIfNull(servers);
        ArgumentNullException.ThrowIfNull(addresses);
        var fabricId = BinaryPrimitives.ReadUInt64BigEndian(compressedFabricId)
            .ToString("X16", CultureInfo.InvariantCulture);
        var known = addresses.ToArray();
        var resolved = new List<(string NodeId, IPAddress Address, ushort Port)>();
        foreach (var server in servers)
        {
            var name = server.Name.ToString();
            if (!name.EndsWith(MatterService, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // With the service suffix removed, the name splits on dashes into the fabric id and
            // the node id. For A1B2C3D4E5F60718-00000000000000AB this gives ["A1B2C3D4E5F60718",
            // "00000000000000AB"].
            var parts = name.Replace(MatterService, string.Empty, StringComparison.OrdinalIgnoreCase).Split('-');
            // Only address records whose name equals the SRV target host are considered.
            var address = PreferredOperationalAddress(
                known.Where(candidate => string.Equals(
                        candidate.Name.ToString().TrimEnd('.'),
                        server.Target.ToString().TrimEnd('.'),
                        StringComparison.OrdinalIgnoreCase))
                    .Select(candidate => candidate.Address),
                receivedFrom);
            // An advertisement counts only if it has a usable address and its fabric id matches
            // this fabric's, ignoring case.
            if (address != null && parts.Length >= 2 &&
                string.Equals(fabricId, parts[0], StringComparison.OrdinalIgnoreCase))
            {
                resolved.Add((parts[1], address, server.Port));
            }
        }

        return resolved;
    }

    internal static IPAddress? PreferredOperationalAddress(IEnumerable<IPAddress> announced, IPEndPoint? receivedFrom)
    {
        IPAddress? ipv4 = null;
        IPAddress? linkLocal = null;
        foreach (var address in announced)
        {
            switch (address.AddressFamily)
            {
                case AddressFamily.InterNetwork:
                    ipv4 ??= address;
                    break;
                case AddressFamily.InterNetworkV6 when !address.IsIPv6LinkLocal:
                    return address;
                case AddressFamily.InterNetworkV6:
                    // If WithInterface returns null, linkLocal stays null and a later link-local
                    // address gets its chance.
                    linkLocal ??= WithInterface(address, receivedFrom);
                    break;
            }
        }

        return ipv4 ?? linkLocal;
    }

    private static IPAddress? WithInterface(IPAddress linkLocal, IPEndPoint? receivedFrom)
    {
        // A link-local address that already carries a scope is used as it is.
        if (linkLocal.ScopeId != 0)
        {
            return linkLocal;
        }

        var sender = receivedFrom?.Address;
        // Without an IPv6 sender that has a scope, there is no way to tell which interface the
        // address belongs to, so it is unusable.
        if (sender == null || sender.AddressFamily != AddressFamily.InterNetworkV6 || sender.ScopeId == 0)
        {
            return null;
        }

        // Borrows the scope of the interface the answer arrived on. For example, fe80::1 received
        // from fe80::9%3 becomes fe80::1%3.
        return new IPAddress(linkLocal.GetAddressBytes(), sender.ScopeId);
    }

    private void OnServiceInstanceDiscovered(object? sender, ServiceInstanceDiscoveryEventArgs e)
    {
        // Asks for the instance's SRV record, whose answer then reaches OnAnswerReceived.
        _mdnsService.SendQuery(e.ServiceInstanceName, DnsClass.IN, DnsType.SRV);
    }

    private void OnServiceDiscovered(object? sender, DomainName serviceName)
    {
        // Asks for the service's PTR records, which name its instances.
        _mdnsService.SendQuery(serviceName, DnsClass.IN, DnsType.PTR);
    }

    private void ThrowIfDisposed()
    {
        // BeginningShutdown counts as disposed too: any state other than Running throws.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeState) != DisposeState.Running, this);
    }

    private static class DisposeState
    {
        public const int Running = 0;
        public const int BeginningShutdown = 1;
        public const int Disposed = 2;
    }
}
