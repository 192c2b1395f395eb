using System.IO.BACnet;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// A thin wrapper over the BACnet library's client that owns the broadcast traffic, so the discovery service reads as a driver's
    /// responsibility rather than a library's and can be moved to another without touching anything that asks it what it heard.
    /// </summary>
    /// <remarks>
    /// There is one client per interface, because a UDP datagram addressed to a broadcast address only ever leaves through whichever
    /// interface holds a route to it, and a scan only ever learns of a device it hears, so a scan on one interface misses every
    /// network it is not connected to, silently.
    /// </remarks>
    internal sealed class BacnetDiscoveryClient : IBacnetDiscoveryClient
    {
        private readonly BacnetClient[] _clients;
        /// <summary>
        /// 0 while live, 1 once disposed; written only through Interlocked.Exchange so Dispose runs
        /// its teardown once even when called concurrently.
        /// </summary>
        private int _disposed;

        /// <summary>
        /// One client per entry in localEndpoints, each bound to that address on port 47808; an
        /// empty entry leaves the interface to the library.
        /// </summary>
        public BacnetDiscoveryClient(IReadOnlyList<string> localEndpoints)
        {
            ArgumentNullException.ThrowIfNull(localEndpoints);

            if (localEndpoints.Count == 0)
            {
                // A scan over no interfaces would hear nothing at all.
                throw new ArgumentException("A scan broadcasts from at least one interface.", nameof(localEndpoints));
            }

            // Every client is built before any handler is attached.
            _clients = localEndpoints.Select(local => new BacnetClient(new BacnetUdpTransport(47808, local), 1000, 3)).ToArray();

            // Every client reports what it hears, so the union of them is what the scan hears.
            foreach (var client in _clients)
            {
                client.OnIam += OnIAm;
            }
        }

        public event Action<BacnetDiscoveryResponse>? IAm;

        /// <summary>Each client, on its own network: a Who-Is only ever leaves through the interface with a route to its destination.</summary>
        public void Start()
        {
            // Read with Volatile so a disposal on another thread is seen here before any client is
            // touched.
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

            foreach (var client in _clients)
            {
                client.Start();
            }
        }

        /// <summary>An unbounded Who-Is broadcast, once on each network.</summary>
        public void WhoIs()
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

            foreach (var client in _clients)
            {
                // -1 for both limits leaves the Who-Is without an instance range, so every device
                // that hears it may answer.
                client.WhoIs(-1, -1, null, null);
            }
        }

        /// <summary>
        /// Dispose the driver first: its session calls <c>WhoIs</c> and expects to hear back, so tearing the client down under it
        /// would turn every scan after that into an exception rather than an empty result.
        /// </summary>
        public void Dispose()
        {
            // A second or concurrent call sees 1 here and returns without detaching or disposing
            // twice.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            // Off before the client goes, so nothing can still be answered the moment _disposed flips.
            IAm = null;

            foreach (var client in _clients)
            {
                // Detached before Dispose so the client being torn down can no longer call into
                // this instance.
                client.OnIam -= OnIAm;
                client.Dispose();
            }
        }

        private void OnIAm(BacnetClient sender, BacnetAddress address, uint deviceId, uint maxApdu, BacnetSegmentations segmentation, ushort vendorId)
        {
            // Disposing detaches the handler, so one that is still running raced the teardown; a stale sender is disposed already and
            // would throw if asked for anything, so it is dropped rather than forwarded.
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            // The PDU travels with the routing the device answered with, so the route it was heard through has to be written down
            // where the configuration will keep it: without it a device on a router is readable through nothing but its own MAC.
            // A directly-heard device carries no source address.
            var source = address.RoutedSource;
            // Only a routed source with a non-empty MAC yields a route; otherwise the response
            // carries null, meaning heard directly.
            var route = source is { adr.Length: > 0 }
                ? Lab.Desktop.Domain.Components.Communication.Configuration.BacnetRoute.Format(source.net, source.adr)
                : null;

            // The event is read once through ?. so a concurrent Dispose clearing it cannot cause a
            // null dereference between check and call.
            IAm?.Invoke(new BacnetDiscoveryResponse(address.ToString(), deviceId, route));
        }
    }
}
