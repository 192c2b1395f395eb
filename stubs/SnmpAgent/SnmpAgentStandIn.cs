// Stand-in for an SNMP agent (a UPS, a PDU, a switch): answers Get, GetNext, GetBulk and Set
// requests of SNMP v1/v2c over UDP on 127.0.0.1, from a table of object instances held in memory.
// A request with another community gets no answer, as a real agent does. Given an engine id and a
// user (its keys localized to that engine, as an agent holds them), it answers SNMPv3 too: engine
// discovery, and the usmStats report for an unknown user, a wrong digest or a failed decryption.
using System.Net;
using System.Net.Sockets;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;

namespace SnmpAgent;

public sealed class SnmpAgentStandIn : IAsyncDisposable
{
    private const int NotWritable = 17;
    private const int WrongType = 7;

    private readonly UdpClient _socket = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly string _community;
    private readonly SortedDictionary<ObjectIdentifier, ISnmpData> _objects = new();
    private readonly HashSet<ObjectIdentifier> _writable = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _serving;
    private readonly OctetString? _engineId;
    private readonly UsmUser? _user;
    private readonly System.Diagnostics.Stopwatch _engineTime = System.Diagnostics.Stopwatch.StartNew();

    public SnmpAgentStandIn(string community, IReadOnlyDictionary<string, ISnmpData> objects, IEnumerable<string>? writable = null,
        OctetString? engineId = null, UsmUser? user = null)
    {
        _community = community;
        _engineId = engineId;
        _user = user;
        foreach (var (oid, data) in objects)
        {
            _objects[new ObjectIdentifier(oid)] = data;
        }
        foreach (var oid in writable ?? [])
        {
            _writable.Add(new ObjectIdentifier(oid));
        }
        _serving = Task.Run(ServeAsync);
    }

    public int Port => ((IPEndPoint)_socket.Client.LocalEndPoint!).Port;

    /// <summary>The value the agent now holds at the OID.</summary>
    public ISnmpData? ValueAt(string oid)
    {
        lock (_objects)
        {
            return _objects.TryGetValue(new ObjectIdentifier(oid), out var data) ? data : null;
        }
    }

    private async Task ServeAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult datagram;
            try
            {
                datagram = await _socket.ReceiveAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }

            ResponseMessage request;
            try
            {
                request = Ber.DecodeMessage(datagram.Buffer);
            }
            catch (FormatException)
            {
                var secure = _user is null ? null : AnswerSecure(datagram.Buffer);
                if (secure is not null)
                {
                    await _socket.SendAsync(secure, datagram.RemoteEndPoint).ConfigureAwait(false);
                }
                continue;
            }
            if (request.Community.ToString() != _community)
            {
                continue;
            }

            var pdu = request.Pdu();
            SnmpPdu answer;
            lock (_objects)
            {
                answer = Answer(pdu);
            }
            var bytes = Ber.EncodeMessage(request.Version, request.Community, answer);
            await _socket.SendAsync(bytes, datagram.RemoteEndPoint).ConfigureAwait(false);
        }
    }

    /// <summary>An SNMPv3 request answered at its own security level, or refused with its usmStats report.</summary>
    private byte[]? AnswerSecure(byte[] datagram)
    {
        // Boots are fixed at 1, where a real agent increments snmpEngineBoots each time it
        // restarts.
        var engine = new EngineParameters(_engineId!, 1, (int)_engineTime.Elapsed.TotalSeconds);
        SecureMessage request;
        try
        {
            request = Ber.DecodeSecureMessage(datagram, _engineId, name => name.ToString() == _user!.Name.ToString() ? _user : null);
        }
        catch (UsmStatsException refused)
        {
            // The usmStats counter is always reported as 1, where a real agent reports how many
            // such requests it has counted so far.
            var report = new SnmpPdu(SnmpType.ReportPdu, 0, 0, 0, [new Variable(refused.Counter, new Counter32(1))]);
            var nobody = new UsmUser(refused.UserName, AuthenticationProvider.None, null, PrivacyProvider.None, null);
            return new SecureMessage(refused.MessageId, nobody, engine, report, false).ToBytes();
        }
        catch (FormatException)
        {
            return null;
        }

        SnmpPdu answer;
        lock (_objects)
        {
            answer = Answer(request.Pdu());
        }
        return new SecureMessage(request.MessageId, request.User, engine, answer, false).ToBytes();
    }

    private SnmpPdu Answer(ISnmpPdu pdu)
    {
        var id = pdu.RequestId.ToInt32();
        var variables = new List<Variable>();
        switch (pdu.TypeCode)
        {
            case SnmpType.GetRequestPdu:
                foreach (var variable in pdu.Variables)
                {
                    // A missing instance gives a noSuchObject value whatever the version, where a
                    // real SNMPv1 agent answers with the noSuchName error status instead.
                    variables.Add(new Variable(variable.Id, _objects.TryGetValue(variable.Id, out var data) ? data : new NoSuchObject()));
                }
                break;
            case SnmpType.GetNextRequestPdu:
                foreach (var variable in pdu.Variables)
                {
                    variables.Add(Next(variable.Id));
                }
                break;
            case SnmpType.GetBulkRequestPdu:
                // Error index carries max-repetitions in a GetBulk request.
                var current = pdu.Variables[0].Id;
                // Only the first variable is walked, and non-repeaters, carried in the error
                // status, is ignored; a real agent answers the first non-repeaters variables once
                // each and repeats the rest.
                for (var i = 0; i < pdu.ErrorIndex.ToInt32(); i++)
                {
                    var next = Next(current);
                    variables.Add(next);
                    if (next.Data is EndOfMibView)
                    {
                        break;
                    }
                    current = next.Id;
                }
                break;
            case SnmpType.SetRequestPdu:
                for (var i = 0; i < pdu.Variables.Count; i++)
                {
                    var variable = pdu.Variables[i];
                    if (!_writable.Contains(variable.Id) || !_objects.TryGetValue(variable.Id, out var held))
                    {
                        return new SnmpPdu(SnmpType.ResponsePdu, id, NotWritable, i + 1, pdu.Variables);
                    }
                    if (held.TypeCode != variable.Data.TypeCode)
                    {
                        return new SnmpPdu(SnmpType.ResponsePdu, id, WrongType, i + 1, pdu.Variables);
                    }
                }
                foreach (var variable in pdu.Variables)
                {
                    _objects[variable.Id] = variable.Data;
                }
                variables.AddRange(pdu.Variables);
                break;
        }
        return new SnmpPdu(SnmpType.ResponsePdu, id, 0, 0, variables);
    }

    private Variable Next(ObjectIdentifier after)
    {
        foreach (var (oid, data) in _objects)
        {
            if (oid.CompareTo(after) > 0)
            {
                return new Variable(oid, data);
            }
        }
        return new Variable(after, new EndOfMibView());
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _socket.Dispose();
        try
        {
            await _serving.ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
