// Stand-in for the BACnet library (namespace System.IO.BACnet): the BACnet/IP (BVLC over UDP)
// transport BacnetClient sends NPDUs through.
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace System.IO.BACnet
{
    public interface IBacnetTransport : IDisposable
    {
        /// <summary>An NPDU (network layer and APDU) arrived from the given address.</summary>
        event Action<IBacnetTransport, byte[], BacnetAddress>? MessageReceived;

        void Start();

        /// <summary>Sends an NPDU to the address, or as a local broadcast when it is null.</summary>
        void Send(byte[] npdu, BacnetAddress? destination);
    }

    public abstract class BacnetTransportBase : IBacnetTransport
    {
        public event Action<IBacnetTransport, byte[], BacnetAddress>? MessageReceived;

        public abstract void Start();
        public abstract void Send(byte[] npdu, BacnetAddress? destination);
        public abstract void Dispose();

        protected void OnMessageReceived(byte[] npdu, BacnetAddress source) => MessageReceived?.Invoke(this, npdu, source);
    }

    /// <summary>
    /// BACnet/IP over UDP. A socket on the port for any address hears broadcasts (and, with no local
    /// address given, everything); with a local address, a second socket bound to it sends and hears
    /// unicast answers.
    /// </summary>
    public class BacnetIpUdpProtocolTransport : BacnetTransportBase
    {
        private readonly int _port;
        private readonly bool _dontFragment;
        private readonly string _localEndpointIp;
        private UdpClient? _sharedConn;
        private UdpClient? _exclusiveConn;
        private bool _disposing;

        /// <summary>
        /// useExclusivePort is never read in this stub, unlike the library, where it decides
        /// whether one exclusive socket binds to the port itself or a shared socket listens on the
        /// port while a second socket sends.
        /// </summary>
        public BacnetIpUdpProtocolTransport(int port, bool useExclusivePort = false, bool dontFragment = false,
            int maxPayload = 1472, string localEndpointIp = "", BacnetMaxAdpu maxApdu = BacnetMaxAdpu.MAX_APDU1476)
        {
            _port = port;
            _dontFragment = dontFragment;
            _localEndpointIp = localEndpointIp ?? string.Empty;
            MaxPayload = maxPayload;
            MaxApdu = maxApdu;
        }

        public int MaxPayload { get; }
        public BacnetMaxAdpu MaxApdu { get; }

        public override void Start()
        {
            _sharedConn = Open(new IPEndPoint(IPAddress.Any, _port));
            if (IPAddress.TryParse(_localEndpointIp, out var local))
            {
                _exclusiveConn = Open(new IPEndPoint(local, _port));
            }

            _ = ReceiveAsync(_sharedConn);
            if (_exclusiveConn is not null)
            {
                _ = ReceiveAsync(_exclusiveConn);
            }
        }

        public override void Send(byte[] npdu, BacnetAddress? destination)
        {
            var connection = _exclusiveConn ?? _sharedConn ?? throw new InvalidOperationException("The BACnet transport is not started.");
            var length = npdu.Length + 4;
            // BVLC: type 0x81, Original-Unicast-NPDU (0x0A) or Original-Broadcast-NPDU (0x0B), length.
            byte[] datagram = [0x81, (byte)(destination is null ? 0x0B : 0x0A), (byte)(length >> 8), (byte)length, .. npdu];
            connection.Send(datagram, datagram.Length, destination?.EndPoint ?? new IPEndPoint(BroadcastAddress(), _port));
        }

        public override void Dispose()
        {
            _disposing = true;
            _exclusiveConn?.Dispose();
            _sharedConn?.Dispose();
            _exclusiveConn = null;
            _sharedConn = null;
        }

        private UdpClient Open(IPEndPoint local)
        {
            var client = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true, DontFragment = _dontFragment };
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.Client.Bind(local);
            return client;
        }

        private async Task ReceiveAsync(UdpClient connection)
        {
            while (!_disposing)
            {
                UdpReceiveResult received;
                try
                {
                    received = await connection.ReceiveAsync().ConfigureAwait(false);
                }
                catch (Exception) when (_disposing || connection.Client is null || !connection.Client.IsBound)
                {
                    return;
                }
                catch (SocketException)
                {
                    continue; // e.g. an ICMP port-unreachable from an earlier send
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                var data = received.Buffer;
                if (data.Length < 4 || data[0] != 0x81)
                {
                    continue;
                }

                switch (data[1])
                {
                    case 0x0A or 0x0B:
                        OnMessageReceived(data[4..], new BacnetAddress(received.RemoteEndPoint));
                        break;
                    case 0x04 when data.Length >= 10:
                        // Forwarded-NPDU: the original sender's address follows the header.
                        OnMessageReceived(data[10..], new BacnetAddress(0, data[4..10]));
                        break;
                }
            }
        }

        /// <summary>The directed broadcast address of the local interface, or 255.255.255.255.</summary>
        private IPAddress BroadcastAddress()
        {
            if (!IPAddress.TryParse(_localEndpointIp, out var local))
            {
                return IPAddress.Broadcast;
            }

            foreach (var face in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (var unicast in face.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.Equals(local) && unicast.IPv4Mask is { } mask)
                    {
                        var address = local.GetAddressBytes();
                        var bits = mask.GetAddressBytes();
                        for (var i = 0; i < 4; i++)
                        {
                            address[i] |= (byte)~bits[i];
                        }

                        return new IPAddress(address);
                    }
                }
            }

            return IPAddress.Broadcast;
        }
    }
}
