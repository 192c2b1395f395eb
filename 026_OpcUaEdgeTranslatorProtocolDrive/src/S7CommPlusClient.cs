using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using global::Lab.Desktop.Application.EdgeRuntime.Common;
using global::S7CommPlusDriver;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// The access by name of <see cref="S7CommPlusConnection"/>, folded into the <see cref="IS7CommPlusClient"/> shape.
    /// </summary>
    /// <remarks>
    /// The access by name runs TLS over OpenSSL 3, whose libraries must lie in the folder the assembly of
    /// <see cref="S7CommPlusConnection"/> runs from.
    /// </remarks>
    internal sealed class S7CommPlusClient : IS7CommPlusClient
    {
        /// <summary>The ISO-on-TCP port the access by name opens its connection at.</summary>
        internal const int IsoOnTcpPort = 102;

        /// <summary>Every connect step ends here, so a CPU that takes the SYN and does not answer cannot hang the call.</summary>
        private const int StepTimeoutMs = 5_000;

        /// <summary>
        /// The wait of the probe that reads why an access by name was refused, shorter than the connect
        /// that already has the answer it names.
        /// </summary>
        private const int ProbeTimeoutMs = 3_000;

        /// <summary>The code of a connect that succeeded.</summary>
        private const int NoError = 0;

        /// <summary>The codes of a TCP connection that could not be set up, where a probe would fail the same way.</summary>
        private const int TcpSocketCreation = 0x00000001;
        private const int TcpConnectionTimeout = 0x00000002;
        private const int TcpConnectionFailed = 0x00000003;
        private const int TcpUnreachableHost = 0x00002751;

        /// <summary>The codes of a CPU that refused the password.</summary>
        private const int PasswordRequired = 0x01D00000;
        private const int PasswordInvalid = 0x01E00000;
        private const int PasswordNotAccepted = 0x01E10000;

        /// <summary>The codes of a CPU that named a model or a firmware the access by name does not read.</summary>
        private const int UnreadModel = 0x02800000;
        private const int UnreadFirmware = 0x02900000;

        /// <summary>The code of a TLS connection OpenSSL could not set up.</summary>
        private const int OpenSslFailed = 0x03100000;

        /// <summary>
        /// The session to the CPU the access by name runs over. Null until <see cref="Connect"/> opens it.
        /// </summary>
        private S7CommPlusConnection? _connection;

        /// <summary>
        /// The OpenSSL libraries the TLS session runs over.
        /// </summary>
        internal static readonly string[] TlsLibraries = new[] { "libcrypto-3-x64.dll", "libssl-3-x64.dll" };

        /// <inheritdoc />
        public IReadOnlyList<string> MissingTlsLibraries()
        {
            // Only checks that each file exists in the folder, not that it loads. The list is
            // empty when both are present.
            var folder = LibraryFolder;
            var missing = new List<string>();
            missing.AddRange(TlsLibraries.Where(library => !File.Exists(Path.Combine(folder, library))));

            return missing.AsReadOnly();
        }

        /// <summary>
        /// Where the TLS libraries are and where the session finds them: the folder the assembly runs from.
        /// </summary>
        internal static string LibraryFolder =>
            Path.GetDirectoryName(typeof(S7CommPlusConnection).Assembly.Location)
            ?? AppContext.BaseDirectory;

        /// <inheritdoc />
        public Task<SocketError?> ReachAsync(string host, CancellationToken cancellationToken)
        {
            // A fixed two-second limit for the reach test, separate from StepTimeoutMs and
            // ProbeTimeoutMs.
            return TcpReach.ProbeAsync(host, IsoOnTcpPort, TimeSpan.FromMilliseconds(2000), cancellationToken);
        }

        /// <inheritdoc />
        public S7NameConnectOutcome Connect(string host, string? password, string? username)
        {
            // Each attempt builds a fresh connection, and only one that opened is kept in
            // _connection, so after a failed attempt Session still throws.
            var connection = new S7CommPlusConnection();
            int code = connection.Connect(host, password ?? string.Empty, username ?? string.Empty, StepTimeoutMs);
            // Both conditions are needed: a code of 0 with SessionId2 still 0 is not an open
            // session, and Classify names it NoNameAccess.
            if (code == NoError && connection.SessionId2 != 0)
            {
                _connection = connection;
                return S7NameConnectOutcome.Opened;
            }

            // The probe runs only for a nonzero code the constants above do not name. The TCP
            // codes would make the probe fail the same way, and Classify names the password,
            // model, firmware and OpenSSL codes without a probe.
            S7NameProbeAnswer? probe =
                code != NoError
                && code is not (TcpSocketCreation
                     or TcpConnectionTimeout
                     or TcpConnectionFailed
                     or TcpUnreachableHost
                     or PasswordRequired
                     or PasswordInvalid
                     or PasswordNotAccepted
                     or UnreadModel
                     or UnreadFirmware
                     or OpenSslFailed)
                    ? S7NameAccessProbe.Ask(host, IsoOnTcpPort, ProbeTimeoutMs)
                    : null;

            // Gets here when the connect failed or gave no session id, with probe null unless the
            // probe was asked.
            return Classify(code, probe);
        }

        /// <summary>
        /// Names the CPU's own refusals apart from the ways of not connecting, which the probe then decides.
        /// </summary>
        internal static S7NameConnectOutcome Classify(int code, S7NameProbeAnswer? probe)
        {
            // Eight hex digits, zero-padded: code 2 reads "0x00000002" and 0x01E00000 reads
            // "0x01E00000".
            string number = "0x" + code.ToString("X8", CultureInfo.InvariantCulture);
            string text = S7Client.ErrorText(code).Trim() + " (" + number + ")";

            // A code of 0 reaches Classify only when Connect got no session id.
            if (code == NoError)
            {
                return new S7NameConnectOutcome(S7NameConnectResult.NoNameAccess, code,
                    "the CPU took the connection and answered InitSSL, the first request of the access by name, with something else than its answer");
            }

            // The CPU's named refusals are checked before the probe, so whatever probe is passed
            // does not change their outcome.
            if (code == UnreadModel || code == UnreadFirmware)
            {
                return new S7NameConnectOutcome(S7NameConnectResult.NoNameAccess, code,
                    "the CPU named a model or a firmware the access by name does not read (" + text + ")");
            }

            if (code == PasswordRequired
             || code == PasswordInvalid
             || code == PasswordNotAccepted)
            {
                return new S7NameConnectOutcome(S7NameConnectResult.PasswordRefused, code,
                    "the CPU refused the password of the device's Connection card (" + text + ")");
            }

            if (code == OpenSslFailed)
            {
                return new S7NameConnectOutcome(S7NameConnectResult.Failed, code,
                    "OpenSSL could not set up the TLS connection (" + text + ")");
            }

            // A null probe, which covers the TCP codes, or an answer not listed here, gives Failed
            // with only the library's text.
            return probe switch
            {
                S7NameProbeAnswer.IsoRefused => new S7NameConnectOutcome(S7NameConnectResult.NoNameAccess, code,
                    "the CPU refused the ISO connection the access by name opens (" + text + ")"),
                S7NameProbeAnswer.InitSslUnanswered => new S7NameConnectOutcome(S7NameConnectResult.NoNameAccess, code,
                    "the CPU took the connection and did not answer InitSSL, the first request of the access by name (" + text + ")"),
                S7NameProbeAnswer.InitSslRefused => new S7NameConnectOutcome(S7NameConnectResult.NoNameAccess, code,
                    "the CPU took the connection and refused InitSSL, the first request of the access by name (" + text + ")"),
                S7NameProbeAnswer.NotS7CommPlus => new S7NameConnectOutcome(S7NameConnectResult.NoNameAccess, code,
                    "the CPU took the connection and answered InitSSL, the first request of the access by name, in another protocol (" + text + ")"),
                S7NameProbeAnswer.InitSslAccepted => new S7NameConnectOutcome(S7NameConnectResult.Failed, code,
                    "the CPU answered the access by name and the session did not open: " + text),
                S7NameProbeAnswer.IsoSilent => new S7NameConnectOutcome(S7NameConnectResult.Failed, code,
                    "the CPU took the TCP connection and did not answer the ISO connection: " + text),
                _ => new S7NameConnectOutcome(S7NameConnectResult.Failed, code, text),
            };
        }

        /// <inheritdoc />
        public int Browse(out List<VarInfo> variables)
        {
            variables = new List<VarInfo>();
            // Session throws InvalidOperationException until Connect has opened a session.
            return Session.Browse(out variables);
        }

        /// <inheritdoc />
        public int ReadValues(List<ItemAddress> addresses, out List<object> values, out List<ulong> errors)
        {
            return Session.ReadValues(addresses, out values, out errors);
        }

        /// <inheritdoc />
        public int WriteValues(List<ItemAddress> addresses, List<PValue> values, out List<ulong> errors)
        {
            return Session.WriteValues(addresses, values, out errors);
        }

        /// <inheritdoc />
        public void Disconnect()
        {
            // The exchange hands the connection to one caller only, so repeated or concurrent
            // calls disconnect it at most once, and later calls through Session throw.
            var connection = Interlocked.Exchange(ref _connection, null);
            connection?.Disconnect();
        }

        /// <summary>
        /// The connection, or the error a call before <see cref="Connect"/> reports.
        /// </summary>
        private S7CommPlusConnection Session =>
            _connection ?? throw new InvalidOperationException("The session to the CPU is not open.");
    }
}
