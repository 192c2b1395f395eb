namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// One equipment's hold on its broker's shared <see cref="MqttBrokerSession"/>. Releasing it (once;
/// a second release does nothing) gives the lease back to the pool, which closes the session when
/// its last lease is gone.
/// </summary>
internal sealed class MqttBrokerLease : IDisposable, IAsyncDisposable
{
	private readonly MqttBrokerSessionPool _pool;
	private int _released;

	internal MqttBrokerLease(MqttBrokerSessionPool pool, MqttBrokerSession session)
	{
		_pool = pool ?? throw new ArgumentNullException(nameof(pool));
		Session = session ?? throw new ArgumentNullException(nameof(session));
	}

	/// <summary>The broker session this lease holds.</summary>
	public MqttBrokerSession Session { get; }

	public void Dispose()
	{
		if (Interlocked.Exchange(ref _released, 1) == 0)
		{
			_pool.Release(Session);
		}
	}

	public ValueTask DisposeAsync() =>
		Interlocked.Exchange(ref _released, 1) == 0 ? _pool.ReleaseAsync(Session) : ValueTask.CompletedTask;
}
