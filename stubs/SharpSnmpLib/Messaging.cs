// Stand-in for Lextm.SharpSnmpLib: SNMP v1/v2c request and response messages (BER encoded) sent
// over UDP, and SNMPv3 messages (RFC 3412) under the user-based security model (Security.cs).
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging
{
    public enum VersionCode
    {
        V1 = 0,
        V2 = 1,
        V3 = 3,
    }

    public interface ISnmpMessage
    {
        VersionCode Version { get; }
        OctetString Community { get; }
        ISnmpPdu Pdu();
        byte[] ToBytes();
    }

    /// <summary>A request or response PDU: request id, error status and index, variable bindings.</summary>
    public sealed class SnmpPdu : ISnmpPdu
    {
        public SnmpPdu(SnmpType typeCode, int requestId, int errorStatus, int errorIndex, IList<Variable> variables)
        {
            TypeCode = typeCode;
            RequestId = new Integer32(requestId);
            ErrorStatus = new Integer32(errorStatus);
            ErrorIndex = new Integer32(errorIndex);
            Variables = variables ?? throw new ArgumentNullException(nameof(variables));
        }

        public SnmpType TypeCode { get; }
        public Integer32 RequestId { get; }
        public Integer32 ErrorStatus { get; }
        public Integer32 ErrorIndex { get; }
        public IList<Variable> Variables { get; }
    }

    /// <summary>A community-based (v1 or v2c) message.</summary>
    public abstract class CommunityMessage : ISnmpMessage
    {
        private readonly SnmpPdu _pdu;

        private protected CommunityMessage(VersionCode version, OctetString community, SnmpPdu pdu)
        {
            if (version == VersionCode.V3)
            {
                // The library's community-message constructors reject V3 with an ArgumentException
                // rather than a NotSupportedException. A catch written for one type misses the
                // other.
                throw new NotSupportedException(
                    "A community message is SNMP v1 or v2c; SNMPv3 is sent as a SecureMessage.");
            }

            Version = version;
            Community = community ?? throw new ArgumentNullException(nameof(community));
            _pdu = pdu;
        }

        public VersionCode Version { get; }
        public OctetString Community { get; }
        public int RequestId => _pdu.RequestId.ToInt32();
        public ISnmpPdu Pdu() => _pdu;
        public byte[] ToBytes() => Ber.EncodeMessage(Version, Community, _pdu);
    }

    public sealed class GetRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
        : CommunityMessage(version, community, new SnmpPdu(SnmpType.GetRequestPdu, requestId, 0, 0, variables));

    public sealed class GetNextRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
        : CommunityMessage(version, community, new SnmpPdu(SnmpType.GetNextRequestPdu, requestId, 0, 0, variables));

    public sealed class SetRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
        : CommunityMessage(version, community, new SnmpPdu(SnmpType.SetRequestPdu, requestId, 0, 0, variables));

    /// <summary>GetBulk (v2c only): error status and index carry non-repeaters and max-repetitions.</summary>
    public sealed class GetBulkRequestMessage : CommunityMessage
    {
        public GetBulkRequestMessage(int requestId, VersionCode version, OctetString community, int nonRepeaters, int maxRepetitions, IList<Variable> variables)
            : base(version, community, new SnmpPdu(SnmpType.GetBulkRequestPdu, requestId, nonRepeaters, maxRepetitions, variables))
        {
            if (version == VersionCode.V1)
            {
                throw new ArgumentException("GetBulk does not exist in SNMP v1.", nameof(version));
            }
        }
    }

    public sealed class ResponseMessage : CommunityMessage
    {
        internal ResponseMessage(VersionCode version, OctetString community, SnmpPdu pdu)
            : base(version, community, pdu)
        {
        }
    }

    /// <summary>The authoritative engine of an SNMPv3 exchange (the agent): its id, boots and time (RFC 3414 2.2).</summary>
    public sealed record EngineParameters(OctetString EngineId, int Boots, int Time);

    /// <summary>
    /// An SNMPv3 message (RFC 3412) under the user-based security model: signed when the user
    /// authenticates, its scoped PDU (context engine = the authoritative engine, default context)
    /// encrypted when the user encrypts.
    /// </summary>
    public sealed class SecureMessage(int messageId, UsmUser user, EngineParameters engine, SnmpPdu pdu, bool reportable) : ISnmpMessage
    {
        /// <summary>
        /// The library has no SecureMessage or EngineParameters. Its SNMPv3 requests are the
        /// ordinary GetRequestMessage family, built with a privacy provider and the report from
        /// engine discovery, so code written against this class does not carry over to it.
        /// </summary>
        public VersionCode Version => VersionCode.V3;
        public OctetString Community => User.Name;
        public int MessageId { get; } = messageId;
        public UsmUser User { get; } = user ?? throw new ArgumentNullException(nameof(user));
        public EngineParameters Engine { get; } = engine ?? throw new ArgumentNullException(nameof(engine));
        public bool Reportable { get; } = reportable;
        public ISnmpPdu Pdu() => pdu;
        public byte[] ToBytes() => Ber.EncodeSecureMessage(this, pdu);
    }

    /// <summary>A message refused by the user-based security model, with the usmStats counter a report names (RFC 3414 3.2).</summary>
    internal sealed class UsmStatsException(ObjectIdentifier counter, int messageId, OctetString userName)
        : FormatException($"SNMPv3 message {messageId} refused: {counter}.")
    {
        public static readonly ObjectIdentifier UnknownUserNames = new("1.3.6.1.6.3.15.1.1.3.0");
        public static readonly ObjectIdentifier UnknownEngineIds = new("1.3.6.1.6.3.15.1.1.4.0");
        public static readonly ObjectIdentifier WrongDigests = new("1.3.6.1.6.3.15.1.1.5.0");
        public static readonly ObjectIdentifier DecryptionErrors = new("1.3.6.1.6.3.15.1.1.6.0");

        public ObjectIdentifier Counter { get; } = counter;
        public int MessageId { get; } = messageId;
        public OctetString UserName { get; } = userName;
    }

    public static class SnmpMessageExtension
    {
        /// <summary>Sends the request to the agent and waits for the response with the same request id.</summary>
        public static ISnmpMessage GetResponse(this ISnmpMessage request, int timeout, IPEndPoint receiver)
        {
            using var source = new CancellationTokenSource(timeout);
            try
            {
                return request.GetResponseAsync(receiver, source.Token).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException) when (source.IsCancellationRequested)
            {
                // The library throws its own Lextm.SharpSnmpLib.Messaging.TimeoutException here.
                // No such type is declared in this stub, so the name resolves to
                // System.TimeoutException, and a catch of the library type will not see it.
                throw new TimeoutException($"The SNMP agent at {receiver} did not answer within {timeout} ms.");
            }
        }

        /// <summary>Sends the request to the agent and waits (until cancelled) for the matching response.</summary>
        public static async Task<ISnmpMessage> GetResponseAsync(this ISnmpMessage request, IPEndPoint receiver, CancellationToken token = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(receiver);
            using var udp = new UdpClient(receiver.AddressFamily);
            await udp.SendAsync(request.ToBytes(), receiver, token).ConfigureAwait(false);
            var requestId = request.Pdu().RequestId.ToInt32();
            var secure = request as SecureMessage;
            while (true)
            {
                var datagram = await udp.ReceiveAsync(token).ConfigureAwait(false);
                if (secure is not null)
                {
                    SecureMessage answer;
                    try
                    {
                        answer = Ber.DecodeSecureMessage(datagram.Buffer, null, _ => secure.User);
                    }
                    catch (FormatException)
                    {
                        continue; // not an SNMPv3 message, or one whose digest does not verify: discarded
                    }

                    // A response matches the request's message id and comes at its security level;
                    // a report may come at a lower level (RFC 3412 7.2).
                    if (answer.MessageId == secure.MessageId
                        && (answer.Pdu().TypeCode == SnmpType.ReportPdu
                            || (answer.User.Authenticates == secure.User.Authenticates && answer.User.Encrypts == secure.User.Encrypts)))
                    {
                        return answer;
                    }

                    continue;
                }

                ResponseMessage response;
                try
                {
                    response = Ber.DecodeMessage(datagram.Buffer);
                }
                catch (FormatException)
                {
                    continue; // not an SNMP message: keep waiting for the answer
                }

                // Datagrams that fail to parse, carry another request id, or hold any PDU type are
                // treated alike: they are skipped and the wait goes on until the token fires. The
                // library reads a single reply and throws an OperationException for a wrong
                // sequence number or for a PDU that is neither a response nor a report.
                if (response.RequestId == requestId)
                {
                    return response;
                }
            }
        }
    }

    /// <summary>The BER subset SNMP messages use.</summary>
    internal static class Ber
    {
        private const int MaximumMessageSize = 65507;
        private const int UserSecurityModel = 3;

        public static byte[] EncodeMessage(VersionCode version, OctetString community, SnmpPdu pdu) =>
            Tlv(0x30, [.. Encode(new Integer32((int)version)), .. Encode(community), .. EncodePdu(pdu)]);

        private static byte[] EncodePdu(ISnmpPdu pdu)
        {
            var bindings = new List<byte>();
            foreach (var variable in pdu.Variables)
            {
                bindings.AddRange(Tlv(0x30, [.. Encode(variable.Id), .. Encode(variable.Data)]));
            }

            return Tlv((byte)pdu.TypeCode,
            [
                .. Encode(pdu.RequestId), .. Encode(pdu.ErrorStatus), .. Encode(pdu.ErrorIndex),
                .. Tlv(0x30, [.. bindings]),
            ]);
        }

        /// <summary>
        /// An SNMPv3 message: the scoped PDU encrypted when the user encrypts, then the whole message
        /// signed with the authentication parameters zeroed and the digest put in their place (RFC 3414 6.3.1).
        /// </summary>
        public static byte[] EncodeSecureMessage(SecureMessage message, ISnmpPdu pdu)
        {
            var user = message.User;
            var engine = message.Engine;
            byte[] data = Tlv(0x30, [.. Encode(engine.EngineId), .. Encode(new OctetString([])), .. EncodePdu(pdu)]);
            byte[] salt = [];
            if (user.Encrypts)
            {
                data = Encode(new OctetString(user.Privacy.Encrypt(user.PrivacyKey!, engine.Boots, engine.Time, data, out salt)));
            }

            var flags = (byte)((user.Authenticates ? 1 : 0) | (user.Encrypts ? 2 : 0) | (message.Reportable ? 4 : 0));
            byte[] header = Tlv(0x30,
            [
                .. Encode(new Integer32(message.MessageId)), .. Encode(new Integer32(MaximumMessageSize)),
                .. Encode(new OctetString([flags])), .. Encode(new Integer32(UserSecurityModel)),
            ]);
            byte[] Whole(byte[] digest) => Tlv(0x30,
            [
                .. Encode(new Integer32((int)VersionCode.V3)), .. header,
                .. Tlv(0x04, Tlv(0x30,
                [
                    .. Encode(engine.EngineId), .. Encode(new Integer32(engine.Boots)), .. Encode(new Integer32(engine.Time)),
                    .. Encode(user.Name), .. Encode(new OctetString(digest)), .. Encode(new OctetString(salt)),
                ])),
                .. data,
            ]);
            var unsigned = Whole(new byte[user.Authentication.DigestLength]);
            return user.Authenticates ? Whole(user.Authentication.Sign(user.AuthenticationKey!, unsigned)) : unsigned;
        }

        /// <summary>
        /// Reads an SNMPv3 message: the user its security parameters name, its digest checked and
        /// its scoped PDU decrypted as its flags say. An agent (the authoritative engine) passes its
        /// own engine id, which the message must name. A message the security model refuses throws
        /// <see cref="UsmStatsException"/> (RFC 3414 3.2).
        /// </summary>
        public static SecureMessage DecodeSecureMessage(byte[] bytes, OctetString? localEngineId, Func<OctetString, UsmUser?> userOf)
        {
            var message = new Reader(bytes).Enter(0x30);
            if (((Integer32)message.Data()).ToInt32() != (int)VersionCode.V3)
            {
                throw new FormatException("Not an SNMPv3 message.");
            }

            var header = message.Enter(0x30);
            var messageId = ((Integer32)header.Data()).ToInt32();
            header.Data();
            var flags = ((OctetString)header.Data()).GetRaw();
            if (flags.Length != 1 || ((Integer32)header.Data()).ToInt32() != UserSecurityModel)
            {
                throw new FormatException("Not a message of the user-based security model.");
            }

            var parameters = message.Enter(0x04).Enter(0x30);
            var engine = new EngineParameters((OctetString)parameters.Data(),
                ((Integer32)parameters.Data()).ToInt32(), ((Integer32)parameters.Data()).ToInt32());
            var name = (OctetString)parameters.Data();
            var (digestAt, digestLength) = parameters.Raw(0x04);
            var salt = ((OctetString)parameters.Data()).GetRaw();
            bool authenticated = (flags[0] & 1) != 0, encrypted = (flags[0] & 2) != 0;
            if (localEngineId is not null && !engine.EngineId.GetRaw().AsSpan().SequenceEqual(localEngineId.GetRaw()))
            {
                throw new UsmStatsException(UsmStatsException.UnknownEngineIds, messageId, name);
            }

            var user = (userOf(name) ?? throw new UsmStatsException(UsmStatsException.UnknownUserNames, messageId, name))
                .AtLevel(authenticated, encrypted);
            if (authenticated)
            {
                var unsigned = (byte[])bytes.Clone();
                Array.Clear(unsigned, digestAt, digestLength);
                if (user.AuthenticationKey is null || digestLength != user.Authentication.DigestLength
                    || !CryptographicOperations.FixedTimeEquals(user.Authentication.Sign(user.AuthenticationKey, unsigned), bytes.AsSpan(digestAt, digestLength)))
                {
                    throw new UsmStatsException(UsmStatsException.WrongDigests, messageId, name);
                }
            }

            Reader scoped;
            if (encrypted)
            {
                try
                {
                    var cipher = ((OctetString)message.Data()).GetRaw();
                    scoped = new Reader(user.Privacy.Decrypt(user.PrivacyKey ?? [], engine.Boots, engine.Time, salt, cipher)).Enter(0x30);
                }
                catch (Exception exception) when (exception is CryptographicException or FormatException or InvalidCastException or ArgumentException)
                {
                    throw new UsmStatsException(UsmStatsException.DecryptionErrors, messageId, name);
                }
            }
            else
            {
                scoped = message.Enter(0x30);
            }

            scoped.Data();
            scoped.Data();
            return new SecureMessage(messageId, user, engine, DecodePdu(scoped), (flags[0] & 4) != 0);
        }

        public static byte[] Encode(ISnmpData data) => data switch
        {
            Integer32 v => Tlv(0x02, Signed(v.ToInt32())),
            OctetString v => Tlv(0x04, v.GetRaw()),
            Null => Tlv(0x05, []),
            ObjectIdentifier v => Tlv(0x06, Oid(v.ToNumerical())),
            IP v => Tlv(0x40, v.GetRaw()),
            Counter32 v => Tlv(0x41, Unsigned(v.ToUInt32())),
            Gauge32 v => Tlv(0x42, Unsigned(v.ToUInt32())),
            TimeTicks v => Tlv(0x43, Unsigned(v.ToUInt32())),
            Counter64 v => Tlv(0x46, Unsigned(v.ToUInt64())),
            _ => Tlv((byte)data.TypeCode, []),
        };

        public static ResponseMessage DecodeMessage(byte[] bytes)
        {
            var reader = new Reader(bytes);
            var message = reader.Enter(0x30);
            var version = (VersionCode)((Integer32)message.Data()).ToInt32();
            var community = (OctetString)message.Data();
            var pdu = DecodePdu(message);
            if (version == VersionCode.V3)
            {
                throw new FormatException("An SNMPv3 message is not understood here.");
            }

            return new ResponseMessage(version, community, pdu);
        }

        private static SnmpPdu DecodePdu(Reader message)
        {
            var pduType = message.PeekTag();
            var pdu = message.Enter(pduType);
            var requestId = ((Integer32)pdu.Data()).ToInt32();
            var errorStatus = ((Integer32)pdu.Data()).ToInt32();
            var errorIndex = ((Integer32)pdu.Data()).ToInt32();
            var list = pdu.Enter(0x30);
            var variables = new List<Variable>();
            while (!list.End)
            {
                var binding = list.Enter(0x30);
                variables.Add(new Variable((ObjectIdentifier)binding.Data(), binding.Data()));
            }

            return new SnmpPdu((SnmpType)pduType, requestId, errorStatus, errorIndex, variables);
        }

        private static byte[] Tlv(byte tag, byte[] content)
        {
            var length = content.Length;
            byte[] header = length < 0x80 ? [tag, (byte)length]
                : length < 0x100 ? [tag, 0x81, (byte)length]
                : [tag, 0x82, (byte)(length >> 8), (byte)length];
            return [.. header, .. content];
        }

        private static byte[] Signed(long value)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)value);
                value >>= 8;
            }
            while (!(value == 0 && (bytes[0] & 0x80) == 0) && !(value == -1 && (bytes[0] & 0x80) != 0));
            return [.. bytes];
        }

        private static byte[] Unsigned(ulong value)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)value);
                value >>= 8;
            }
            while (value != 0);
            if ((bytes[0] & 0x80) != 0)
            {
                bytes.Insert(0, 0);
            }

            return [.. bytes];
        }

        private static byte[] Oid(uint[] arcs)
        {
            var bytes = new List<byte> { (byte)((arcs[0] * 40) + arcs[1]) };
            foreach (var arc in arcs.Skip(2))
            {
                var chunk = new List<byte> { (byte)(arc & 0x7F) };
                for (var rest = arc >> 7; rest != 0; rest >>= 7)
                {
                    chunk.Insert(0, (byte)((rest & 0x7F) | 0x80));
                }

                bytes.AddRange(chunk);
            }

            return [.. bytes];
        }

        private sealed class Reader(byte[] bytes, int start = 0, int end = -1)
        {
            private int _position = start;
            private readonly int _end = end < 0 ? bytes.Length : end;

            public bool End => _position >= _end;

            public byte PeekTag() => !End ? bytes[_position] : throw new FormatException("Truncated SNMP message.");

            public Reader Enter(byte tag)
            {
                var (content, length) = Header(tag);
                _position = content + length;
                return new Reader(bytes, content, content + length);
            }

            /// <summary>Where the content of the next value (of the given tag) stands in the message; skips it.</summary>
            public (int Content, int Length) Raw(byte tag)
            {
                var (content, length) = Header(tag);
                _position = content + length;
                return (content, length);
            }

            public ISnmpData Data()
            {
                var tag = PeekTag();
                var (content, length) = Header(tag);
                var value = bytes.AsSpan(content, length);
                _position = content + length;
                // Any tag not in this table, Opaque (0x44) among them, makes the whole message
                // fail to decode. GetResponseAsync then drops that message as if it were not SNMP,
                // whereas the library decodes such values.
                return tag switch
                {
                    0x02 => new Integer32((int)ReadSigned(value)),
                    0x04 => new OctetString(value.ToArray()),
                    0x05 => new Null(),
                    0x06 => new ObjectIdentifier(ReadOid(value)),
                    0x40 => new IP(value.ToArray()),
                    0x41 => new Counter32((uint)ReadUnsigned(value)),
                    0x42 => new Gauge32((uint)ReadUnsigned(value)),
                    0x43 => new TimeTicks((uint)ReadUnsigned(value)),
                    0x46 => new Counter64(ReadUnsigned(value)),
                    0x80 => new NoSuchObject(),
                    0x81 => new NoSuchInstance(),
                    0x82 => new EndOfMibView(),
                    _ => throw new FormatException($"SNMP type 0x{tag:X2} is not understood here."),
                };
            }

            private (int Content, int Length) Header(byte tag)
            {
                if (PeekTag() != tag || _position + 2 > _end)
                {
                    throw new FormatException($"Expected BER tag 0x{tag:X2}.");
                }

                var position = _position + 1;
                int length = bytes[position++];
                if (length >= 0x80)
                {
                    var count = length & 0x7F;
                    length = 0;
                    for (var i = 0; i < count; i++)
                    {
                        length = (length << 8) | bytes[position++];
                    }
                }

                if (position + length > _end)
                {
                    throw new FormatException("Truncated SNMP message.");
                }

                return (position, length);
            }

            private static long ReadSigned(ReadOnlySpan<byte> value)
            {
                long result = value.Length > 0 && (value[0] & 0x80) != 0 ? -1 : 0;
                foreach (var b in value)
                {
                    result = (result << 8) | b;
                }

                return result;
            }

            private static ulong ReadUnsigned(ReadOnlySpan<byte> value)
            {
                ulong result = 0;
                foreach (var b in value)
                {
                    result = (result << 8) | b;
                }

                return result;
            }

            private static uint[] ReadOid(ReadOnlySpan<byte> value)
            {
                if (value.Length == 0)
                {
                    throw new FormatException("Empty object identifier.");
                }

                var first = Math.Min(value[0] / 40, 2);
                var arcs = new List<uint> { (uint)first, (uint)(value[0] - (first * 40)) };
                uint arc = 0;
                foreach (var b in value[1..])
                {
                    arc = (arc << 7) | (uint)(b & 0x7F);
                    if ((b & 0x80) == 0)
                    {
                        arcs.Add(arc);
                        arc = 0;
                    }
                }

                return [.. arcs];
            }
        }
    }
}
