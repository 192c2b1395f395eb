using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using S7CommPlusDriver;
using Sharp7;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Seam between the Siemens driver and the Sharp7 <see cref="S7Client"/>.
    /// </summary>
    internal interface ISiemensClient
    {
        /// <summary>
        /// Whether something answers on the contacting addresses.
        /// </summary>
        Task<SocketError?> ReachAsync(string host, CancellationToken cancellationToken);

        /// <summary>
        /// Mirrors S7Client: int results are Sharp7 error codes, 0 meaning success, and ErrorText
        /// gives a code's message.
        /// </summary>
        int ConnectTo(string host, int rack, int slot);
        int Disconnect();
        bool Connected { get; }
        string ErrorText(int error);
        /// <summary>
        /// amount counts items of wordLength, not bytes, so buffer must hold amount items of that
        /// size.
        /// </summary>
        int ReadArea(S7Area area, int dbNumber, int start, int amount, S7WordLength wordLength, byte[] buffer);
        int WriteArea(S7Area area, int dbNumber, int start, int amount, S7WordLength wordLength, byte[] buffer);
    }

    /// <summary>
    /// Access mode of a global data block.
    /// </summary>
    internal enum S7BlockAccess
    {
        /// <summary>
        /// Zero is the default of an unset field and means the access mode is not known yet.
        /// </summary>
        Unknown = 0,
        ByByte,
        Optimized,
    }
}
