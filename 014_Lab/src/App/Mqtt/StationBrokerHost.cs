using System.Net;
using System.Net.Sockets;
using Admission;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;

namespace App.Mqtt;

/// <summary>
/// The in-process MQTT server: the station's own MQTT broker.
///
/// It is not a message *handler*. What this class holds is the server side
/// of the **connection** itself: start and stop the listener, admit or
/// refuse a connecting client, and remember who is connected.
/// </summary>
sealed class StationBrokerHost : IAsyncDisposable, IDisposable
{
    // A connection that cannot send CONNECT ties up a port for as long as the
    // client cares to keep it.
    static readonly TimeSpan CommunicationTimeout = TimeSpan.FromSeconds(10);

    readonly BrokerLog mJournal;
    readonly IServerPortProbe? mPortProbe;
    readonly TimeProvider mTime;

    // Set in the constructor and nowhere else.
    readonly int mMaximumClients;

    readonly SemaphoreSlim mOperation = new(1, 1);
    readonly Lock mClientsLock = new();
    readonly List<ConnectedClient> mClients = [];

    volatile StationBroker mSignIn = new();

    // Outlives mServer: a RetainedMessagesManager belongs to its server and is
    // disposed with it, so a loaded list cannot be what the next server reads.
    List<MqttApplicationMessage> mRetained = [];

    MqttServer? mServer;

    StationBrokerStatus mStatus = StationBrokerStatus.Off;

    public StationBrokerHost(BrokerLog journal, IServerPortProbe? portProbe = null, TimeProvider? time = null, int maximumClients = 100)
    {
        mJournal = journal;
        mPortProbe = portProbe;
        mTime = time ?? TimeProvider.System;
        mMaximumClients = maximumClients;
    }

    public event EventHandler? Changed;

    /// <summary>
    /// What the server is doing right now, answered from the last operation
    /// the strand finished.
    /// </summary>
    public StationBrokerStatus Status
    {
        get => mStatus;
        private set => mStatus = value;
    }

    public string? Failure { get; private set; }

    /// <summary>
    /// The port the server was started on. Null while nothing is bound.
    /// </summary>
    public int? BoundPort { get; private set; }

    /// <summary>
    /// What a client is checked against, read afresh at every admission. A null
    /// value falls back to an empty sign-in.
    /// </summary>
    public StationBroker SignIn
    {
        get => mSignIn;
        // Assigning null stores an empty sign-in, so the value read at admission is never null.
        set => mSignIn = value ?? new StationBroker();
    }

    public IReadOnlyList<StationBrokerClient> Clients
    {
        get
        {
            lock (mClientsLock)
            {
                List<StationBrokerClient> connected = [];
                // The rows are copied into a new list under the lock, so callers can enumerate it
                // while clients come and go.
                connected.AddRange(mClients.Select(client => new StationBrokerClient(client.ClientId, client.Address, client.ConnectedAt)));
                return new ListReadOnlyWrapper<StationBrokerClient>(connected);
            }
        }
    }

    /// <summary>
    /// Starts the server on <paramref name="port"/>, stopping any server that is
    /// already running first.
    /// </summary>
    public async Task StartOnPortAsync(int port, CancellationToken token = default)
    {
        // One operation at a time: start, stop and the credential sweep each hold this until done,
        // so a sweep never sees a server that a start is halfway through replacing.
        await mOperation.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Started again: the old listener is closed before the new one binds.
            await this.ShutdownAsync().ConfigureAwait(false);

            // A probe only narrows the window; without one, a taken port is found by the
            // SocketException below instead.
            if (mPortProbe is not null && !mPortProbe.IsFree(port))
            {
                this.Publish(StationBrokerStatus.PortInUse);
                mJournal.ReportPortInUse(port);
                return;
            }

            var server = this.Build(port);
            try
            {
                await server.StartAsync().ConfigureAwait(false);
            }
            catch (SocketException exception) when (exception.SocketErrorCode is SocketError.AccessDenied or SocketError.AddressAlreadyInUse)
            {
                // AddressAlreadyInUse is here because the probe reports a race, not an
                // impossibility: something may bind between the check and StartAsync.
                server.Dispose();
                this.Publish(StationBrokerStatus.PortInUse, exception.Message);
                mJournal.ReportPortInUse(port);
                return;
            }

            // Faulted: a forbidden or malformed port arrives here as whatever
            // message the OS had to say.
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                server.Dispose();
                // GetBaseException reports the innermost cause, which is the OS message rather
                // than a wrapper's.
                this.Publish(StationBrokerStatus.Failed, exception.GetBaseException().Message);
                mJournal.ReportListenError(port, exception);
                return;
            }

