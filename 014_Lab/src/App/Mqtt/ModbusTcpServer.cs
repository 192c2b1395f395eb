namespace App.Mqtt;

using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Admission;
using App.Validation;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Serilog;

/// <summary>
/// Keeps a Modbus/TCP endpoint open and answers clients against the current <see cref="RegisterPointMap"/>.
///
/// <para>
/// The protocol work lives in <see cref="ModbusRequestHandler"/>, which answers a PDU against the map.
/// This class is only the transport: listening, framing and shutting down.
/// </para>
///
/// <para>
/// Modbus/TCP frames a PDU in an MBAP header (transaction id, protocol id, length of what follows, unit
/// id), which is what makes a byte stream carry requests one at a time. Nothing inside the PDU itself
/// separates one request from the next or tells how much of a partial one is still to come. The header
/// is parsed here, and its transaction id and unit id are echoed straight back. Only the PDU is answered
/// by <see cref="ModbusRequestHandler"/>.
/// </para>
///
/// <para>
/// Every client is served on its own task, so a slow one never holds up the others nor the listener.
/// The count is bounded: past <c>maximumClients</c> a connection is refused rather than allowed to pile
/// up. A connection is closed as soon as it has nothing left to say. That happens at the end of the
/// stream, on a cancelled stop, or on a frame that is not Modbus/TCP at all.
/// </para>
///
/// <para>
/// Starts, stops, connections and refusals are recorded in <see cref="ModbusServerDiagnostics"/>. An
/// unexpected exception while serving a client is logged in full through <see cref="AppLog.For"/>.
/// In a server, nothing else would notice that connections stopped being served.
/// </para>
/// </summary>
internal sealed class ModbusTcpServer : IAsyncDisposable, IDisposable
{
	private const int HeaderSize = 7;
	private const int MaximumPduLength = 253;

	/// <summary>
	/// How long stopping waits for the listener and the connections to finish before abandoning them.
	/// </summary>
	private static readonly TimeSpan StopGrace = TimeSpan.FromSeconds(2);

	private readonly SemaphoreSlim handling = new(1, 1);
	private readonly Lock clientsGate = new();
	private readonly Dictionary<long, ClientSession> clients = [];
	private readonly ModbusRequestHandler resolver;
	private readonly ModbusServerDiagnostics journal;
	private readonly TimeProvider time;
	private readonly int maximumClients;
	private long nextClientId;
	private TcpListener? listener;
	private CancellationTokenSource? stopping;
	private Task? serving;

	/// <summary>
	/// Which registers are read and written. The map is replaced wholesale on every change.
	/// </summary>
	private volatile RegisterPointMap map = RegisterPointMap.Empty;

	/// <param name="sources">The gateway the requests are answered against.</param>
	/// <param name="journal">The record of starts, stops, connections and failures.</param>
	/// <param name="time">Source of the connection timestamps. The system clock is used when none is given.</param>
	/// <param name="maximumClients">How many connections are served at once. Any beyond that are refused.</param>
	public ModbusTcpServer(IModbusGateway sources, ModbusServerDiagnostics journal, TimeProvider? time = null, int maximumClients = 16)
	{
		ArgumentNullException.ThrowIfNull(sources);
		this.journal = journal;
		this.time = time ?? TimeProvider.System;
		this.maximumClients = maximumClients;
		// The handler gets a delegate rather than the map itself, so every request sees whichever
		// map is current at that moment.
		resolver = new ModbusRequestHandler(Snapshot, sources, journal);
	}

	/// <summary>Raised when the status, the failure or the bound port changes, on the thread that noticed.</summary>
	public event EventHandler? Changed;

	/// <summary>Whether the server is running, and how its last start or run ended.</summary>
	public ModbusServerStatus Status { get; private set; }

	/// <summary>
	/// The message of the socket failure that kept the last start from listening, else <see langword="null"/>.
	/// </summary>
	public string? Failure { get; private set; }

	/// <summary>
	/// The port the listener actually bound. This is useful when <c>0</c> was asked for and the system
	/// chose the port.
	/// </summary>
	public int? BoundPort { get; private set; }

