/*
 * Passes each ISiemensClient call straight through to one Sharp7 S7Client, so all connection state
 * lives in that client. The reach check is a TCP probe that borrows the client's own port and
 * connect timeout.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.EdgeRuntime.Common;
using Sharp7;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>Wraps a Sharp7 S7Client for the Siemens driver family.</summary>
    internal sealed class Sharp7SiemensClient : ISiemensClient
    {
        /// <summary>
        /// One S7Client per wrapper: Connected, ReadArea and WriteArea all act on the connection
        /// that ConnectTo opened here.
        /// </summary>
        readonly S7Client _client = new();

        public Task<SocketError?> ReachAsync(string host, CancellationToken cancellationToken)
        {
            // ConnTimeout holds milliseconds, so it is converted before being used as the probe's
            // time limit.
            return TcpReach.ProbeAsync(
                host,
                _client.PLCPort,
                TimeSpan.FromMilliseconds(_client.ConnTimeout),
                cancellationToken
            );
        }

        /// <summary>
        /// The Sharp7 result code is returned unchanged: zero is success, and any other value can
        /// be turned into text with ErrorText.
        /// </summary>
        public int ConnectTo(string host, int rack, int slot) => _client.ConnectTo(host, rack, slot);

        public int Disconnect() => _client.Disconnect();

        public bool Connected => _client.Connected;

        public string ErrorText(int error) => _client.ErrorText(error);

        public int ReadArea(S7Area area, int dbNumber, int start, int amount, S7WordLength wordLength, byte[] buffer) =>
            _client.ReadArea(area, dbNumber, start, amount, wordLength, buffer);

        public int WriteArea(S7Area area, int dbNumber, int start, int amount, S7WordLength wordLength, byte[] buffer) =>
            _client.WriteArea(area, dbNumber, start, amount, wordLength, buffer);
    }
}
