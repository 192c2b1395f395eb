using System.Collections.Concurrent;
using Makaretu.Dns;
using Matter.Core;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

internal sealed partial class MatterController
{
    /// <summary>
    /// A controller of <paramref name="fabric"/>. Its mDNS service and discovery are made here and
    /// started with the first operation that needs them; <paramref name="sendQuery"/> sends the
    /// controller's own DNS queries, through the mDNS service when null.
    /// </summary>
    internal MatterController(Fabric fabric, Action<Message>? sendQuery)
    {
        _fabric = fabric ?? throw new ArgumentNullException(nameof(fabric));
        _mdnsService = new MulticastService();
        _serviceDiscovery = new ServiceDiscovery(_mdnsService);
        _nodeRuntimes = new ConcurrentDictionary<ulong, MatterNodeRuntime>();
        _unresolvedHosts = new ConcurrentDictionary<string, (string NodeId, ushort Port)>(StringComparer.OrdinalIgnoreCase);
        _heardAnnouncements = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _discoveryInterfaces = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        _sendQuery = sendQuery ?? (message => _mdnsService.SendQuery(message));
        _commissioningGate = new MatterCommissioningGate();
        _shutdown = new CancellationTokenSource();
        _disposeGate = new object();
        _startGate = new object();
        _saveGate = new object();

        _mdnsService.NetworkInterfaceDiscovered += OnNetworkInterfaceDiscovered;
        _mdnsService.AnswerReceived += OnAnswerReceived;
        _serviceDiscovery.ServiceDiscovered += OnServiceDiscovered;
        _serviceDiscovery.ServiceInstanceDiscovered += OnServiceInstanceDiscovered;
    }
}

/// <summary>Lets one pairing run at a time; each turn is released by disposing it.</summary>
internal sealed class MatterCommissioningGate
{
    private readonly SemaphoreSlim _turn = new(1, 1);

    internal IDisposable Enter()
    {
        _turn.Wait();
        return new Turn(_turn);
    }

    internal async Task<IDisposable> EnterAsync(CancellationToken cancellationToken)
    {
        await _turn.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Turn(_turn);
    }

    private sealed class Turn(SemaphoreSlim turn) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                turn.Release();
            }
        }
    }
}
