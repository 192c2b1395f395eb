// Stand-in for the BACnet library (namespace System.IO.BACnet): a BACnet client that broadcasts
// Who-Is, reports I-Am, and sends ReadProperty and WriteProperty as confirmed requests (not
// segmented), retrying after the timeout.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;

namespace System.IO.BACnet
{
    public delegate void IamHandler(BacnetClient sender, BacnetAddress adr, uint deviceId, uint maxAPDU, BacnetSegmentations segmentation, ushort vendorId);

    public class BacnetClient : IDisposable
    {
        private const byte ReadPropertyService = 12;
        private const byte WritePropertyService = 15;

        private readonly IBacnetTransport _transport;
        private readonly int _timeout;
        private readonly int _retries;
        private readonly ConcurrentDictionary<byte, TaskCompletionSource<byte[]>> _pending = new();
        private int _invokeId;

        public BacnetClient(IBacnetTransport transport, int timeout = 1000, int retries = 3)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _timeout = timeout;
            _retries = retries;
        }

        public event IamHandler? OnIam;

        public void Start()
        {
            _transport.MessageReceived += OnMessage;
            _transport.Start();
        }

        /// <summary>Broadcasts a Who-Is (to every network), with an instance range unless both limits are -1.</summary>
        public void WhoIs(int lowLimit = -1, int highLimit = -1, BacnetAddress? receiver = null, BacnetAddress? source = null)
        {
            var apdu = new List<byte> { 0x10, 0x08 };
            if (lowLimit >= 0 && highLimit >= 0)
            {
                apdu.AddRange(Context(0, Unsigned((uint)lowLimit)));
                apdu.AddRange(Context(1, Unsigned((uint)highLimit)));
            }

            // Global broadcast: DNET 0xFFFF, no DADR, hop count 255.
            byte[] npdu = receiver is null ? [0x01, 0x20, 0xFF, 0xFF, 0x00, 0xFF] : Npdu(receiver, expectingReply: false);
            _transport.Send([.. npdu, .. apdu], receiver);
        }

        public async Task<IList<BacnetValue>> ReadPropertyAsync(BacnetAddress address, BacnetObjectId objectId, BacnetPropertyIds propertyId,
            byte invokeId = 0, uint arrayIndex = uint.MaxValue, CancellationToken cancellationToken = default)
        {
            var ack = await ConfirmedAsync(address, ReadPropertyService, invokeId, Reference(objectId, propertyId, arrayIndex), cancellationToken).ConfigureAwait(false)
                ?? throw new Exception($"Failed to read property {propertyId} of {objectId} at {address}: no answer.");

            // ComplexACK header (3 bytes), then object id, property, optional index, and the values in [3].
            var reader = new Reader(ack, 3);
            while (!reader.IsOpening(3))
            {
                reader.Skip();
            }

            reader.Position++;
            var values = new List<BacnetValue>();
            while (!reader.IsClosing(3))
            {
                values.Add(reader.Value());
            }

            return values;
        }

        public async Task WritePropertyAsync(BacnetAddress adr, BacnetObjectId objectId, BacnetPropertyIds propertyId, IEnumerable<BacnetValue> valueList,
            byte invokeId = 0, byte? priority = null, uint arrayIndex = uint.MaxValue, CancellationToken cancellationToken = default)
        {
            var request = new List<byte>(Reference(objectId, propertyId, arrayIndex)) { 0x3E };
            foreach (var value in valueList)
            {
                request.AddRange(Encode(value));
            }

            request.Add(0x3F);
            if (priority is { } level)
            {
                request.AddRange(Context(4, [level]));
            }

            _ = await ConfirmedAsync(adr, WritePropertyService, invokeId, [.. request], cancellationToken).ConfigureAwait(false)
                ?? throw new TimeoutException($"The BACnet device at {adr} did not acknowledge the write of {propertyId} of {objectId}.");
        }

