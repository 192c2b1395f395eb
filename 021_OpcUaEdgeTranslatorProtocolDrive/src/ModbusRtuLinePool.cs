/*
 * Shares one session per serial line among all units that lease it, keyed by the line id taken
 * from each endpoint's settings. Acquire reuses a session with the same physical settings and
 * replaces a mismatched one only when it has no leases; otherwise it throws. Release drops a lease
 * and shuts the session down when the last one goes. Configuration leases decide each line's
 * minimum transaction interval, which is pushed into the live session whenever it changes. Locks
 * nest in one order: a per-line gate, then _gate for the dictionaries, then _healthGate for
 * snapshots. Connect and shutdown run under the line gate alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Opc.Ua.Edge.Translator.Interfaces;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Maps configured serial-port attachments to configuration-supplied line identities.
/// Incompatible settings are rejected until every unit has released the line.
/// </summary>
internal sealed class ModbusRtuLinePool : ISharedTransportHealthProvider
{
    private readonly IModbusRtuLineTransportFactory _transportFactory;
    private readonly TimeProvider _timeProvider;
    private readonly IModbusRtuTransactionClock _transactionClock;
    private readonly int _maxConsecutiveWrites;
    private readonly object _gate = new();
    /// <summary>
    /// Kept separate from _gate so session health callbacks and health readers never need the pool
    /// lock; code holding _gate may take it, but never the reverse.
    /// </summary>
    private readonly object _healthGate = new();
    private readonly Dictionary<Guid, ModbusRtuLineSession> _sessions = [];
    private readonly Dictionary<Guid, LineConfigurationPolicy> _configurationPolicies = [];
    private readonly Dictionary<Guid, SharedTransportHealthSnapshot> _health = [];
    /// <summary>
    /// Per-line lock objects, created on first use and removed once no caller is inside; they
    /// serialize Acquire and Release for one line while other lines proceed.
    /// </summary>
    private readonly Dictionary<Guid, LineGate> _lineGates = [];

    public ModbusRtuLinePool()
        : this(new NModbusRtuLineTransportFactory(), TimeProvider.System, maxConsecutiveWrites: 4)
    {
    }

    internal ModbusRtuLinePool(
        IModbusRtuLineTransportFactory transportFactory,
        TimeProvider timeProvider,
        int maxConsecutiveWrites = 4)
        : this(
            transportFactory,
            timeProvider,
            StopwatchModbusRtuTransactionClock.Instance,
            maxConsecutiveWrites)
    {
    }

    internal ModbusRtuLinePool(
        IModbusRtuLineTransportFactory transportFactory,
        TimeProvider timeProvider,
        IModbusRtuTransactionClock transactionClock,
        int maxConsecutiveWrites = 4)
    {
        _transportFactory = transportFactory ?? throw new ArgumentNullException(nameof(transportFactory));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _transactionClock = transactionClock ?? throw new ArgumentNullException(nameof(transactionClock));
        _maxConsecutiveWrites = maxConsecutiveWrites;
    }

    internal int ActiveLineCount
    {
        get
        {
            lock (_gate)
                return _sessions.Count;
        }
    }

    internal int ActiveConfigurationPolicyCount
    {
        get
        {
            lock (_gate)
                return _configurationPolicies.Count;
        }
    }

    public ModbusRtuLineLease Acquire(ModbusRtuEndpoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        var settings = ModbusRtuLineSettings.FromEndpoint(endpoint);
        // Connecting and shutting down happen while this line's gate is held but _gate is not, so
        // slow port work on one line does not block the pool for other lines.
        var lineGate = EnterLineGate(settings.LineId);
        try
        {
            lock (lineGate)
            {
                ModbusRtuLineSession? staleSession;
                ModbusRtuLineSession lineSession;
                lock (_gate)
                {
                    // Throws if the line is open and leased with different physical settings; an
                    // unleased mismatched session is detached here and shut down just below.
                    staleSession = TakeIncompatibleSession(settings);
                }

                if (staleSession is not null)
                    ShutdownSession(staleSession);

                lock (_gate)
                {
                    // A configuration policy takes precedence over the endpoint's own interval;
                    // for example, an endpoint asking for 10 ms on a line whose policy resolves to
                    // 40 ms gets 40 ms.
                    if (_configurationPolicies.TryGetValue(settings.LineId, out var policy))
                    {
                        settings = settings.WithMinimumTransactionInterval(
                            policy.EffectiveMinimumTransactionIntervalMs);
                    }

                    lineSession = _sessions.TryGetValue(settings.LineId, out var existing)
                        ? existing
                        : CreateSession(settings);
                    // Also applied to a reused session, so the interval resolved by the latest
                    // Acquire is what the shared session uses.
                    lineSession.UpdateMinimumTransactionInterval(settings.MinimumTransactionIntervalMs);
                }

                // ExecutionContext.SuppressFlow throws if flow is already suppressed, hence the
                // check; in both branches work started by ConnectForLease does not capture the
                // caller's context.
                if (!ExecutionContext.IsFlowSuppressed())
                {
                    using var suppressedFlow = ExecutionContext.SuppressFlow();
                    lineSession.ConnectForLease();
                    lineSession.AddLease();
                }
                else
                {
                    lineSession.ConnectForLease();
                    lineSession.AddLease();
                }

                return new ModbusRtuLineLease(this, lineSession, endpoint.UnitId);
            }
        }
        finally
        {
            LeaveLineGate(settings.LineId);
        }
    }

    internal IDisposable AcquireConfigurationLease(Guid lineId, int minimumTransactionIntervalMs)
    {
        ValidateLineId(lineId);
        SerialLine.ValidateMinimumTransactionIntervalMs(minimumTransactionIntervalMs);
        lock (_gate)
        {
            // A policy can exist before any unit acquires the line; if no session exists yet
            // nothing is applied now, and Acquire reads the policy when it creates one.
            if (!_configurationPolicies.TryGetValue(lineId, out var policy))
            {
                policy = new LineConfigurationPolicy();
                _configurationPolicies.Add(lineId, policy);
            }

            var leaseId = policy.AddLease(minimumTransactionIntervalMs);
            ApplyPolicyToSessionCore(lineId, policy);
            return new ConfigurationLease(this, lineId, leaseId);
        }
    }

    internal bool UpdateMinimumTransactionInterval(Guid lineId, int minimumTransactionIntervalMs)
    {
        ValidateLineId(lineId);
        SerialLine.ValidateMinimumTransactionIntervalMs(minimumTransactionIntervalMs);
        lock (_gate)
        {
            // An online override needs at least one configuration lease on the line; without a
            // policy this returns false and changes nothing.
            if (!_configurationPolicies.TryGetValue(lineId, out var policy))
                return false;

            policy.SetOnlineOverride(minimumTransactionIntervalMs);
            ApplyPolicyToSessionCore(lineId, policy);
            return true;
        }
    }

    public IReadOnlyList<SharedTransportHealthSnapshot> GetSharedTransportHealth()
    {
        // Returns a copy ordered by Id, so callers can enumerate it without holding the lock.
        lock (_healthGate)
            return [.. _health.Values.OrderBy(snapshot => snapshot.Id)];
    }

    internal void Release(ModbusRtuLineSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        var lineId = session.Settings.LineId;
        var lineGate = EnterLineGate(lineId);
        try
        {
            lock (lineGate)
            {
                lock (_gate)
                {
                    // Rejects a session that is no longer the line's current one; the caller's
                    // lease then stays unreleased and can retry.
                    if (!_sessions.TryGetValue(lineId, out var current)
                        || !ReferenceEquals(current, session))
                    {
                        throw new InvalidOperationException(
                            "The Modbus RTU line lease no longer belongs to this pool.");
                    }

                    session.RemoveLease();
                    if (session.LeaseCount > 0)
                        return;
                    _sessions.Remove(lineId);
                    // Health is dropped before shutdown; if Shutdown throws, ShutdownSession
                    // writes a Failed snapshot back for the line.
                    RemoveHealth(lineId);
                }

                ShutdownSession(session);
            }
        }
        finally
        {
            LeaveLineGate(lineId);
        }
    }

    private LineGate EnterLineGate(Guid lineId)
    {
        lock (_gate)
        {
            if (!_lineGates.TryGetValue(lineId, out var lineGate))
            {
                lineGate = new LineGate();
                _lineGates.Add(lineId, lineGate);
            }

            // Counted under _gate so concurrent callers on the same line always get the same gate
            // object, and the entry is removed only after the last of them leaves.
            lineGate.Callers++;
            return lineGate;
        }
    }

    private void LeaveLineGate(Guid lineId)
    {
        lock (_gate)
        {
            if (!_lineGates.TryGetValue(lineId, out var lineGate))
                return;

            if (--lineGate.Callers == 0)
                _lineGates.Remove(lineId);
        }
    }

    private ModbusRtuLineSession? TakeIncompatibleSession(ModbusRtuLineSettings settings)
    {
        if (!_sessions.TryGetValue(settings.LineId, out var existing)
            || existing.Settings.HasSamePhysicalConfiguration(settings))
        {
            return null;
        }

        // Another unit still uses the line, so the new settings cannot take it over.
        if (existing.LeaseCount > 0)
        {
            throw new InvalidOperationException(
                $"Modbus RTU line {settings.LineId:N} is already open with different physical settings.");
        }

        _sessions.Remove(settings.LineId);
        RemoveHealth(settings.LineId);
        return existing;
    }

    private void ReleaseConfigurationLease(Guid lineId, long leaseId)
    {
        lock (_gate)
        {
            if (!_configurationPolicies.TryGetValue(lineId, out var policy)
                || !policy.RemoveLease(leaseId))
            {
                return;
            }

            // Removing the last lease drops the policy, including any online override; the session
            // keeps the interval it was last given.
            if (policy.LeaseCount == 0)
            {
                _configurationPolicies.Remove(lineId);
                return;
            }

            // Otherwise the effective interval is recomputed from the remaining leases and pushed
            // to the session.
            ApplyPolicyToSessionCore(lineId, policy);
        }
    }

    private bool ApplyPolicyToSessionCore(Guid lineId, LineConfigurationPolicy policy)
    {
        if (!_sessions.TryGetValue(lineId, out var session))
            return false;

        session.UpdateMinimumTransactionInterval(policy.EffectiveMinimumTransactionIntervalMs);
        return true;
    }

    private ModbusRtuLineSession CreateSession(ModbusRtuLineSettings settings)
    {
        // The snapshot starts as Unknown; the callback handed to the session replaces it with each
        // state it reports, under the same line id and port.
        UpdateHealth(settings, SharedTransportHealthState.Unknown, null);
        var session = new ModbusRtuLineSession(
            settings,
            _transportFactory,
            _timeProvider,
            _transactionClock,
            (state, diagnostic) => UpdateHealth(settings, state, diagnostic),
            _maxConsecutiveWrites);
        _sessions.Add(settings.LineId, session);
        return session;
    }

    private void ShutdownSession(ModbusRtuLineSession session)
    {
        try
        {
            session.Shutdown();
        }
        catch (Exception ex)
        {
            // A message that is empty or whitespace is replaced by the exception type name, so the
            // Failed snapshot always carries a diagnostic.
            UpdateHealth(
                session.Settings,
                SharedTransportHealthState.Failed,
                string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message);
            throw;
        }
    }

    private void UpdateHealth(
        ModbusRtuLineSettings settings,
        SharedTransportHealthState state,
        string? diagnostic)
    {
        lock (_healthGate)
        {
            _health[settings.LineId] = new SharedTransportHealthSnapshot(
                settings.LineId,
                settings.SerialPort,
                state,
                diagnostic);
        }
    }

    private void RemoveHealth(Guid lineId)
    {
        lock (_healthGate)
            _health.Remove(lineId);
    }

    private static void ValidateLineId(Guid lineId)
    {
        // Policies and sessions are keyed by this id, so the empty Guid is not accepted as a line
        // identity.
        if (lineId == Guid.Empty)
            throw new ArgumentException("A stable Modbus RTU line id is required.", nameof(lineId));
    }

    private sealed class LineGate
    {
        /// <summary>
        /// Number of Acquire or Release calls currently using this gate; reaching zero removes it
        /// from _lineGates.
        /// </summary>
        public int Callers { get; set; }
    }

    private sealed class LineConfigurationPolicy
    {
        private readonly Dictionary<long, int> _leases = [];
        private long _nextLeaseId;
        private int? _onlineOverride;
        /// <summary>
        /// Value of _nextLeaseId when the override was set; while an override exists, leases with
        /// ids up to it are ignored.
        /// </summary>
        private long _onlineOverrideCutoffLeaseId;

        public int LeaseCount => _leases.Count;

        /// <summary>
        /// Picks the newest eligible lease, not the largest value. For example, leases 1 = 20 ms
        /// and 2 = 50 ms give 50. An override of 30 then sets the cutoff to 2 and gives 30. A new
        /// lease 3 = 10 ms gives 10, and releasing it returns to 30. With no eligible lease and no
        /// override the result is 0.
        /// </summary>
        public int EffectiveMinimumTransactionIntervalMs
        {
            get
            {
                long selectedLease = 0;
                int? selectedValue = null;
                foreach (var (id, value) in _leases)
                {
                    if (_onlineOverride is not null && id <= _onlineOverrideCutoffLeaseId)
                        continue;

                    if (id > selectedLease)
                    {
                        selectedLease = id;
                        selectedValue = value;
                    }
                }

                return selectedValue ?? _onlineOverride ?? 0;
            }
        }

        public long AddLease(int minimumTransactionIntervalMs)
        {
            // Ids start at 1 and only increase, so a higher id always means a later lease and 0
            // can stand for none selected.
            var id = ++_nextLeaseId;
            _leases.Add(id, minimumTransactionIntervalMs);
            return id;
        }

        public bool RemoveLease(long leaseId) => _leases.Remove(leaseId);

        public void SetOnlineOverride(int minimumTransactionIntervalMs)
        {
            _onlineOverride = minimumTransactionIntervalMs;
            _onlineOverrideCutoffLeaseId = _nextLeaseId;
        }
    }

    private sealed class ConfigurationLease : IDisposable
    {
        private ModbusRtuLinePool? _owner;
        private readonly Guid _lineId;
        private readonly long _leaseId;

        public ConfigurationLease(ModbusRtuLinePool owner, Guid lineId, long leaseId)
        {
            _owner = owner;
            _lineId = lineId;
            _leaseId = leaseId;
        }

        public void Dispose()
        {
            // Interlocked.Exchange lets only the first Dispose release the lease, even when it is
            // called repeatedly or concurrently.
            var owner = Interlocked.Exchange(ref _owner, null);
            owner?.ReleaseConfigurationLease(_lineId, _leaseId);
        }
    }
}
