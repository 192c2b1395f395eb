using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Turns a device's host setting into an IPv4 address, and chooses the local interface a BACnet client binds to. The choice has
    /// to be answered per device, since two devices on different networks need two different answers: see
    /// <see cref="ForDevice"/> and <see cref="LibraryChooses"/>.
    /// </summary>
    internal static class BacnetLocalInterface
    {
        // The answer that leaves the choice of interface to the library.
        internal const string LibraryChooses = "";

        // For a remote address, the interface to use is the one the routing table uses to get there, not one whose own network
        // prefix merely happens to contain the number.

        /// <summary>
        /// The IPv4 addresses of the interfaces eligible to broadcast a scan from: those that are up, other than loopback and
        /// VirtualBox or VMware adapters.
        /// </summary>
        /// <remarks>
        /// Empty when enumeration itself fails.
        /// </remarks>
        internal static IReadOnlyList<IPAddress> Candidates()
        {
            try
            {
                // Only IPv4 unicast addresses are kept: the transport and the routing lookup below
                // work in IPv4 alone. One adapter can contribute several addresses.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                               && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
                               && !nic.Name.Contains("VirtualBox", StringComparison.Ordinal)
                               && !nic.Name.Contains("VMware", StringComparison.Ordinal))
                    .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                    .Where(unicast => unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(unicast => unicast.Address)
                    .ToArray();
            }
            catch (NetworkInformationException)
            {
                // Enumeration can fail outright on a host with no networking subsystem to ask; with no candidates the choice is
                // left to the library.
                return [];
            }
        }

        /// <summary>
        /// The local address whose route to <paramref name="remote"/> is used, i.e. the source the OS would put on a packet going there.
        /// </summary>
        /// <remarks>
        /// Connecting a UDP socket does not send anything: it asks the routing table which local address it will use, and reads that
        /// back. Unconnected, <see cref="Socket.LocalEndPoint"/> is the unspecified address until the first send, so this has to
        /// connect rather than just read it.
        /// </remarks>
        internal static IPAddress? SourceToward(IPAddress remote)
        {
            ArgumentNullException.ThrowIfNull(remote);

            if (remote.AddressFamily != AddressFamily.InterNetwork)
            {
                // An IPv6 device comes back as null rather than throw: the caller already falls back to the default route when
                // there is no source address at all.
                return null;
            }

            try
            {
                using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

                // The port has no bearing on the route: it is only there because an endpoint needs one.
                socket.Connect(new IPEndPoint(remote, 47808));

                // The unspecified address back means the OS picked no source, which is treated the
                // same as having no route.
                return socket.LocalEndPoint is IPEndPoint { Address: var address } && !address.Equals(IPAddress.Any) ? address : null;
            }
            catch (SocketException)
            {
                // No route at all (ENETUNREACH and the like): a missing interface, not a crash.
                return null;
            }
        }

        /// <summary>
        /// The IPv4 address <paramref name="host"/> names: the literal itself, or the first IPv4 address DNS resolves it to;
        /// <c>null</c> when there is none.
        /// </summary>
        internal static IPAddress? Resolve(string host)
        {
            var literal = TryLiteral(host, out var address);
            if (literal.HasValue)
            {
                // A literal is used without DNS; an IPv6 literal or a blank host gives null rather
                // than being looked up.
                return literal.Value ? address : null;
            }

            try
            {
                // Only the first IPv4 answer is used; a name that resolves to IPv6 alone gives
                // null.
                return Dns.GetHostAddresses(host.Trim()).FirstOrDefault(candidate => candidate.AddressFamily == AddressFamily.InterNetwork);
            }
            catch (Exception ex) when (ex is SocketException or ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// The asynchronous form of <see cref="Resolve"/>.
        /// </summary>
        internal static async Task<IPAddress?> ResolveAsync(string host, CancellationToken cancellationToken)
        {
            var literal = TryLiteral(host, out var address);
            if (literal.HasValue)
            {
                return literal.Value ? address : null;
            }

            try
            {
                // Cancellation is not caught here: an OperationCanceledException reaches the
                // caller instead of turning into null.
                var addresses = await Dns.GetHostAddressesAsync(host.Trim(), cancellationToken).ConfigureAwait(false);
                return addresses.FirstOrDefault(candidate => candidate.AddressFamily == AddressFamily.InterNetwork);
            }
            catch (Exception ex) when (ex is SocketException or ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// <c>true</c> for an IPv4 literal, <c>false</c> for an empty host or a literal of another family, and <c>null</c> when the
        /// host is not a literal and has to be resolved.
        /// </summary>
        private static bool? TryLiteral(string host, out IPAddress? literal)
        {
            literal = null;
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            // Parsing a trimmed copy lets a host setting with stray whitespace still count as a
            // literal.
            if (!IPAddress.TryParse(host.Trim(), out var parsed))
            {
                return null;
            }

            if (parsed.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }

            literal = parsed;
            return true;
        }

        /// <summary>
        /// The interface to bind for a device reached from <paramref name="sourceTowardDevice"/>, or <see cref="LibraryChooses"/> when
        /// the library should be allowed to choose.
        /// </summary>
        /// <remarks>
        /// <paramref name="sourceTowardDevice"/> is the local address the OS's routing table uses to reach that device: the only
        /// interface that can actually reach it.
        /// </remarks>
        internal static string ForDevice(IReadOnlyCollection<IPAddress> candidates, IPAddress? sourceTowardDevice)
        {
            ArgumentNullException.ThrowIfNull(candidates);

            // A single interface has nothing to get wrong: letting the library choose there is the original behaviour, and it is
            // what every single-homed deployment runs on, so it is kept exactly rather than guessed afresh.
            if (candidates.Count <= 1 || sourceTowardDevice is null)
            {
                return LibraryChooses;
            }

            return sourceTowardDevice.ToString();
        }

        /// <summary>
        /// The interfaces to broadcast a Who-Is on, for a scan to reach <paramref name="scope"/>.
        /// </summary>
        /// <remarks>
        /// A <c>null</c> scope is the whole of the network the computer runs on: every interface is asked. A non-null scope is
        /// matched against the local address the routing table uses to reach it, the way a device read is.
        /// </remarks>
        /// <exception cref="InvalidOperationException">
        /// On a multi-homed computer, a scope the routing table has nothing to say about: no network this computer is on reaches it,
        /// so there is no interface for the Who-Is to go out on.
        /// </exception>
        internal static IReadOnlyList<string> ForScan(IReadOnlyCollection<IPAddress> candidates, IPAddress? scope, Func<IPAddress, IPAddress?> sourceToward)
        {
            ArgumentNullException.ThrowIfNull(candidates);
            ArgumentNullException.ThrowIfNull(sourceToward);

            if (scope is null)
            {
                // With none or one interface the library chooses; with several, every one is
                // listed so each network hears the Who-Is.
                return candidates.Count <= 1
                    ? [LibraryChooses]
                    : candidates.Select(address => address.ToString()).ToArray();
            }

            // A scope that is one of this computer's own addresses names its interface directly, without routing.
            var source = candidates.Contains(scope) ? scope : sourceToward(scope);
            if (source is null)
            {
                return candidates.Count <= 1
                    // With one interface the library chooses, as it always has: the same answer a device read on a single-homed
                    // host gets.
                    ? [LibraryChooses]
                    : throw new InvalidOperationException($"No network interface of this computer reaches {scope}, so there is no network to send the Who-Is on.");
            }

            // On a single-homed host, a source that is the sole candidate needs no pinning; a
            // source that is not a candidate, such as one on a filtered adapter, is pinned as it
            // is.
            return candidates.Count > 1 || !candidates.Contains(source)
                ? [source.ToString()]
                : [LibraryChooses];
        }
    }
}