            // The server is recorded only after StartAsync succeeds, so a failed start leaves
            // mServer null and Status as PortTaken or Faulted rather than Running.
            mServer = server;
            // BoundPort is set only here; every other Publish clears it to null because the
            // parameter defaults to null.
            this.Publish(StationBrokerStatus.Listening, boundPort: port);
            mJournal.ReportListening(port);
        }
        finally
        {
            mOperation.Release();
        }
    }

    /// <summary>
    /// Stops a running server and forgets who was connected. A server that was never
    /// started answers nothing.
    /// </summary>
    public async Task StopAsync()
    {
        await mOperation.WaitAsync().ConfigureAwait(false);
        try
        {
            await this.ShutdownAsync().ConfigureAwait(false);
        }
        finally
        {
            mOperation.Release();
        }
    }

    /// <summary>
    /// Disconnects every connected client whose credentials the current sign-in no
    /// longer admits. A client that is already gone is not a failure.
    /// </summary>
    public async Task DisconnectUnauthorizedClientsAsync()
    {
        await mOperation.WaitAsync().ConfigureAwait(false);
        try
        {
            var server = mServer;
            if (server is null)
            {
                return;
            }

            // The sign-in is read once so every client in this sweep is judged against the same
            // credentials even if SignIn is replaced meanwhile.
            var signIn = mSignIn;
            string[] refused;
            lock (mClientsLock)
            {
                // The ids are copied out under the lock and the awaits happen outside it, because
                // the disconnect handler takes the same lock while the list is being read.
                refused = mClients.Where(client => !signIn.Admits(client.Username, client.Password)).Select(client => client.ClientId).ToArray();
            }

            // Each client is disconnected on its own; one failure does not stop the rest of the
            // sweep.
            foreach (var clientId in refused)
            {
                try
                {
                    await server.DisconnectClientAsync(clientId, MqttDisconnectReasonCode.NotAuthorized).ConfigureAwait(false);
                }

                // If they closed it themselves while we were asking, the list shows
                // it gone and that was the point.
                catch (Exception)
                {
                }
            }
        }
        finally
        {
            mOperation.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await this.StopAsync().ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Exchange makes sure only one caller gets the server to dispose; this path neither saves
        // retained messages, clears the client list nor publishes a status.
        Interlocked.Exchange(ref mServer, null)?.Dispose();
    }

    MqttServer Build(int port)
    {
        var options = new MqttServerOptionsBuilder()
            .WithDefaultEndpoint()
            .WithDefaultEndpointPort(port)
            // 0.0.0.0 and ::, so the broker is reachable from outside this machine:
            // loopback is the default endpoint's own default.
            .WithDefaultEndpointBoundIPAddress(IPAddress.Any)
            .WithDefaultEndpointBoundIPV6Address(IPAddress.IPv6Any)
            .WithDefaultCommunicationTimeout(CommunicationTimeout)
            .WithPersistentSessions(false)
            .Build();

        var server = new MqttServerFactory().CreateMqttServer(options);
        server.ValidatingConnectionAsync += this.ValidateConnectionAsync;
        server.ClientConnectedAsync += this.OnClientConnectedAsync;
        server.ClientDisconnectedAsync += this.OnClientDisconnectedAsync;

        // Handed back the list the last shutdown read out, so a restart comes up
        // with the retained messages it had.
        var retained = mRetained;
        // The lambda captures the list as it stood when this server was built, so a later change
        // to mRetained is never what this server loads, and it copies so the server never holds
        // the saved list itself.
        server.LoadingRetainedMessageAsync += args =>
        {
            args.LoadedRetainedMessages = [.. retained];
            return Task.CompletedTask;
        };

        return server;
    }

    async Task ShutdownAsync()
    {
        var server = mServer;
        if (server is null)
        {
            // Without a server, a status left at PortTaken or Faulted is set back to Stopped, and
            // an already stopped host raises no Changed.
            if (this.Status != StationBrokerStatus.Off)
            {
                this.Publish(StationBrokerStatus.Off);
            }

            return;
        }

        // Read before Publish clears BoundPort, so the journal still gets the port that was
        // stopped; with no port recorded this is 0.
        var port = this.BoundPort.GetValueOrDefault();

        // Saved before the server goes, so the next server can load them.
        try
        {
            // If reading the retained messages fails, the previous saved list stays, so a restart
            // comes up with older retained messages rather than none.
            mRetained = (await server.GetRetainedMessagesAsync().ConfigureAwait(false)).ToList();
        }
        catch (Exception)
        {
        }

        try
        {
            await server.StopAsync(new MqttServerStopOptions()).ConfigureAwait(false);
        }

        // What matters is that the server goes; nothing here can act on a failure
        // to close sockets cleanly.
        catch (Exception)
        {
        }

        // Handlers are detached before Dispose so that no late callback from this server can touch
        // mClients after the clear below.
        server.ValidatingConnectionAsync -= this.ValidateConnectionAsync;
        server.ClientConnectedAsync -= this.OnClientConnectedAsync;
        server.ClientDisconnectedAsync -= this.OnClientDisconnectedAsync;
        server.Dispose();
        mServer = null;
        lock (mClientsLock)
        {
            // The client list is cleared here whether or not disconnect events fired during
            // StopAsync.
            mClients.Clear();
        }

        this.Publish(StationBrokerStatus.Off);
        mJournal.ReportListeningStopped(port);
    }

    Task ValidateConnectionAsync(ValidatingConnectionEventArgs args)
    {
        var address = Address(args.RemoteEndPoint);

        // A refusal here is not recorded as a connection at all: the client never
        // gets one, so nothing here would ever know to delete it.
        if (!mSignIn.Admits(args.UserName, args.Password))
        {
            args.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
            mJournal.ReportAuthenticationRefused(address);
            return Task.CompletedTask;
        }

        bool full;
        lock (mClientsLock)
        {
            // A client reconnecting under an id that is already counted does not
            // add to the total.
            full = mClients.Count >= mMaximumClients
                && !mClients.Any(client => string.Equals(client.ClientId, args.ClientId, StringComparison.Ordinal));
        }

        if (full)
        {
            args.ReasonCode = MqttConnectReasonCode.QuotaExceeded;
            mJournal.ReportClientLimitReached(address, mMaximumClients);
            return Task.CompletedTask;
        }

        // Reaching here means admitted; the row itself is added only when ClientConnectedAsync
        // fires.
        mJournal.ReportConnectionRecovered(address);
        return Task.CompletedTask;
    }

    Task OnClientConnectedAsync(ClientConnectedEventArgs args)
    {
        var address = Address(args.RemoteEndPoint);
        int total;
        lock (mClientsLock)
        {
            // A reconnect under the same id supersedes the old row.
            mClients.RemoveAll(client => string.Equals(client.ClientId, args.ClientId, StringComparison.Ordinal));
            // The username and password are kept so a later sweep can test them against a replaced
            // sign-in.
            mClients.Add(new(args.ClientId, address, mTime.GetUtcNow(), args.UserName, args.Password));
            total = mClients.Count;
        }

        mJournal.ReportClientConnected(args.ClientId, address, total);
        this.RaiseChanged();
        return Task.CompletedTask;
    }

    Task OnClientDisconnectedAsync(ClientDisconnectedEventArgs args)
    {
        // Taken over by a newer connection under the same id, whose arrival has
        // already replaced the row.
        if (args.DisconnectType == MqttClientDisconnectType.Takeover)
        {
            return Task.CompletedTask;
        }

        var address = Address(args.RemoteEndPoint);
        int total;
        bool present;
        lock (mClientsLock)
        {
            // Matching the address as well as the id keeps a late disconnect from an older
            // connection from removing a newer row under the same id that arrived without a
            // takeover.
            present = mClients.RemoveAll(client => string.Equals(client.ClientId, args.ClientId, StringComparison.Ordinal) && string.Equals(client.Address, address, StringComparison.Ordinal)) > 0;
            total = mClients.Count;
        }

        if (present)
        {
            mJournal.ReportClientDisconnected(args.ClientId, address, total);
            this.RaiseChanged();
        }

        return Task.CompletedTask;
    }

    void Publish(StationBrokerStatus status, string? failure = null, int? boundPort = null)
    {
        this.Status = status;
        this.Failure = failure;
        this.BoundPort = boundPort;
        this.RaiseChanged();
    }

    void RaiseChanged()
    {
        try
        {
            // Handlers run on whichever thread raised the change, which can be a server callback
            // thread rather than the caller of Start or Stop.
            this.Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
            // Someone else's handler rather than ours; its failure is not the broker's
            // to report.
        }
    }

    static string Address(EndPoint endPoint)
    {
        // Seen from TCP/IPv4 the dual-mode socket reports its address as IPv6,
        // so it is unmapped on the way in.
        string address;
        switch (endPoint)
        {
            case IPEndPoint ip:
                // An IPv4 client on the dual-mode socket shows as ::ffff:a.b.c.d; unmapping gives
                // a.b.c.d:port, so the same client yields one address form for the disconnect
                // match.
                if (ip.Address.IsIPv4MappedToIPv6)
                {
                    address = new IPEndPoint(ip.Address.MapToIPv4(), ip.Port).ToString();
                }
                else
                {
                    address = ip.ToString();
                }
                break;
            case null:
                // A missing endpoint gives an empty address rather than null.
                address = string.Empty;
                break;
            default:
                address = endPoint.ToString() ?? string.Empty;
                break;
        }

        return address;
    }

    /// <summary>
    /// A client the server has admitted, kept under the id it connected with so
    /// that it can be told apart from any other connection.
    /// </summary>
    sealed record ConnectedClient(
        string ClientId,
        string Address,
        DateTimeOffset ConnectedAt,

        // What the client offered to connect with, checked again against the
        // current sign-in by DisconnectUnauthorizedClientsAsync.
        string? Username,
        string? Password);
}