        public void Dispose()
        {
            _transport.MessageReceived -= OnMessage;
            _transport.Dispose();
            foreach (var pending in _pending.Values)
            {
                pending.TrySetCanceled();
            }
        }

        /// <summary>
        /// Sends a confirmed request and returns the acknowledging APDU, null when no answer came
        /// after the retries; an error, reject or abort throws with the device's reason.
        /// </summary>
        private async Task<byte[]?> ConfirmedAsync(BacnetAddress address, byte service, byte invokeId, byte[] request, CancellationToken cancellationToken)
        {
            var id = invokeId != 0 ? invokeId : (byte)Interlocked.Increment(ref _invokeId);
            // The leading 0x00 never sets the segmented-response-accepted bit, and the max APDU is
            // fixed at 1476. A device whose answer does not fit one APDU therefore cannot deliver
            // it here, unlike the library, which can take segmented answers.
            byte[] message = [.. Npdu(address, expectingReply: true), 0x00, (byte)BacnetMaxAdpu.MAX_APDU1476, id, service, .. request];
            for (var attempt = 0; attempt <= _retries; attempt++)
            {
                var answer = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
                _pending[id] = answer;
                try
                {
                    _transport.Send(message, address);
                    var done = await Task.WhenAny(answer.Task, Task.Delay(_timeout, cancellationToken)).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    if (done == answer.Task)
                    {
                        return Check(await answer.Task.ConfigureAwait(false));
                    }
                }
                finally
                {
                    _pending.TryRemove(new KeyValuePair<byte, TaskCompletionSource<byte[]>>(id, answer));
                }
            }

            return null;
        }

        private static byte[] Check(byte[] apdu) => (apdu[0] >> 4) switch
        {
            2 or 3 => apdu,
            5 => throw new Exception($"Error from device: {ErrorName(apdu)}"),
            6 => throw new Exception($"Reject from device: REJECT_REASON_{apdu[2]}"),
            7 => throw new Exception($"Abort from device: ABORT_REASON_{apdu[2]}"),
            _ => throw new Exception($"Unexpected BACnet answer type {apdu[0] >> 4}."),
        };

        private static string ErrorName(byte[] apdu)
        {
            // Error PDU: type, invoke id, service, then error class and error code (enumerated).
            var reader = new Reader(apdu, 3);
            reader.Value();
            var code = reader.Value().Value is uint number ? number : uint.MaxValue;
            return code switch
            {
                9 => "ERROR_CODE_INVALID_DATA_TYPE",
                31 => "ERROR_CODE_UNKNOWN_OBJECT",
                32 => "ERROR_CODE_UNKNOWN_PROPERTY",
                37 => "ERROR_CODE_VALUE_OUT_OF_RANGE",
                40 => "ERROR_CODE_WRITE_ACCESS_DENIED",
                _ => $"ERROR_CODE_{code}",
            };
        }

