// Stand-in for Lextm.SharpSnmpLib: the SNMP data types the 022 driver reads and writes,
// with their BER type codes.
namespace Lextm.SharpSnmpLib
{
    /// <summary>
    /// Only the codes this stub handles are listed. The library also names Opaque (0x44),
    /// InformRequestPdu and both trap PDUs, which have no member here.
    /// </summary>
    public enum SnmpType
    {
        Integer32 = 0x02,
        OctetString = 0x04,
        Null = 0x05,
        ObjectIdentifier = 0x06,
        Sequence = 0x30,
        IPAddress = 0x40,
        Counter32 = 0x41,
        Gauge32 = 0x42,
        TimeTicks = 0x43,
        Counter64 = 0x46,
        NoSuchObject = 0x80,
        NoSuchInstance = 0x81,
        EndOfMibView = 0x82,
        GetRequestPdu = 0xA0,
        GetNextRequestPdu = 0xA1,
        ResponsePdu = 0xA2,
        SetRequestPdu = 0xA3,
        GetBulkRequestPdu = 0xA5,
        ReportPdu = 0xA8,
    }

    /// <summary>The error-status of a response PDU (RFC 3416); other values arrive as their number.</summary>
    public enum ErrorCode
    {
        NoError = 0,
        /// <summary>
        /// Only two members are defined. The library's ErrorCode names every RFC 3416 status from
        /// noSuchName (2) through inconsistentName (18), so those values print here as bare
        /// numbers.
        /// </summary>
        TooBig = 1,
    }

    public interface ISnmpData
    {
        SnmpType TypeCode { get; }
    }

    public interface ISnmpPdu : ISnmpData
    {
        Integer32 RequestId { get; }
        Integer32 ErrorStatus { get; }
        Integer32 ErrorIndex { get; }
        IList<Variable> Variables { get; }
    }

    public sealed class Variable
    {
        public Variable(ObjectIdentifier id) : this(id, new Null()) { }

        public Variable(ObjectIdentifier id, ISnmpData data)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
            Data = data ?? throw new ArgumentNullException(nameof(data));
        }

        public ObjectIdentifier Id { get; }
        public ISnmpData Data { get; }
        public override string ToString() => $"{Id}: {Data}";
    }

    public sealed class Integer32(int value) : ISnmpData
    {
        public SnmpType TypeCode => SnmpType.Integer32;
        public int ToInt32() => value;
        public override bool Equals(object? obj) => obj is Integer32 other && other.ToInt32() == value;
        public override int GetHashCode() => value;
        public override string ToString() => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The library's data types compare by value. This class and the other data classes below,
    /// except ObjectIdentifier, keep reference equality, so two equal counters, strings or
    /// addresses are not Equal and hash differently.
    /// </summary>
    public sealed class Counter32(uint value) : ISnmpData
    {
        public SnmpType TypeCode => SnmpType.Counter32;
        public uint ToUInt32() => value;
        public override string ToString() => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public sealed class Gauge32(uint value) : ISnmpData
    {
        public SnmpType TypeCode => SnmpType.Gauge32;
        public uint ToUInt32() => value;
        public override string ToString() => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public sealed class TimeTicks(uint count) : ISnmpData
    {
        public SnmpType TypeCode => SnmpType.TimeTicks;
        public uint ToUInt32() => count;
        public override string ToString() => count.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public sealed class Counter64(ulong value) : ISnmpData
    {
        public SnmpType TypeCode => SnmpType.Counter64;
        public ulong ToUInt64() => value;
        public override string ToString() => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public sealed class OctetString : ISnmpData
    {
        private readonly byte[] _raw;

        public OctetString(byte[] raw) => _raw = raw ?? throw new ArgumentNullException(nameof(raw));

        public OctetString(string text) : this(System.Text.Encoding.UTF8.GetBytes(text)) { }

        public SnmpType TypeCode => SnmpType.OctetString;
        public byte[] GetRaw() => _raw;
        public override string ToString() => System.Text.Encoding.UTF8.GetString(_raw);
    }

    public sealed class IP : ISnmpData
    {
        private readonly byte[] _ip;

        public IP(byte[] ip) => _ip = ip ?? throw new ArgumentNullException(nameof(ip));

        public SnmpType TypeCode => SnmpType.IPAddress;
        public byte[] GetRaw() => _ip;
        public override string ToString() => new System.Net.IPAddress(_ip).ToString();
    }

    public sealed class Null : ISnmpData
    {
        public SnmpType TypeCode => SnmpType.Null;
        public override string ToString() => "Null";
    }

    public sealed class NoSuchObject : ISnmpData
    {
        public SnmpType TypeCode => SnmpType.NoSuchObject;
        public override string ToString() => "NoSuchObject";
    }

    public sealed class NoSuchInstance : ISnmpData
    {
        public SnmpType TypeCode => SnmpType.NoSuchInstance;
        public override string ToString() => "NoSuchInstance";
    }

    public sealed class EndOfMibView : ISnmpData
    {
        public SnmpType TypeCode => SnmpType.EndOfMibView;
        public override string ToString() => "EndOfMibView";
    }

    public sealed class ObjectIdentifier : ISnmpData, IEquatable<ObjectIdentifier>, IComparable<ObjectIdentifier>, IComparable
    {
        private readonly uint[] _id;

        /// <summary>A dotted numeric OID such as "1.3.6.1.2.1.1.3.0".</summary>
        public ObjectIdentifier(string text)
            : this(ParseDotted(text ?? throw new ArgumentNullException(nameof(text))))
        {
        }

        public ObjectIdentifier(uint[] id)
        {
            ArgumentNullException.ThrowIfNull(id);
            if (id.Length < 2 || id[0] > 2 || (id[0] < 2 && id[1] > 39))
            {
                throw new ArgumentException("An object identifier needs at least two valid arcs.", nameof(id));
            }

            _id = [.. id];
        }

        public SnmpType TypeCode => SnmpType.ObjectIdentifier;
        public uint[] ToNumerical() => [.. _id];

        public int CompareTo(ObjectIdentifier? other)
        {
            if (other is null)
            {
                return 1;
            }

            for (var i = 0; i < Math.Min(_id.Length, other._id.Length); i++)
            {
                var c = _id[i].CompareTo(other._id[i]);
                if (c != 0)
                {
                    return c;
                }
            }

            return _id.Length.CompareTo(other._id.Length);
        }

        public int CompareTo(object? obj) => CompareTo(obj as ObjectIdentifier);
        public bool Equals(ObjectIdentifier? other) => other is not null && _id.AsSpan().SequenceEqual(other._id);
        public override bool Equals(object? obj) => Equals(obj as ObjectIdentifier);

        public override int GetHashCode()
        {
            var hash = new HashCode();
            foreach (var arc in _id)
            {
                hash.Add(arc);
            }

            return hash.ToHashCode();
        }

        public override string ToString() => string.Join('.', _id);

        private static uint[] ParseDotted(string text)
        {
            var parts = text.Trim().TrimStart('.').Split('.');
            var arcs = new uint[parts.Length];
            for (var i = 0; i < parts.Length; i++)
            {
                if (!uint.TryParse(parts[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out arcs[i]))
                {
                    throw new ArgumentException($"'{text}' is not a dotted numeric object identifier.", nameof(text));
                }
            }

            return arcs;
        }
    }
}
