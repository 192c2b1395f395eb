// Stand-in for a Matter device already commissioned into the station's Fabric (a sensor or a light on
// the IP network): a UDP peer on 127.0.0.1 that answers with the driver's own message layer. As the
// CASE responder it checks Sigma1's destination id against its Fabric, answers Sigma2 with its
// operational certificate and signature, checks Sigma3 and confirms the session with a status report;
// over the secure session it answers Read Requests with a Report Data and Write Requests with a
// Write Response, from the attribute table it holds, and the On/Off cluster's Off, On and Toggle
// commands (0, 1, 2) with a status in the Invoke Response. Every reliable message is acknowledged on its reply.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Matter.Core;

namespace MatterNode;

public sealed class MatterNodeStandIn : IAsyncDisposable
{
    private const byte InteractionModel = 1;
    private readonly UdpClient _socket = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly Dictionary<(ushort, uint, uint), object> _attributes = new();
    private readonly ulong _nodeId;
    private readonly ulong _fabricId;
    private readonly ECDsa _operationalKey;
    private readonly byte[] _noc;
    private readonly byte[] _rootPublicKey;
    private readonly byte[] _ipk;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _serving;
    private readonly Peer _peer;
    private readonly UnsecureSession _unsecured;
    private readonly HashSet<(ushort, uint)> _received = new();
    private SecureSession? _secure;
    private Handshake? _handshake;

    /// <param name="nodeId">The node's operational id.</param>
    /// <param name="fabricId">The Fabric it was commissioned into.</param>
    /// <param name="operationalKey">The key of its operational certificate.</param>
    /// <param name="noc">Its operational certificate in the Matter TLV form.</param>
    /// <param name="rootPublicKey">The Fabric's root public key, uncompressed.</param>
    /// <param name="ipk">The Fabric's operational identity protection key.</param>
    public MatterNodeStandIn(ulong nodeId, ulong fabricId, ECDsa operationalKey, byte[] noc, byte[] rootPublicKey, byte[] ipk)
    {
        _nodeId = nodeId;
        _fabricId = fabricId;
        _operationalKey = operationalKey;
        _noc = noc;
        _rootPublicKey = rootPublicKey;
        _ipk = ipk;
        _peer = new Peer(_socket);
        _unsecured = new UnsecureSession(_peer);
        _serving = Task.Run(ServeAsync);
    }

    public int Port => ((IPEndPoint)_socket.Client.LocalEndPoint!).Port;

    /// <summary>How many sessions a controller established.</summary>
    public int SessionsEstablished { get; private set; }

    public void Set(ushort endpoint, uint cluster, uint attribute, object value)
    {
        lock (_attributes) _attributes[(endpoint, cluster, attribute)] = value;
    }

    public object? Get(ushort endpoint, uint cluster, uint attribute)
    {
        lock (_attributes) return _attributes.TryGetValue((endpoint, cluster, attribute), out var value) ? value : null;
    }

    private async Task ServeAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try
            {
                received = await _socket.ReceiveAsync(_stop.Token);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }

