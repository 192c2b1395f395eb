namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Serilog;

/// <summary>
/// The shared broker sessions of the MQTT protocol driver.
///
/// A broker serves the topics of many stations at once, so the connection to a
/// broker is its own unit of lifetime. It is shared by every equipment on that
/// broker, it outlives any one of them, and only when its last equipment stops
/// does the channel close.
/// </summary>
internal sealed class MqttBrokerSessionPool : ISharedTransportHealthProvider, IAsyncDisposable
{
	// The test seam replaces only the broker lifecycle implementation; sharing,
	// leases, and disposal remain the pool's contract.
	private readonly Func<MqttSessionSettings, MqttBrokerSession> _createSession;
	private readonly object _gate = new();
	private readonly Dictionary<Guid, MqttBrokerSession> _sessions = new();

	private bool _disposed;

	public MqttBrokerSessionPool() : this(settings => new MqttBrokerSession(settings))
	{
	}

	internal MqttBrokerSessionPool(Func<MqttSessionSettings, MqttBrokerSession> createSession)
	{
		_createSession = createSession
			?? throw new ArgumentNullException(nameof(createSession));
	}

	/// <summary>The number of broker connections currently held open.</summary>
	internal int ActiveSessionCount
	{
		get
		{
			lock (_gate)
			{
				return _sessions.Count;
			}
		}
	}

	/// <summary>Gives this equipment its lease on its broker's session.</summary>
	public MqttBrokerLease Acquire(MqttSessionSettings settings)
	{
		ArgumentNullException.ThrowIfNull(settings);

		MqttBrokerSession session;
		MqttBrokerSession? replaced = null;
		lock (_gate)
		{
			ObjectDisposedException.ThrowIf(_disposed, this);

			// Equality here is on the settings records, so any change to host, credentials, TLS or
			// timing sends the broker to a new session rather than reusing the old one.
			if (_sessions.TryGetValue(settings.BrokerId, out var existing) && existing.Settings == settings)
			{
				session = existing;
			}
			else
			{
				if (existing is not null)
				{
					// A broker whose settings have changed is served by a new
					// connection, and the old one is released the moment it
					// holds no lease.
					_sessions.Remove(settings.BrokerId);
					if (existing.LeaseCount == 0)
					{
						// A replaced session that still holds leases stays alive off the pool
						// until its last holder releases it; only an idle one is disposed here.
						replaced = existing;
					}
				}

				session = _createSession(settings);
				_sessions[settings.BrokerId] = session;
				// The new session is started with the old one's close as its precondition, so two
				// connections for the same broker and client are never opened at the same time.
				session.Start(existing?.CloseAsync());
			}

			// The lease is counted under the gate, so a concurrent release cannot dispose a
			// session between its lookup and this increment.
			session.AddLease();
		}

		// Disposal runs outside the lock and is not awaited, so Acquire never blocks on a broker
		// disconnect while holding the gate.
		_ = replaced?.DisposeAsync().AsTask();
		return new MqttBrokerLease(this, session);
	}

	/// <summary>Releases the lease behind a synchronous stop.</summary>
	internal void Release(MqttBrokerSession session)
	{
		if (TakeLease(session))
		{
			// A synchronous stop blocks on the disconnect here; the caller must not hold a context
			// that the disposal needs to resume on.
			session.DisposeAsync().AsTask().GetAwaiter().GetResult();
		}
	}

	/// <summary>Releases the lease behind a graceful stop.</summary>
	internal async ValueTask ReleaseAsync(MqttBrokerSession session)
	{
		if (TakeLease(session))
		{
			await session.DisposeAsync().ConfigureAwait(false);
		}
	}

	private bool TakeLease(MqttBrokerSession session)
	{
		ArgumentNullException.ThrowIfNull(session);

		lock (_gate)
		{
			// A count at or below zero means this was the last holder; an extra release also
			// reports true, so a double release disposes again rather than throwing.
			var released = session.RemoveLease() <= 0;

			// A session already replaced by a newer one is no longer in the
			// pool, so only the current session of its broker is removed.
			if (released
				&& _sessions.TryGetValue(session.BrokerId, out var current)
				&& ReferenceEquals(current, session))
			{
				_sessions.Remove(session.BrokerId);
			}

			return released;
		}
	}

	/// <summary>
	/// The health of every broker session this pool shares, keyed by its broker
	/// id, so an aggregated view can attribute them without walking into a
	/// station.
	/// </summary>
	public IReadOnlyList<SharedTransportHealthSnapshot> GetSharedTransportHealth()
	{
		lock (_gate)
		{
			var snapshots = new List<SharedTransportHealthSnapshot>();
			// Ordering by id keeps the health list stable between calls, whatever the order the
			// dictionary returns its sessions in.
			snapshots.AddRange(_sessions.Values.Select(static session => session.Health)
				.OrderBy(static snapshot => snapshot.Id));
			return snapshots;
		}
	}

	/// <summary>The session a broker is using now, for tests.</summary>
	internal MqttBrokerSession? SessionOf(Guid brokerId)
	{
		lock (_gate)
		{
			return _sessions.TryGetValue(brokerId, out var session) ? session : null;
		}
	}

	/// <summary>Releases every broker this pool serves.</summary>
	public async ValueTask DisposeAsync()
	{
		MqttBrokerSession[] sessions;
		lock (_gate)
		{
			// A second dispose returns at once; Acquire after disposal throws
			// ObjectDisposedException.
			if (_disposed)
			{
				return;
			}

			_disposed = true;
			// Sessions are copied and cleared under the lock and disposed after it, one at a time,
			// so a slow broker never holds the gate.
			sessions = _sessions.Values.ToArray();
			_sessions.Clear();
		}

		foreach (var session in sessions)
		{
			await session.DisposeAsync().ConfigureAwait(false);
		}
	}
}