        private void OnMessage(IBacnetTransport sender, byte[] npdu, BacnetAddress from)
        {
            try
            {
                if (npdu.Length < 2 || npdu[0] != 0x01 || (npdu[1] & 0x80) != 0)
                {
                    return; // not BACnet version 1, or a network-layer message
                }

                var control = npdu[1];
                var offset = 2;
                if ((control & 0x20) != 0)
                {
                    offset += 3 + npdu[offset + 2];
                }

                if ((control & 0x08) != 0)
                {
                    var snet = BinaryPrimitives.ReadUInt16BigEndian(npdu.AsSpan(offset));
                    var slen = npdu[offset + 2];
                    from.RoutedSource = new BacnetAddress(snet, npdu[(offset + 3)..(offset + 3 + slen)]);
                    offset += 3 + slen;
                }

                if ((control & 0x20) != 0)
                {
                    offset++; // hop count
                }

                var apdu = npdu[offset..];
                var type = apdu[0] >> 4;
                if (type == 1 && apdu[1] == 0x00)
                {
                    // I-Am: device object id, max APDU, segmentation, vendor id.
                    var reader = new Reader(apdu, 2);
                    var device = (BacnetObjectId)reader.Value().Value!;
                    var maxApdu = (uint)reader.Value().Value!;
                    var segmentation = (BacnetSegmentations)(uint)reader.Value().Value!;
                    var vendor = (ushort)(uint)reader.Value().Value!;
                    OnIam?.Invoke(this, from, device.instance, maxApdu, segmentation, vendor);
                }
                else if (type is 2 or 3 or 5 or 6 or 7 && _pending.TryGetValue(apdu[1], out var pending))
                {
                    pending.TrySetResult(apdu);
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException or InvalidCastException or NullReferenceException)
            {
                // A malformed datagram is dropped.
            }
        }

        private static byte[] Npdu(BacnetAddress address, bool expectingReply)
        {
            var reply = (byte)(expectingReply ? 0x04 : 0x00);
            return address.RoutedSource is { } routed
                ? [0x01, (byte)(0x20 | reply), (byte)(routed.net >> 8), (byte)routed.net, (byte)routed.adr.Length, .. routed.adr, 0xFF]
                : [0x01, reply];
        }

        private static byte[] Reference(BacnetObjectId objectId, BacnetPropertyIds propertyId, uint arrayIndex)
        {
            var oid = ((uint)objectId.type << 22) | (objectId.instance & 0x3FFFFF);
            byte[] reference = [.. Context(0, [(byte)(oid >> 24), (byte)(oid >> 16), (byte)(oid >> 8), (byte)oid]), .. Context(1, Unsigned((uint)propertyId))];
            return arrayIndex == uint.MaxValue ? reference : [.. reference, .. Context(2, Unsigned(arrayIndex))];
        }

        private static byte[] Context(int tag, byte[] content) => [.. Header(tag, 0x08, content.Length), .. content];

        private static byte[] Header(int tag, int kind, int length) => length < 5
            ? [(byte)((tag << 4) | kind | length)]
            : length < 254 ? [(byte)((tag << 4) | kind | 5), (byte)length] : [(byte)((tag << 4) | kind | 5), 254, (byte)(length >> 8), (byte)length];

        private static byte[] Unsigned(uint value) =>
            value < 0x100 ? [(byte)value] : value < 0x10000 ? [(byte)(value >> 8), (byte)value]
            : value < 0x1000000 ? [(byte)(value >> 16), (byte)(value >> 8), (byte)value]
            : [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];

        private static byte[] Encode(BacnetValue value)
        {
            var tag = (int)value.Tag;
            byte[] content;
            switch (value.Tag)
            {
                case BacnetApplicationTags.BACNET_APPLICATION_TAG_NULL:
                    return [0x00];
                case BacnetApplicationTags.BACNET_APPLICATION_TAG_BOOLEAN:
                    return [(byte)(0x10 | (Convert.ToBoolean(value.Value) ? 1 : 0))];
                case BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT or BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED:
                    content = Unsigned(Convert.ToUInt32(value.Value));
                    break;
                case BacnetApplicationTags.BACNET_APPLICATION_TAG_SIGNED_INT:
                    var signed = Convert.ToInt32(value.Value);
                    content = new byte[4];
                    BinaryPrimitives.WriteInt32BigEndian(content, signed);
                    var skip = 0;
                    while (skip < 3 && ((content[skip] == 0 && (content[skip + 1] & 0x80) == 0) || (content[skip] == 0xFF && (content[skip + 1] & 0x80) != 0)))
                    {
                        skip++;
                    }

                    content = content[skip..];
                    break;
                case BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL:
                    content = new byte[4];
                    BinaryPrimitives.WriteSingleBigEndian(content, Convert.ToSingle(value.Value));
                    break;
                case BacnetApplicationTags.BACNET_APPLICATION_TAG_DOUBLE:
                    content = new byte[8];
                    BinaryPrimitives.WriteDoubleBigEndian(content, Convert.ToDouble(value.Value));
                    break;
                case BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING:
                    content = [0x00, .. Encoding.UTF8.GetBytes(Convert.ToString(value.Value) ?? string.Empty)];
                    break;
                case BacnetApplicationTags.BACNET_APPLICATION_TAG_OBJECT_ID:
                    var id = (BacnetObjectId)value.Value!;
                    var oid = ((uint)id.type << 22) | (id.instance & 0x3FFFFF);
                    content = [(byte)(oid >> 24), (byte)(oid >> 16), (byte)(oid >> 8), (byte)oid];
                    break;
                default:
                    content = value.Value as byte[] ?? throw new ArgumentException($"A {value.Tag} value is written as its raw bytes.");
                    break;
            }

            return [.. Header(tag, 0x00, content.Length), .. content];
        }

        /// <summary>Reads tagged BACnet values from an APDU.</summary>
        private sealed class Reader(byte[] data, int position)
        {
            public int Position = position;

            public bool IsOpening(int tag) => data[Position] == ((tag << 4) | 0x0E);
            public bool IsClosing(int tag) => data[Position] == ((tag << 4) | 0x0F);

            /// <summary>Skips one tagged element (context or application).</summary>
            public void Skip()
            {
                var (_, _, length) = Tag();
                Position += length;
            }

            /// <summary>Reads one application-tagged value.</summary>
            public BacnetValue Value()
            {
                var (number, isContext, length) = Tag();
                if (isContext)
                {
                    throw new ArgumentException("A context-tagged element where an application value was expected.");
                }

                var tag = (BacnetApplicationTags)number;
                if (tag == BacnetApplicationTags.BACNET_APPLICATION_TAG_BOOLEAN)
                {
                    return new BacnetValue(tag, length != 0);
                }

                var content = data.AsSpan(Position, length);
                Position += length;
                object? value = tag switch
                {
                    BacnetApplicationTags.BACNET_APPLICATION_TAG_NULL => null,
                    BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT or BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED => ReadUnsigned(content),
                    BacnetApplicationTags.BACNET_APPLICATION_TAG_SIGNED_INT => ReadSigned(content),
                    BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL => BinaryPrimitives.ReadSingleBigEndian(content),
                    BacnetApplicationTags.BACNET_APPLICATION_TAG_DOUBLE => BinaryPrimitives.ReadDoubleBigEndian(content),
                    BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING => content.Length > 0 && content[0] == 4
                        ? Encoding.Unicode.GetString(content[1..]) : Encoding.UTF8.GetString(content[Math.Min(1, content.Length)..]),
                    BacnetApplicationTags.BACNET_APPLICATION_TAG_OBJECT_ID => ObjectId(ReadUnsigned(content)),
                    _ => content.ToArray(),
                };
                return new BacnetValue(tag, value);
            }

            private (int Number, bool IsContext, int Length) Tag()
            {
                var first = data[Position++];
                var number = first >> 4;
                if (number == 15)
                {
                    number = data[Position++];
                }

                var length = first & 0x07;
                if ((first & 0x08) != 0 && length is 6 or 7)
                {
                    return (number, true, 0); // opening or closing tag
                }

                if (length == 5)
                {
                    length = data[Position++];
                    if (length == 254)
                    {
                        length = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(Position));
                        Position += 2;
                    }
                    else if (length == 255)
                    {
                        length = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(Position));
                        Position += 4;
                    }
                }

                return (number, (first & 0x08) != 0, length);
            }

            private static uint ReadUnsigned(ReadOnlySpan<byte> content)
            {
                uint value = 0;
                foreach (var b in content)
                {
                    value = (value << 8) | b;
                }

                return value;
            }

            private static int ReadSigned(ReadOnlySpan<byte> content)
            {
                var value = content.Length > 0 && (content[0] & 0x80) != 0 ? -1 : 0;
                foreach (var b in content)
                {
                    value = (value << 8) | b;
                }

                return value;
            }

            private static BacnetObjectId ObjectId(uint value) => new((BacnetObjectTypes)(value >> 22), value & 0x3FFFFF);
        }
    }
}