            _peer.Remote = received.RemoteEndPoint;
            try
            {
                await AnswerAsync(received.Buffer);
            }
            catch (Exception exception) when (exception is FormatException or CryptographicException or InvalidOperationException)
            {
                // A message this node cannot read gets no answer, as on a device.
            }
        }
    }

    private async Task AnswerAsync(byte[] datagram)
    {
        var header = MessageFrame.Deserialize(datagram, false);
        ISession session = header.SessionID == 0 ? _unsecured : _secure ?? throw new InvalidOperationException("No session.");
        // Only the newest CASE session is kept, and a message on an earlier session's id is
        // dropped unanswered, whereas a Matter device holds several sessions at once and answers
        // on each.
        if (header.SessionID != 0 && header.SessionID != _secure!.SessionId)
        {
            return;
        }

        var message = session.Decode(datagram);
        var payload = message.MessagePayload;
        // A retransmitted message (a counter its session already brought) is dropped, as a device drops duplicates.
        if (!_received.Add((header.SessionID, message.MessageCounter)))
        {
            // A device still acknowledges a duplicate that asked for reliability, and it tracks
            // counters in a sliding window. Here a duplicate gets neither an answer nor an
            // acknowledgement, and every counter stays in _received for good.
            return;
        }

        // Standalone acknowledgements are dropped without being matched to anything. This stub
        // keeps no unacknowledged replies and never retransmits one, unlike a device, which
        // resends a reliable message until it is acknowledged or its retries run out.
        if (payload.ProtocolId == 0 && payload.OpCode == ProtocolOpCode.Acknowledgement)
        {
            return;
        }

        var request = payload.ApplicationPayload.Serialize();
        (ProtocolOpCode OpCode, ushort Protocol, byte[] Payload)? answer = (payload.ProtocolId, payload.OpCode) switch
        {
            (0, ProtocolOpCode.CASESigma1) => Sigma2(request),
            (0, ProtocolOpCode.CASESigma3) => Sigma3(request),
            (InteractionModel, ProtocolOpCode.ReadRequest) => (ProtocolOpCode.ReportData, InteractionModel, Report(request)),
            (InteractionModel, ProtocolOpCode.WriteRequest) => (ProtocolOpCode.WriteResponse, InteractionModel, Write(request)),
            (InteractionModel, ProtocolOpCode.InvokeRequest) => (ProtocolOpCode.InvokeResponse, InteractionModel, Invoke(request)),
            _ => null,
        };
        if (answer is not { } reply)
        {
            return;
        }

        // The acknowledgement rides only on the reply. A device sends a standalone acknowledgement
        // when no reply is ready in time, which never happens here, and a request that gets no
        // answer (the default arm) is never acknowledged.
        var flags = ExchangeFlags.Reliability
            | (payload.ExchangeFlags.HasFlag(ExchangeFlags.Reliability) ? ExchangeFlags.Acknowledgement : 0);
        var frame = new MessageFrame(MessageFlags.Version1, session.PeerSessionId, SecurityFlags.UnicastSession,
            session.MessageCounter++, 0, 0, 0,
            new MessagePayload(flags, reply.OpCode, payload.ExchangeId, reply.Protocol, message.MessageCounter, 0, new MatterTLV(reply.Payload)));
        await session.SendAsync(session.Encode(frame));

        // The session keys take effect once Sigma3's status report is on its way.
        if (_handshake is { Keys: { } keys } handshake && reply.OpCode == ProtocolOpCode.StatusReport)
        {
            _secure = new SecureSession(_peer, handshake.ResponderSessionId, handshake.InitiatorSessionId, keys.R2I, keys.I2R)
            {
                SourceNodeId = _nodeId,
                DestinationNodeId = handshake.InitiatorNodeId,
            };
            _handshake = null;
            SessionsEstablished++;
        }
    }

    private (ProtocolOpCode, ushort, byte[])? Sigma2(byte[] sigma1)
    {
        var tlv = new MatterTLV(sigma1);
        tlv.OpenStructure();
        var initiatorRandom = tlv.GetOctetString(1);
        var initiatorSessionId = (ushort)tlv.GetUnsignedInt(2);
        var destinationId = tlv.GetOctetString(3);
        var initiatorKey = tlv.GetOctetString(4);

        var expected = new byte[initiatorRandom.Length + _rootPublicKey.Length + 16];
        initiatorRandom.CopyTo(expected, 0);
        _rootPublicKey.CopyTo(expected, initiatorRandom.Length);
        BinaryPrimitives.WriteUInt64LittleEndian(expected.AsSpan(initiatorRandom.Length + _rootPublicKey.Length), _fabricId);
        BinaryPrimitives.WriteUInt64LittleEndian(expected.AsSpan(initiatorRandom.Length + _rootPublicKey.Length + 8), _nodeId);
        if (!HMACSHA256.HashData(_ipk, expected).AsSpan().SequenceEqual(destinationId))
        {
            // NoSharedTrustRoots: this node is not the one Sigma1 looks for.
            return (ProtocolOpCode.StatusReport, 0, StatusReport(1, 1));
        }

        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var point = ephemeral.ExportParameters(false).Q;
        byte[] responderKey = [0x04, .. point.X!, .. point.Y!];
        using var initiator = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = initiatorKey[1..33], Y = initiatorKey[33..65] },
        });
        var shared = ephemeral.DeriveRawSecretAgreement(initiator.PublicKey);
        var responderRandom = RandomNumberGenerator.GetBytes(32);
        var responderSessionId = (ushort)RandomNumberGenerator.GetInt32(1, 65536);

        var signature = _operationalKey.SignData(Signed(_noc, responderKey, initiatorKey), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // The encrypted data carries only the certificate and the signature, with no resumption
        // id, which a device's Sigma2 includes. Sigma1's resumption fields are never read, so
        // every handshake is a full one.
        var tbe = new MatterTLV().AddStructure().AddOctetString(1, _noc).AddOctetString(3, signature).EndContainer().Serialize();
        var key = Derive(shared, [.. _ipk, .. responderRandom, .. responderKey, .. SHA256.HashData(sigma1)], "Sigma2"u8, 16);
        var encrypted = new byte[tbe.Length + 16];
        using (var ccm = new AesCcm(key))
        {
            ccm.Encrypt("NCASE_Sigma2N"u8, tbe, encrypted.AsSpan(0, tbe.Length), encrypted.AsSpan(tbe.Length));
        }

        var sigma2 = new MatterTLV().AddStructure()
            .AddOctetString(1, responderRandom)
            .AddUInt16(2, responderSessionId)
            .AddOctetString(3, responderKey)
            .AddOctetString(4, encrypted)
            .EndContainer().Serialize();
        _handshake = new Handshake(shared, sigma1, sigma2, initiatorKey, responderKey, initiatorSessionId, responderSessionId);
        return (ProtocolOpCode.CASESigma2, 0, sigma2);
    }

    private (ProtocolOpCode, ushort, byte[])? Sigma3(byte[] sigma3)
    {
        if (_handshake is not { } handshake)
        {
            return (ProtocolOpCode.StatusReport, 0, StatusReport(1, 2));
        }

        var tlv = new MatterTLV(sigma3);
        tlv.OpenStructure();
        var encrypted = tlv.GetOctetString(1);
        var key = Derive(handshake.Shared, [.. _ipk, .. SHA256.HashData([.. handshake.Sigma1, .. handshake.Sigma2])], "Sigma3"u8, 16);
        var tbe = new byte[encrypted.Length - 16];
        using (var ccm = new AesCcm(key))
        {
            ccm.Decrypt("NCASE_Sigma3N"u8, encrypted.AsSpan(0, tbe.Length), encrypted.AsSpan(tbe.Length), tbe);
        }

        var inner = new MatterTLV(tbe);
        inner.OpenStructure();
        var initiatorNoc = inner.GetOctetString(1);
        var signature = inner.GetOctetString(3);
        // Only the signature is checked, with the key taken from Sigma3's own certificate. Unlike
        // a device, this stub does not validate that certificate against the Fabric's root
        // (_rootPublicKey serves only the destination id) and never reads an intermediate
        // certificate.
        var (publicKey, initiatorNodeId) = Subject(initiatorNoc);
        using var verifier = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = publicKey[1..33], Y = publicKey[33..65] },
        });
        if (!verifier.VerifyData(Signed(initiatorNoc, handshake.InitiatorKey, handshake.ResponderKey), signature,
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        {
            // InvalidParameter: Sigma3's signature does not verify.
            _handshake = null;
            return (ProtocolOpCode.StatusReport, 0, StatusReport(1, 2));
        }

        var keys = Derive(handshake.Shared,
            [.. _ipk, .. SHA256.HashData([.. handshake.Sigma1, .. handshake.Sigma2, .. sigma3])], "SessionKeys"u8, 48);
        _handshake = handshake with { Keys = (keys[..16], keys[16..32]), InitiatorNodeId = initiatorNodeId };
        return (ProtocolOpCode.StatusReport, 0, StatusReport(0, 0));
    }

    /// <summary>A Report Data answering every path of the Read Request, with the value or status UnsupportedAttribute (0x86).</summary>
    private byte[] Report(byte[] readRequest)
    {
        var report = new MatterTLV().AddStructure().AddArray(1);
        foreach (var (endpoint, cluster, attribute) in Paths(readRequest, 0))
        {
            var value = Get(endpoint, cluster, attribute);
            report.AddStructure();
            if (value is null)
            {
                // Every missing path gets UnsupportedAttribute here, where a device answers a
                // missing endpoint or cluster with statuses of their own.
                report.AddStructure(0);
                AddPath(report, 0, endpoint, cluster, attribute);
                report.AddStructure(1).AddUInt8(0, 0x86).EndContainer();
                report.EndContainer();
            }
            else
            {
                // DataVersion is always 1 here, whereas a device's data version changes when its
                // cluster's attributes change.
                report.AddStructure(1).AddUInt32(0, 1);
                AddPath(report, 1, endpoint, cluster, attribute);
                AddValue(report, 2, value);
                report.EndContainer();
            }

            report.EndContainer();
        }

        return report.EndContainer().AddBool(4, true).AddUInt8(255, 12).EndContainer().Serialize();
    }

    /// <summary>Stores each value of the Write Request and answers each with status Success.</summary>
    private byte[] Write(byte[] writeRequest)
    {
        var tlv = new MatterTLV(writeRequest);
        var response = new MatterTLV().AddStructure().AddArray(0);
        tlv.OpenStructure();
        while (!tlv.IsEndContainerNext())
        {
            var tag = tlv.PeekTagNumber();
            if (tag != 2)
            {
                tlv.GetObject(tag);
                continue;
            }

            tlv.OpenArray(2);
            while (!tlv.IsEndContainerNext())
            {
                tlv.OpenStructure();
                (ushort, uint, uint) path = default;
                object? value = null;
                while (!tlv.IsEndContainerNext())
                {
                    var field = tlv.PeekTagNumber();
                    if (field == 1)
                    {
                        path = Path(tlv, 1);
                    }
                    else
                    {
                        var read = tlv.GetObject(field);
                        if (field == 2) value = read;
                    }
                }

                tlv.CloseContainer();
                // Any value is stored and answered with Success, with no check of its type, access
                // or writability, which a device makes. An entry with no data (tag 2) is also
                // answered Success.
                if (value != null) Set(path.Item1, path.Item2, path.Item3, value);
                response.AddStructure();
                AddPath(response, 0, path.Item1, path.Item2, path.Item3);
                response.AddStructure(1).AddUInt8(0, 0).EndContainer();
                response.EndContainer();
            }

            tlv.CloseContainer();
        }

        return response.EndContainer().AddUInt8(255, 12).EndContainer().Serialize();
    }

    /// <summary>
    /// Runs the commands of an Invoke Request: Off, On and Toggle of the On/Off cluster (0x0006) set
    /// its OnOff attribute; any other command is answered with status UnsupportedCommand (0x81).
    /// </summary>
    private byte[] Invoke(byte[] invokeRequest)
    {
        var tlv = new MatterTLV(invokeRequest);
        var response = new MatterTLV().AddStructure().AddBool(0, false).AddArray(1);
        tlv.OpenStructure();
        while (!tlv.IsEndContainerNext())
        {
            var tag = tlv.PeekTagNumber();
            if (tag != 2)
            {
                tlv.GetObject(tag);
                continue;
            }

            tlv.OpenArray(2);
            while (!tlv.IsEndContainerNext())
            {
                tlv.OpenStructure();
                ulong endpoint = 0, cluster = 0, command = 0;
                while (!tlv.IsEndContainerNext())
                {
                    var field = tlv.PeekTagNumber();
                    if (field != 0)
                    {
                        tlv.GetObject(field);
                        continue;
                    }

                    tlv.OpenList(0);
                    while (!tlv.IsEndContainerNext())
                    {
                        var part = tlv.PeekTagNumber();
                        var value = tlv.GetObject(part) is ulong unsigned ? unsigned : 0;
                        if (part == 0) endpoint = value;
                        if (part == 1) cluster = value;
                        if (part == 2) command = value;
                    }

                    tlv.CloseContainer();
                }

                tlv.CloseContainer();
                byte status = 0;
                // The endpoint is not checked, so a command to an endpoint that was never Set
                // creates its OnOff attribute, where a device answers a missing endpoint with an
                // error status.
                if (cluster == 0x0006 && command <= 2)
                {
                    var on = command == 2 ? Get((ushort)endpoint, 0x0006, 0) is not true : command == 1;
                    Set((ushort)endpoint, 0x0006, 0, on);
                }
                else
                {
                    status = 0x81;
                }

                response.AddStructure().AddStructure(1)
                    .AddList(0).AddUInt16(0, (ushort)endpoint).AddUInt32(1, (uint)cluster).AddUInt32(2, (uint)command).EndContainer()
                    .AddStructure(1).AddUInt8(0, status).EndContainer()
                    .EndContainer().EndContainer();
            }

            tlv.CloseContainer();
        }

        return response.EndContainer().AddUInt8(255, 12).EndContainer().Serialize();
    }

    private static List<(ushort, uint, uint)> Paths(byte[] request, int tag)
    {
        var tlv = new MatterTLV(request);
        var paths = new List<(ushort, uint, uint)>();
        tlv.OpenStructure();
        while (!tlv.IsEndContainerNext())
        {
            var field = tlv.PeekTagNumber();
            if (field != tag)
            {
                tlv.GetObject(field);
                continue;
            }

            tlv.OpenArray(tag);
            while (!tlv.IsEndContainerNext())
            {
                paths.Add(Path(tlv, null));
            }

            tlv.CloseContainer();
        }

        return paths;
    }

    private static (ushort, uint, uint) Path(MatterTLV tlv, int? tag)
    {
        // A field left out of the path reads as 0 here, so a wildcard path names endpoint, cluster
        // or attribute 0 and yields a single entry, where a device expands a wildcard to every
        // matching attribute.
        ulong endpoint = 0, cluster = 0, attribute = 0;
        tlv.OpenList(tag);
        while (!tlv.IsEndContainerNext())
        {
            var field = tlv.PeekTagNumber();
            var value = tlv.GetObject(field) is ulong unsigned ? unsigned : 0;
            if (field == 2) endpoint = value;
            if (field == 3) cluster = value;
            if (field == 4) attribute = value;
        }

        tlv.CloseContainer();
        return ((ushort)endpoint, (uint)cluster, (uint)attribute);
    }

    private static void AddPath(MatterTLV tlv, int tag, ushort endpoint, uint cluster, uint attribute) =>
        tlv.AddList(tag).AddUInt16(2, endpoint).AddUInt32(3, cluster).AddUInt32(4, attribute).EndContainer();

    /// <summary>A value of the table: a scalar, a list (an array of its items) or a structure (an object[] of its fields, tagged 0, 1, ...).</summary>
    private static void AddValue(MatterTLV tlv, int? tag, object value)
    {
        switch (value)
        {
            case bool flag: tlv.AddBool(tag, flag); break;
            case long or int or short or sbyte: tlv.AddInt64(tag, Convert.ToInt64(value)); break;
            case string text: tlv.AddUTF8String(tag, text); break;
            case object[] fields:
                tlv.AddStructure(tag);
                for (var index = 0; index < fields.Length; index++) AddValue(tlv, index, fields[index]);
                tlv.EndContainer();
                break;
            case System.Collections.IEnumerable items:
                tlv.AddArray(tag);
                foreach (var item in items) AddValue(tlv, null, item);
                tlv.EndContainer();
                break;
            default: tlv.AddUInt64(tag, Convert.ToUInt64(value)); break;
        }
    }

    /// <summary>The public key (tag 9) and node id (subject tag 17) of a certificate in the Matter TLV form.</summary>
    private static (byte[] PublicKey, ulong NodeId) Subject(byte[] certificate)
    {
        var tlv = new MatterTLV(certificate);
        byte[]? key = null;
        ulong nodeId = 0;
        tlv.OpenStructure();
        while (!tlv.IsEndContainerNext())
        {
            var tag = tlv.PeekTagNumber();
            if (tag == 6)
            {
                tlv.OpenList(6);
                while (!tlv.IsEndContainerNext())
                {
                    var field = tlv.PeekTagNumber();
                    var value = tlv.GetObject(field);
                    if (field == 17 && value is ulong id) nodeId = id;
                }

                tlv.CloseContainer();
            }
            else if (tag == 9)
            {
                key = tlv.GetOctetString(9);
            }
            else
            {
                tlv.GetObject(tag);
            }
        }

        return (key ?? throw new FormatException("The certificate holds no public key."), nodeId);
    }

    private static byte[] Signed(byte[] noc, byte[] senderKey, byte[] receiverKey) =>
        new MatterTLV().AddStructure().AddOctetString(1, noc).AddOctetString(3, senderKey).AddOctetString(4, receiverKey)
            .EndContainer().Serialize();

    private static byte[] StatusReport(ushort generalCode, ushort protocolCode)
    {
        var report = new byte[8];
        BinaryPrimitives.WriteUInt16LittleEndian(report, generalCode);
        BinaryPrimitives.WriteUInt16LittleEndian(report.AsSpan(6), protocolCode);
        return report;
    }

    private static byte[] Derive(byte[] secret, byte[] salt, ReadOnlySpan<byte> info, int length)
    {
        var output = new byte[length];
        HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, output, salt, info);
        return output;
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _socket.Dispose();
        try
        {
            await _serving;
        }
        catch (Exception)
        {
            // The socket closed under the receive.
        }
    }

    private sealed record Handshake(byte[] Shared, byte[] Sigma1, byte[] Sigma2, byte[] InitiatorKey, byte[] ResponderKey,
        ushort InitiatorSessionId, ushort ResponderSessionId)
    {
        public (byte[] I2R, byte[] R2I)? Keys { get; init; }

        public ulong InitiatorNodeId { get; init; }
    }

    /// <summary>The node's side of the UDP socket: replies go to the controller that sent last.</summary>
    private sealed class Peer(UdpClient socket) : IConnection
    {
        public IPEndPoint? Remote { get; set; }

        public bool IsOpen => true;

        public void Close()
        {
        }

        public IConnection OpenConnection() => this;

        public Task<byte[]> ReadAsync(CancellationToken token) => throw new NotSupportedException("The stand-in reads its socket itself.");

        public async Task SendAsync(byte[] message) => await socket.SendAsync(message, Remote!);

        public void Dispose()
        {
        }
    }
}