	/// <summary>
	/// Which registers the server reads and writes. <see langword="null"/> stands for the empty map.
	/// </summary>
	public RegisterPointMap Map
	{
		get => map;
		set => map = value is null ? RegisterPointMap.Empty : value;
	}

	/// <summary>The connected clients, ordered by when each one connected.</summary>
	public IReadOnlyList<ModbusServerClient> Clients
	{
		get
		{
			using (clientsGate.EnterScope())
			{
				List<ModbusServerClient> snapshot = [];
				snapshot.AddRange(clients.Values
					.OrderBy(session => session.Id)
					.Select(session => new ModbusServerClient(session.Address, session.ConnectedAt)));

				return new ListReadOnlyWrapper<ModbusServerClient>(snapshot);
			}
		}
	}

	/// <summary>
	/// Starts listening on <paramref name="port"/>. Any earlier listener is stopped first.
	/// </summary>
	public async Task StartAsync(int port, CancellationToken cancellation = default)
	{
		// One semaphore serializes start and stop. Without it, two overlapping starts could each
		// build a listener, and one of them would be lost without ever being stopped.
		await handling.WaitAsync(cancellation).ConfigureAwait(false);
		try
		{
			// A restart on the same port stops the earlier listener first, so the new bind does
			// not fail with AddressAlreadyInUse against this server's own socket.
			await StopListeningAsync().ConfigureAwait(false);
			TcpListener bound;
			try
			{
				bound = CreateListener(port);
				bound.Start();
			}
			catch (SocketException why)
			when (why.SocketErrorCode is SocketError.AccessDenied or SocketError.AddressAlreadyInUse)
			{
				SetState(ModbusServerStatus.PortInUse, why.Message, null);
				journal.LogPortInUse(port);
				return;
			}
			catch (SocketException why)
			{
				SetState(ModbusServerStatus.Failed, why.Message, null);
				journal.LogListenError(port, why);
				return;
			}

			int actual = ((IPEndPoint)bound.LocalEndpoint).Port;
			var stop = new CancellationTokenSource();
			listener = bound;
			stopping = stop;
			// The accept loop runs on the pool with CancellationToken.None, so it always starts
			// and ends only through its own stop token.
			serving = Task.Run(() => AcceptAsync(bound, stop.Token), CancellationToken.None);

			SetState(ModbusServerStatus.Listening, null, actual);
			journal.LogListening(actual);
		}
		finally
		{
			handling.Release();
		}
	}

	/// <summary>Stops listening and closes every connection. Does nothing when already stopped.</summary>
	public async Task StopAsync()
	{
		await handling.WaitAsync().ConfigureAwait(false);
		try
		{
			await StopListeningAsync().ConfigureAwait(false);
		}
		finally
		{
			handling.Release();
		}
	}

	public async ValueTask DisposeAsync()
	{
		await StopAsync().ConfigureAwait(false);
	}

	/// <summary>
	/// Synchronous disposal does not wait for the tasks. It only cancels and closes sockets, and
	/// the tasks then end on the resulting exceptions.
	/// </summary>
	public void Dispose()
	{
		try
		{
			// The token source may already be disposed by an earlier stop.
			stopping?.Cancel();
		}
		catch (ObjectDisposedException)
		{
		}

		listener?.Stop();
		using (clientsGate.EnterScope())
		{
			foreach (ClientSession session in clients.Values)
			{
				session.Client.Dispose();
			}
		}
	}

