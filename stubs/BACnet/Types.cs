// Stand-in for the BACnet library (namespace System.IO.BACnet): the addresses, identifiers, values
// and enumerations the 020 driver passes to and gets from BacnetClient.
using System.Globalization;
using System.Net;

namespace System.IO.BACnet
{
    /// <summary>The max-APDU code a confirmed request announces.</summary>
    public enum BacnetMaxAdpu : byte
    {
        MAX_APDU1476 = 5,
    }

    /// <summary>The segmentation an I-Am announces (BACnetSegmentation).</summary>
    public enum BacnetSegmentations
    {
        SEGMENTATION_BOTH = 0,
        SEGMENTATION_TRANSMIT = 1,
        SEGMENTATION_RECEIVE = 2,
        SEGMENTATION_NONE = 3,
    }

    /// <summary>BACnet property identifiers, by their standard number (cast from it).</summary>
    public enum BacnetPropertyIds
    {
    }

    /// <summary>BACnet object types, by their standard number (cast from it).</summary>
    public enum BacnetObjectTypes : ushort
    {
    }

    /// <summary>The application tags of encoded values.</summary>
    public enum BacnetApplicationTags
    {
        BACNET_APPLICATION_TAG_NULL = 0,
        BACNET_APPLICATION_TAG_BOOLEAN = 1,
        BACNET_APPLICATION_TAG_UNSIGNED_INT = 2,
        BACNET_APPLICATION_TAG_SIGNED_INT = 3,
        BACNET_APPLICATION_TAG_REAL = 4,
        BACNET_APPLICATION_TAG_DOUBLE = 5,
        BACNET_APPLICATION_TAG_OCTET_STRING = 6,
        BACNET_APPLICATION_TAG_CHARACTER_STRING = 7,
        BACNET_APPLICATION_TAG_BIT_STRING = 8,
        BACNET_APPLICATION_TAG_ENUMERATED = 9,
        BACNET_APPLICATION_TAG_DATE = 10,
        BACNET_APPLICATION_TAG_TIME = 11,
        BACNET_APPLICATION_TAG_OBJECT_ID = 12,
    }

    public struct BacnetObjectId : IComparable<BacnetObjectId>
    {
        public BacnetObjectTypes type;
        public uint instance;

        public BacnetObjectId(BacnetObjectTypes type, uint instance)
        {
            this.type = type;
            this.instance = instance;
        }

        public readonly int CompareTo(BacnetObjectId other) =>
            type != other.type ? type.CompareTo(other.type) : instance.CompareTo(other.instance);

        public override readonly string ToString() => $"{(int)type}:{instance}";
    }

    /// <summary>One value with its application tag; bit strings, dates and times stay raw bytes.</summary>
    public struct BacnetValue
    {
        public BacnetApplicationTags Tag;
        public object? Value;

        public BacnetValue(BacnetApplicationTags tag, object? value)
        {
            Tag = tag;
            Value = value;
        }

        public override readonly string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "null";
    }

    /// <summary>
    /// A BACnet/IP address: <see cref="adr"/> holds the IPv4 address and port (6 bytes) on the
    /// local network <see cref="net"/> (0). A device behind a router is reached at the router's
    /// address, with <see cref="RoutedSource"/> giving its own network and MAC.
    /// </summary>
    public class BacnetAddress
    {
        public ushort net;
        public byte[] adr;
        public BacnetAddress? RoutedSource;

        /// <summary>Parses "a.b.c.d" or "a.b.c.d:port" (port 47808 when left out).</summary>
        public BacnetAddress(string address)
            : this(IPEndPoint.TryParse(address, out var endpoint)
                ? new IPEndPoint(endpoint.Address, endpoint.Port == 0 ? 0xBAC0 : endpoint.Port)
                : throw new ArgumentException($"'{address}' is not a BACnet/IP address.", nameof(address)))
        {
        }

        public BacnetAddress(ushort net, byte[] adr)
        {
            this.net = net;
            this.adr = adr ?? throw new ArgumentNullException(nameof(adr));
        }

        internal BacnetAddress(IPEndPoint endpoint)
            : this(0, [.. endpoint.Address.MapToIPv4().GetAddressBytes(), (byte)(endpoint.Port >> 8), (byte)endpoint.Port])
        {
        }

        internal IPEndPoint EndPoint => adr.Length == 6
            ? new IPEndPoint(new IPAddress(adr.AsSpan(0, 4)), (adr[4] << 8) | adr[5])
            : throw new InvalidOperationException($"{this} is not a BACnet/IP address.");

        public override string ToString() =>
            adr.Length == 6 && net == 0 ? EndPoint.ToString() : $"{net}:{Convert.ToHexString(adr)}";
    }
}
