using System.IO.BACnet;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// A thin wrapper over <see cref="BacnetClient"/> that owns one client and presents the small surface the driver relies
    /// on. The constructor binds the client to the local interface the target device is reachable through; keeping the
    /// <see cref="BacnetClient"/> construction out of <see cref="BacnetDriver"/> lets the driver's reads and writes fail
    /// cleanly without touching a real UDP socket.
    /// </summary>
    internal sealed class BacnetAssetClient : IBacnetAssetClient
    {
        private readonly BacnetClient _client;
        private const string NoReplyToRead = "Failed to read property ";

        /// <summary>
        /// Opens a client bound to the local network interface the device at <paramref name="host"/> is reachable through
        /// (see <see cref="BacnetLocalInterface"/>), on the standard BACnet port.
        /// </summary>
        public BacnetAssetClient(string host)
        {
            // A host that resolves to nothing leaves no route to ask about, so the null flows on
            // to ForDevice, which then lets the library choose the interface.
            var remote = BacnetLocalInterface.Resolve(host);
            var local = BacnetLocalInterface.ForDevice(BacnetLocalInterface.Candidates(), remote is null ? null : BacnetLocalInterface.SourceToward(remote));
            // 47808 is the standard BACnet/IP port; each request waits 1000 ms and is retried 3
            // times before the library gives up on it.
            _client = new BacnetClient(new BacnetUdpTransport(47808, local), 1000, 3);
        }

        /// <summary>
        /// Wraps an already-built client around <paramref name="transport"/>: the seam the tests build a driver against, so a read can
        /// be exercised without sending a datagram.
        /// </summary>
        internal BacnetAssetClient(IBacnetTransport transport, int timeout, int retries)
        {
            _client = new BacnetClient(transport, timeout, retries);
        }

        /// <summary>
        /// Starts the client's receive loop; replies are dispatched through the client's own event handling.
        /// </summary>
        public void Start()
        {
            _client.Start();
        }

        /// <summary>
        /// Returns null only for a read no device answered. Every other failure, including a
        /// device's error, reject or abort, propagates as the library threw it.
        /// </summary>
        public async Task<IList<BacnetValue>?> ReadPropertyAsync(BacnetAddress address, BacnetObjectId objectId, BacnetPropertyIds property,
            uint arrayIndex, CancellationToken cancellationToken)
        {
            try
            {
                // The 0 is the invoke id passed through to the library; arrayIndex selects one
                // element of an array property.
                return await _client.ReadPropertyAsync(address, objectId, property, 0, arrayIndex, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex.GetType() == typeof(Exception) && ex.Message.StartsWith(NoReplyToRead, StringComparison.Ordinal))
            {
                // The library reports a read that got no reply as a bare Exception, so its wording is the only telling: such a read
                // yields no value rather than a failure.
                return null;
            }
        }

        /// <summary>
        /// True once the device acknowledged the write, false when it timed out; a device refusal
        /// surfaces as a BacnetWriteRefusalException rather than as false.
        /// </summary>
        public async Task<bool> WritePropertyAsync(BacnetAddress address, BacnetObjectId objectId, BacnetPropertyIds property,
            IEnumerable<BacnetValue> values, CancellationToken cancellationToken)
        {
            try
            {
                // uint.MaxValue is passed as the array index, which the library takes as
                // addressing the whole property rather than one element.
                await _client.WritePropertyAsync(address, objectId, property, values, 0, null, uint.MaxValue, cancellationToken).ConfigureAwait(false);
                return true;
            }
            catch (TimeoutException)
            {
                // The device is there but never answered, so the write was not acknowledged and did not go through.
                return false;
            }
            catch (Exception ex) when (BacnetWriteRefusalException.TryFromDeviceAnswer(ex, out var refusal))
            {
                // The device answered, and the answer was a refusal: that is real information, so the client names it here and
                // nothing downstream has to pattern-match an exception message to find out what the device said.
                throw refusal;
            }
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