	private async Task StopListeningAsync()
	{
		TcpListener? bound = listener;
		if (bound is null)
		{
			// When nothing is listening, Changed is only raised if the status actually changes.
			if (Status != ModbusServerStatus.Off)
			{
				SetState(ModbusServerStatus.Off, null, null);
			}

			return;
		}

		// The port is read before SetState clears it, so the stop can still be logged with the
		// right port.
		int? port = BoundPort;

		// Cancellation goes first, so AcceptAsync and every ServeAsync treat the exceptions that
		// follow as a stop rather than a failure.
		stopping?.Cancel();

		// Stopping the listener makes the pending accept throw, and AcceptAsync returns on that
		// because cancellation was already requested.
		bound.Stop();

		ClientSession[] current;
		using (clientsGate.EnterScope())
		{
			current = [.. clients.Values];
		}

		// Disposing the clients breaks any pending read or write, so the serving tasks end instead
		// of waiting on the token alone.
		foreach (ClientSession session in current)
		{
			session.Client.Dispose();
		}

		await GracefullyAsync(serving).ConfigureAwait(false);
		// Sessions are captured before their clients are disposed. Each one removes itself from
		// the dictionary on the way out, so a later copy could miss tasks that are still
		// finishing.
		await GracefullyAsync(Task.WhenAll(current.Select(session => session.Serving))).ConfigureAwait(false);
		stopping?.Dispose();
		stopping = null;
		serving = null;
		listener = null;

		SetState(ModbusServerStatus.Off, null, null);
		journal.LogStoppedListening(port ?? 0);
	}

	private static async Task GracefullyAsync(Task? task)
	{
		if (task is null)
		{
			return;
		}

		try
		{
			// WaitAsync throws TimeoutException after the grace period, which makes the total wait
			// at most about two grace periods.
			await task.WaitAsync(StopGrace).ConfigureAwait(false);
		}
		catch (Exception)
		{
			// Whatever is still running after the grace period, or ended in a failure, is abandoned.
		}
	}

	private async Task AcceptAsync(TcpListener bound, CancellationToken stop)
	{
		while (!stop.IsCancellationRequested)
		{
			TcpClient accepted;
			try
			{
				accepted = await bound.AcceptTcpClientAsync(stop).ConfigureAwait(false);
			}
			catch (Exception) when (stop.IsCancellationRequested)
			{
				return;
			}
			catch (ObjectDisposedException)
			{
				return;
			}
			catch (SocketException)
			{
				// A connection that failed while it was being accepted must not take the listener down with it.
				continue;
			}

			string address = Describe(accepted);
			ClientSession? session = null;
			int connections;
			using (clientsGate.EnterScope())
			{
				// The count and the insert happen under one lock, so concurrent accepts and
				// disconnects can never push the number of sessions past maximumClients.
				if (clients.Count < maximumClients)
				{
					session = new ClientSession(++nextClientId, accepted, address, time.GetUtcNow());
					clients.Add(session.Id, session);
					// The session is registered before its task starts, so ServeAsync's finally
					// always finds its own entry to remove. Starting it under the lock is harmless
					// because Task.Run returns before any serving begins.
					session.Serving = Task.Run(() => ServeAsync(session, stop), CancellationToken.None);
				}

				connections = clients.Count;
			}

			if (session is null)
			{
				// A refused client is disposed right away, without any response, so it never takes
				// up a slot.
				journal.RefuseClientOverLimit(address, maximumClients);
				accepted.Dispose();
				continue;
			}

			journal.LogClientConnected(address, connections);
			RaiseChanged();
		}
	}

