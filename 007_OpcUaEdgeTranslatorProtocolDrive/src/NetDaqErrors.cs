/*
 * Gives names to the instrument toolbox's negative integer return codes, sorts them into
 * connection-loss and timeout cases, and turns any code into readable text. IsConnectionLost and
 * IsTimeout are pure checks on a code. NameOf looks the code up in a frozen table built once when
 * the type is first initialised, so every call sees the same fixed set of names.
 */
using System.Collections.Frozen;
using System.Collections.Generic;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// NETDAQ's C-int return codes, mirrored here as constants.
    /// </summary>
    internal static class NetDaqErrors
    {
        // FLXERR_NET_ERR_* - NETDAQ-specific, <0.
        public const int NetErrorBusy = -3;
        public const int NetErrorScanEnabled = -4;
        public const int NetErrorScanDisabled = -5;
        public const int NetErrorNoChannelConfigured = -6;

        // Socket-level errors, <0.
        public const int ErrOpenSocket = -1006;
        /// <summary>
        /// The socket codes are not contiguous: the gaps between -1006 and -1017 are unnamed, so
        /// NameOf prints them as bare numbers.
        /// </summary>
        public const int ErrSocketRead = -1012;
        public const int ErrSocketSend = -1013;
        public const int ErrConnectionDown = -1014;
        public const int ErrTimeout = -1015;
        public const int ErrGeneralSocket = -1017;

        // FLXERR_* - FlukeNetDAQ-specific, <0.
        public const int AlreadyInitialized = -2001;
        public const int CommOpen = -2005;
        public const int CommClosed = -2007;
        public const int TooManyInstruments = -2009;
        public const int UnregisteredBaseChannel = -2010;
        public const int NoCcf = -2012;
        public const int CcfOpen = -2013;
        public const int CcfDamaged = -2018;
        public const int ModelMismatch = -2021;
        public const int UnknownModel = -2024;
        public const int BadConfiguration = -2025;
        public const int Timeout = -2027;
        public const int PortBlocked = -2028;
        public const int Reentrant = -2029;

        /// <summary>
        /// Codes on which the caller must close and rebuild the session.
        /// </summary>
        public static bool IsConnectionLost(int code)
        {
            // This covers all six socket codes plus five toolbox codes. ErrTimeout (-1015) is in
            // the list but Timeout (-2027) is not. So a code that IsTimeout accepts triggers a
            // rebuild only when it is the socket-level one.
            return code
                is ErrOpenSocket
                    or ErrSocketRead
                    or ErrSocketSend
                    or ErrConnectionDown
                    or ErrTimeout
                    or ErrGeneralSocket
                    or CommClosed
                    or NoCcf
                    or UnregisteredBaseChannel
                    or CcfDamaged
                    or PortBlocked;
        }

        /// <summary>
        /// True for either of the two timeout codes.
        /// </summary>
        public static bool IsTimeout(int code) => code is Timeout or ErrTimeout;

        /// <summary>
        /// For example, -1014 yields "ERRCONNDOWN", while an unlisted code such as 0 or -2002
        /// yields "0" or "-2002". Invariant culture keeps the minus sign and digits the same
        /// whatever the host locale.
        /// </summary>
        public static string NameOf(int code) =>
            One.TryGetValue(code, out string? name)
                ? name
                : code.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Holds one entry for each of the 24 constants above. Entries are added by indexer
        /// assignment, so if two constants ever shared a value, the later name would replace the
        /// earlier one instead of throwing.
        /// </summary>
        private static readonly FrozenDictionary<int, string> One =
            new Dictionary<int, string>
            {
                [NetErrorBusy] = "NET_ERROR_BUSY",
                [NetErrorScanEnabled] = "NET_ERROR_SCANENABLED",
                [NetErrorScanDisabled] = "NET_ERROR_SCANDISABLED",
                [NetErrorNoChannelConfigured] = "NET_ERROR_NOCHANCONFIG",
                [ErrOpenSocket] = "ERROPENSOCK",
                [ErrSocketRead] = "ERRSOCKREAD",
                [ErrSocketSend] = "ERRSOCKSEND",
                [ErrConnectionDown] = "ERRCONNDOWN",
                [ErrTimeout] = "ERRTIMEOUT",
                [ErrGeneralSocket] = "ERRGENSOCKERR",
                [AlreadyInitialized] = "FLXERR_ALREADY_INITIALIZED",
                [CommOpen] = "FLXERR_COMM_OPEN",
                [CommClosed] = "FLXERR_COMM_CLOSED",
                [TooManyInstruments] = "FLXERR_TOO_MANY_INSTS",
                [UnregisteredBaseChannel] = "FLXERR_UNREGISTERED_BCN",
                [NoCcf] = "FLXERR_NO_CCF",
                [CcfOpen] = "FLXERR_CCF_OPEN",
                [CcfDamaged] = "FLXERR_CCF_DAMAGED",
                [ModelMismatch] = "FLXERR_MODEL_MISMATCH",
                [UnknownModel] = "FLXERR_UNKNOWN_MODEL",
                [BadConfiguration] = "FLXERR_BAD_CONFIG",
                [Timeout] = "FLXERR_TIMEOUT",
                [PortBlocked] = "FLXERR_PORT_BLOCKED",
                [Reentrant] = "FLXERR_REENTRANT_TOOLBOX",
            }.ToFrozenDictionary();
    }
}
