using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using S7CommPlusDriver;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Result of a name-based connection attempt.
    /// </summary>
    internal enum S7NameConnectResult
    {
        /// <summary>
        /// Values are explicit, so each outcome keeps its number if members are reordered.
        /// Connected is also the default value.
        /// </summary>
        Connected = 0,
        NoNameAccess = 1,
        PasswordRefused = 2,
        Failed = 3,
    }

    /// <summary>
    /// The answer a raw S7CommPlus speaker gives to the name-based handshake.
    /// </summary>
    internal enum S7NameProbeAnswer
    {
        /// <summary>
        /// These number from 0 in declaration order, so reordering members changes their values.
        /// Unreachable is the default.
        /// </summary>
        Unreachable,
        IsoSilent,
        IsoRefused,
        InitSslUnanswered,
        NotS7CommPlus,
        InitSslRefused,
        InitSslAccepted,
    }

    /// <summary>
    /// The seam around <see cref="S7CommPlusClient"/>, as <see cref="ISiemensClient"/>
    /// is around Sharp7's.
    ///
    /// Sharp7 addresses variables by (DB, byte); S7CommPlus addresses them by
    /// PLC identifier, which only exists after a symbol browse. The interface
    /// therefore speaks in identifiers and leaves the addressing to the driver.
    /// </summary>
    internal interface IS7CommPlusClient
    {
        /// <summary>
        /// What the TLS pre-check found missing from the session's library
        /// load, or empty when the load succeeded.
        /// </summary>
        IReadOnlyList<string> MissingTlsLibraries();

        Task<SocketError?> ReachAsync(string host, CancellationToken cancellationToken);
        /// <summary>
        /// Password comes before username, so positional arguments must follow that order.
        /// </summary>
        S7NameConnectOutcome Connect(string host, string password, string username);

        /// <summary>
        /// Enumerate the PLC's symbolic variables.
        /// </summary>
        int Browse(out List<VarInfo> variables);

        /// <summary>
        /// Read variables at the given logical addresses.
        /// </summary>
        /// <param name="values">Aligned with <paramref name="addresses"/>.</param>
        /// <param name="errors">Per-address error codes.</param>
        int ReadValues(List<ItemAddress> addresses, out List<object> values, out List<ulong> errors);

        /// <summary>
        /// Addresses carry PLC identifiers, which exist only after a symbol browse, so Browse must
        /// run before any read or write.
        /// </summary>
        int WriteValues(List<ItemAddress> addresses, List<PValue> values, out List<ulong> errors);

        void Disconnect();
    }
}