	private async Task ServeAsync(ClientSession session, CancellationToken stop)
	{
		try
		{
			ConfigureSocket(session.Client);
			NetworkStream stream = session.Client.GetStream();
			var header = new byte[HeaderSize];

			// The same connection may carry request after request, so the loop ends on a cancelled stop or
			// when the client hangs up. A read that comes up short is exactly that hang-up.
			while (!stop.IsCancellationRequested)
			{
				await stream.ReadExactlyAsync(header.AsMemory(), stop).ConfigureAwait(false);

				ushort protocol = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2, 2));
				ushort length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4, 2));
				// The length is checked before anything is allocated, so a header can never make
				// the server read or buffer more than 253 PDU bytes.
				if (protocol != 0 || length < 2 || length > MaximumPduLength + 1)
				{
					// This is not a frame the server understands, so there is no way to tell where the next
					// one begins. The connection is closed.
					journal.RecordRefusal(session.Address, "Frame", $"protocol {protocol} and length {length} are not a Modbus TCP request; the connection was closed");
					break;
				}

				// The MBAP length counts the unit id byte plus the PDU, so the PDU is one byte
				// shorter. A length of 2 gives a one-byte PDU (function code only), and 254 gives
				// the 253-byte maximum.
				byte[] pdu = new byte[length - 1];
				await stream.ReadExactlyAsync(pdu, stop).ConfigureAwait(false);

				byte[] answer = await resolver.ProcessPduAsync(pdu, session.Address, stop).ConfigureAwait(false);
				byte[] frame = new byte[HeaderSize + answer.Length];
				// The transaction id is echoed unchanged so the client can match the answer to its
				// request.
				frame[0] = header[0];
				frame[1] = header[1];
				// The length written back is the answer plus the unit id byte. A 5-byte answer
				// gives 6. The protocol id bytes stay zero from the fresh array.
				BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4, 2), (ushort)(answer.Length + 1));
				frame[6] = header[6];
				answer.CopyTo(frame, HeaderSize);

				await stream.WriteAsync(frame, stop).ConfigureAwait(false);
			}
		}
		catch (Exception why) when (why is IOException or ObjectDisposedException or OperationCanceledException or SocketException)
		{
			// The client going away or the server stopping ends the conversation. Neither is a failure.
		}
		catch (Exception why)
		{
			// This does not happen when a conversation merely goes wrong, so it must not be allowed to kill
			// the server. It also must not be swallowed, since in a server nothing else would show that
			// connections stopped being served.
			AppLog.For(LogSource.Server, "Modbus server").Error(why, "Modbus server closed the connection of {Client} after an unexpected failure.", session.Address);
		}
		finally
		{
			int connections;
			using (clientsGate.EnterScope())
			{
				clients.Remove(session.Id);
				connections = clients.Count;
			}

			session.Client.Dispose();
			journal.LogClientDisconnected(session.Address, connections);
			RaiseChanged();
		}
	}

	private static TcpListener CreateListener(int port)
	{
		if (Socket.OSSupportsIPv6)
		{
			try
			{
				// A dual-mode IPv6 socket also accepts IPv4 clients. If it cannot be created, the
				// listener falls back to IPv4 only.
				return new TcpListener(IPAddress.IPv6Any, port) { ExclusiveAddressUse = true, Server = { DualMode = true } };
			}
			catch (SocketException)
			{
			}
		}

		return new TcpListener(IPAddress.Any, port) { ExclusiveAddressUse = true };
	}

	private static void ConfigureSocket(TcpClient client)
	{
		client.NoDelay = true;
		try
		{
			Socket socket = client.Client;
			socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);

			// These settings end an abandoned client's connection quickly enough. Under load, such a
			// connection would otherwise occupy one of the maximumClients slots.
			socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 60);
			socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 10);
			socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 3);
		}
		catch (SocketException)
		{
			// Keep-alive tuning is best effort. A connection that cannot be tuned is still served.
		}
	}

	private static string Describe(TcpClient client)
	{
		if (client.Client.RemoteEndPoint is not IPEndPoint endpoint)
		{
			return "?";
		}

		// Dual-mode sockets report IPv4 peers as mapped IPv6 addresses. Converting them keeps the
		// logged addresses in their usual IPv4 form.
		IPAddress address = endpoint.Address.IsIPv4MappedToIPv6 ? endpoint.Address.MapToIPv4() : endpoint.Address;
		return new IPEndPoint(address, endpoint.Port).ToString();
	}

	private RegisterPointMap Snapshot()
	{
		return map;
	}

	private void SetState(ModbusServerStatus status, string? failure, int? port)
	{
		Status = status;
		Failure = failure;
		BoundPort = port;
		RaiseChanged();
	}

	private void RaiseChanged()
	{
		try
		{
			Changed?.Invoke(this, EventArgs.Empty);
		}
		catch (Exception)
		{
			// A subscriber failing must not take the serving of requests down with it.
		}
	}

	/// <summary>One client being served, and the means to wait for it to stop.</summary>
	private sealed class ClientSession(long id, TcpClient client, string address, DateTimeOffset connectedAt)
	{
		public long Id { get; } = id;

		public TcpClient Client { get; } = client;

		public string Address { get; } = address;

		public DateTimeOffset ConnectedAt { get; } = connectedAt;

		public Task Serving { get; set; } = Task.CompletedTask;
	}
}
