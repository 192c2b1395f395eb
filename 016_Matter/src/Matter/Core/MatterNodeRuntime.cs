namespace Matter.Core;

/// <summary>
/// The session of one commissioned node, shared by every device that reads it: opened by the first operation that
/// needs it, dropped when the node stops answering so the next operation opens a new one, and closed when the last
/// lease is released or the controller shuts down.
/// </summary>
internal sealed class MatterNodeRuntime
{
    private readonly Func<CancellationToken, Task<ISession>> _open;
    private readonly SemaphoreSlim _turn = new(1, 1);
    private readonly object _gate = new();
    private ISession? _session;
    private int _leases;
    private bool _shutdown;

    internal MatterNodeRuntime(ulong nodeId, Func<CancellationToken, Task<ISession>> open)
    {
        NodeId = nodeId;
        _open = open ?? throw new ArgumentNullException(nameof(open));
    }

    internal ulong NodeId { get; }

    internal bool IsConnected
    {
        get
        {
            lock (_gate)
            {
                return _session is not null;
            }
        }
    }

    /// <summary>A lease on the node, which keeps its session open until it is disposed.</summary>
    internal MatterNodeLease Acquire()
    {
        lock (_gate)
        {
            if (_shutdown)
            {
                throw new MatterInteractionException($"The Matter controller is shutting down; node {NodeId:X16} is not served.");
            }

            _leases++;
        }

        return new MatterNodeLease(this);
    }

    internal void Release()
    {
        ISession? closing = null;
        lock (_gate)
        {
            if (--_leases == 0)
            {
                closing = _session;
                _session = null;
            }
        }

        closing?.Close();
    }

    /// <summary>Runs one operation on the node's session, one at a time, opening the session first when there is none.</summary>
    internal async Task<T> ExecuteAsync<T>(Func<ISession, CancellationToken, Task<T>> operation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);
        await _turn.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var session = await SessionAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await operation(session, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is MatterTransportException or IOException or TimeoutException)
            {
                // A node that stopped answering gets a new session with the next operation.
                Drop(session);
                throw;
            }
        }
        finally
        {
            _turn.Release();
        }
    }

    internal async Task EnsureConnectedAsync(CancellationToken cancellationToken)
    {
        await _turn.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await SessionAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _turn.Release();
        }
    }

    /// <summary>Closes the session for good; leases still held fail their next operation.</summary>
    internal void Shutdown()
    {
        ISession? closing;
        lock (_gate)
        {
            _shutdown = true;
            closing = _session;
            _session = null;
        }

        closing?.Close();
    }

    private async Task<ISession> SessionAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            if (_shutdown)
            {
                throw new MatterInteractionException($"The Matter controller is shutting down; node {NodeId:X16} is not served.");
            }

            if (_session is { } open)
            {
                return open;
            }
        }

        var session = await _open(cancellationToken).ConfigureAwait(false);
        lock (_gate)
        {
            if (!_shutdown && _leases > 0)
            {
                _session = session;
                return session;
            }
        }

        session.Close();
        throw new MatterInteractionException($"Node {NodeId:X16} is no longer served.");
    }

    private void Drop(ISession session)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_session, session))
            {
                return;
            }

            _session = null;
        }

        session.Close();
    }
}

/// <summary>One device's hold on a node's session; disposing it releases the hold once.</summary>
internal sealed class MatterNodeLease : IDisposable
{
    private readonly MatterNodeRuntime _runtime;
    private int _released;

    internal MatterNodeLease(MatterNodeRuntime runtime)
    {
        _runtime = runtime;
    }

    internal ulong NodeId => _runtime.NodeId;

    internal bool IsConnected => Volatile.Read(ref _released) == 0 && _runtime.IsConnected;

    internal Task EnsureConnectedAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _released) != 0, this);
        return _runtime.EnsureConnectedAsync(cancellationToken);
    }

    internal Task<T> ExecuteAsync<T>(Func<ISession, CancellationToken, Task<T>> operation, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _released) != 0, this);
        return _runtime.ExecuteAsync(operation, cancellationToken);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _released, 1) == 0)
        {
            _runtime.Release();
        }
    }
}
