/*
 * Drives a PLC over FINS. Connecting opens a transport from the injected factory and wraps it in a
 * FinsClient. It reads the controller data once before the client is stored under _stateLock, so a
 * client whose first exchange failed is never stored. Each read or write first turns the tag's
 * address into an OmronFinsPoint and refuses bad addresses, types or text lengths locally through
 * the refusal log; only then does it send one memory-area command. On reads, silence and
 * route-fault end codes become exceptions, and on writes only silence does; any other abnormal end
 * code is recorded as a refusal of that tag.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.Common;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The Omron PLCs that answer FINS, over FINS/UDP or over Host Link on their serial port.
/// </summary>
internal sealed class OmronFinsAsset : IAsyncAsset, IAssetReadDiagnostics
{
    internal const string DriverName = "Omron FINS";

    /// <summary>
    /// Builds the transport for an endpoint; the second argument is the resolved network peer, or
    /// null on Host Link.
    /// </summary>
    private readonly Func<OmronEndpoint, IPEndPoint?, IFinsTransport> _transportFactory;
    /// <summary>
    /// The open client, or null; read and replaced only under _stateLock.
    /// </summary>
    private FinsClient _client;
    /// <summary>
    /// Keeps why each tag was refused, so ExplainMissingValue can report it after a read returned
    /// nothing.
    /// </summary>
    private readonly RefusedTagAddressLog _refusedAddresses = new(DriverName);
    /// <summary>
    /// Longest text a point may span on the current transport, reset from the endpoint's transport
    /// on every open; 1998 equals the cap OmronFinsPoint.Read applies to any length.
    /// </summary>
    private int _maxStringCharacters = 1998;
    private readonly object _stateLock = new();

    internal OmronFinsAsset(Func<OmronEndpoint, IPEndPoint?, IFinsTransport> transportFactory)
    {
        _transportFactory = transportFactory ?? throw new ArgumentNullException(nameof(transportFactory));
    }

    public bool IsConnected
    {
        get
        {
            lock (_stateLock)
            {
                // True only while a client is stored and reports itself open; false after
                // Disconnect or a failed connect.
                return _client is { IsOpen: true };
            }
        }
    }

    /// <summary>Opens the Omron controller at <paramref name="ipAddress"/> and <paramref name="port"/>.</summary>
    public Task ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken)
        => ConnectAsync(OmronEndpoint.Parse(OmronEndpoint.Fins(
            ipAddress,
            port,
            FinsTransport.Udp,
            0,
            0,
            0,
            0,
            2000)), cancellationToken);

    /// <summary>
    /// Logs the model the controller reports, or the described end code when the controller data
    /// read came back abnormal. Failures other than the caller's cancellation are logged and
    /// swallowed after disconnecting, so the caller sees them only through IsConnected.
    /// </summary>
    internal async Task ConnectAsync(OmronEndpoint endpoint, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        try
        {
            var controller = await OpenAsync(endpoint, cancellationToken).ConfigureAwait(false);
            var model = controller.EndCode.IsNormal ? ModelOf(controller.Data) : controller.EndCode.Describe();
            if (endpoint.Transport == FinsTransport.HostLink)
            {
                AppLog.For(LogSource.Connector).Information(
                    "Connected to the Omron PLC at Host Link unit {Unit} on {SerialPort} over FINS: {Model}",
                    endpoint.HostLinkUnit,
                    endpoint.SerialPort,
                    model);
                // Host Link connections log the unit and serial port in place of the FINS node
                // header.
                return;
            }

            // OpenAsync has stored the client by now, so Client does not throw here.
            var header = Client.Header;
            AppLog.For(LogSource.Connector).Information(
                "Connected to the Omron PLC at {Endpoint} over FINS/{Transport}, PLC node {Node}, station node {SourceNode}: {Model}",
                endpoint.Host,
                endpoint.Transport,
                header.DestinationNode,
                header.SourceNode,
                model);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation of this token is rethrown; an OperationCanceledException from
            // elsewhere falls to the general handler and is logged.
            Disconnect();
            throw;
        }
        catch (Exception exception)
        {
            Disconnect();
            AppLog.For(LogSource.Connector).Error(
                exception,
                "Connecting to the Omron PLC at {Endpoint} over FINS failed: {Reason:l}",
                endpoint.Transport == FinsTransport.HostLink
                    ? $"Host Link unit {endpoint.HostLinkUnit} on {endpoint.SerialPort}"
                    : endpoint.Host,
                DriverFailureReason.Of(exception));
        }
    }

    /// <summary>
    /// Opens <paramref name="endpoint"/> and reads the controller data. Null when nothing of FINS
    /// answered there, or there is no route through to it.
    /// </summary>
    internal async Task<FinsResponse> ProbeAsync(OmronEndpoint endpoint, CancellationToken cancellationToken)
    {
        // Only the listed transport and data failures become null; anything else, including
        // cancellation, propagates. On success the client stays stored, so a probe leaves the
        // asset connected.
        ArgumentNullException.ThrowIfNull(endpoint);
        try
        {
            return await OpenAsync(endpoint, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is TimeoutException or IOException or SocketException or InvalidOperationException or InvalidDataException)
        {
            Disconnect();
            return null;
        }
    }

    private async Task<FinsResponse> OpenAsync(OmronEndpoint endpoint, CancellationToken cancellationToken)
    {
        // Drops any previous client first, so a failed open leaves the asset disconnected rather
        // than still on the old connection.
        Disconnect();
        // Set before the open, so later length checks use this transport's cap even if the open
        // fails.
        _maxStringCharacters = OmronFinsAddress.MaxStringCharactersOver(endpoint.Transport);
        // Host Link travels over a serial port, so no network peer is resolved and the factory
        // gets null.
        var peer = endpoint.Transport == FinsTransport.HostLink
            ? null
            : await ResolveAsync(endpoint.Host, endpoint.Port, cancellationToken).ConfigureAwait(false);
        var client = await FinsClient.OpenAsync(
            _transportFactory(endpoint, peer),
            FinsConversation.Of(endpoint),
            cancellationToken).ConfigureAwait(false);
        // If the controller data read throws, the fresh client is disposed and never stored.
        try
        {
            var controller = await client.ExecuteAsync(
                FinsCommand.ControllerDataRead(),
                cancellationToken).ConfigureAwait(false);
            lock (_stateLock)
            {
                _client = client;
            }
            return controller;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    public Task DisconnectAsync(CancellationToken cancellationToken)
    {
        Disconnect();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Swaps the field out under the lock and disposes outside it, so a concurrent caller gets
    /// either the old client or the not-connected exception; a second call finds null and does
    /// nothing.
    /// </summary>
    internal void Disconnect()
    {
        FinsClient client;
        lock (_stateLock)
        {
            client = _client;
            _client = null;
        }

        client?.Dispose();
    }

    /// <summary>
    /// A refused tag returns default rather than throwing; ExplainMissingValue then gives the
    /// reason.
    /// </summary>
    public async ValueTask<AssetReading> ReadAsync(AssetTag tag, CancellationToken cancellationToken)
    {
        var point = PointOf(tag);
        // Address, type and length faults are checked before Client is touched, so a refused tag
        // costs no exchange and needs no connection.
        if ((point.RefusalFor(tag.Type) ?? LengthRefusal(point)) is { } refusal)
        {
            _refusedAddresses.RefuseRead(tag, refusal);
            return default;
        }

        // The codec's Items sets the item count for the type and text length; word points send bit
        // 0.
        var response = await Client.ExecuteAsync(
            FinsCommand.MemoryAreaRead(point.AreaCode, point.Address.Word, point.Bit, FinsValueCodec.Items(tag.Type, point.Characters)),
            cancellationToken).ConfigureAwait(false);
        if (!response.EndCode.IsNormal)
        {
            // A silent PLC is a problem with the link, not with the address.
            ThrowWhenNotAboutThePoint(response.EndCode);
            _refusedAddresses.RefuseRead(tag, Answered(response.EndCode));
            return default;
        }

        // A short answer is a protocol error, not a refusal of the tag, so it throws instead of
        // being logged against the tag.
        var needs = FinsValueCodec.Bytes(tag.Type, point.Characters);
        if (response.Data.Length < needs)
        {
            throw new InvalidDataException(
                $"The Omron PLC answered {response.Data.Length} bytes for {point.Address.Canonical}, and a {tag.Type} needs {needs}.");
        }

        return new AssetReading(FinsValueCodec.Decode(tag.Type, response.Data, point.Characters));
    }

    public AssetReadRefusal ExplainMissingValue(AssetTag tag)
    {
        return _refusedAddresses.Explain(tag);
    }

    /// <summary>
    /// Mirrors ReadAsync but returns refusals as answers. An address fault maps to not-writable. An
    /// encoding failure maps to too-many-bytes with the point's length for STRING, and to
    /// value-not-accepted otherwise.
    /// </summary>
    public async Task<AssetWriteAnswer> WriteAsync(AssetTag tag, object value, CancellationToken cancellationToken)
    {
        var point = PointOf(tag);
        if ((point.RefusalFor(tag.Type) ?? LengthRefusal(point)) is { } refusal)
        {
            return AssetWriteAnswer.Refused(_refusedAddresses.RefuseWrite(tag, refusal), WriteRefusal.For(WriteRefusalReason.AddressNotWritable));
        }
        if (!FinsValueCodec.TryEncode(tag.Type, value, point.Characters, out var encoded, out var reason))
        {
            return AssetWriteAnswer.Refused(
                _refusedAddresses.RefuseWrite(tag, reason),
                tag.Type == "STRING"
                    ? WriteRefusal.For(WriteRefusalReason.TextTooManyBytes, Math.Max(1, point.Characters))
                    : WriteRefusal.For(WriteRefusalReason.ValueNotAccepted));
        }

        var response = await Client.ExecuteAsync(
            FinsCommand.MemoryAreaWrite(point.AreaCode, point.Address.Word, point.Bit, FinsValueCodec.Items(tag.Type, point.Characters), encoded),
            cancellationToken).ConfigureAwait(false);
        if (response.EndCode.IsNormal)
        {
            return AssetWriteAnswer.Delivered;
        }

        // Only silence throws on a write; a route fault or any other abnormal code becomes a
        // refusal carrying the FINS end code text.
        if (response.EndCode.IsSilence)
        {
            throw Silence(response.EndCode);
        }
        return AssetWriteAnswer.Refused(_refusedAddresses.RefuseWrite(tag, Answered(response.EndCode)), WriteRefusal.Code($"FINS {response.EndCode.Text}"));
    }

    public Task<AssetActionAnswer> ExecuteActionAsync(
        MethodState method,
        IList<object> inputArgs,
        CancellationToken cancellationToken)
    {
        return Task.FromResult(new AssetActionAnswer(string.Empty, new List<object>()));
    }

    /// <summary>The model the controller reports, read out of its 20 byte model area.</summary>
    internal static string ModelOf(ReadOnlySpan<byte> data)
    {
        // Takes at most the first 20 bytes as ASCII and strips trailing NULs and spaces; for
        // example, "ABC" followed by 17 NUL bytes gives "ABC", and shorter data is taken whole.
        return Encoding.ASCII.GetString(data.Slice(0, Math.Min(20, data.Length))).TrimEnd('\0', ' ');
    }

    /// <summary>
    /// Every point carries a length, 16 when none is given, so this check also runs for non-text
    /// types.
    /// </summary>
    private string LengthRefusal(OmronFinsPoint point)
    {
        return point.Characters <= _maxStringCharacters
            ? null
            : string.Format(CultureInfo.InvariantCulture, "a text over Host Link spans at most {0} characters, and this one spans {1}.", _maxStringCharacters, point.Characters);
    }

    private static OmronFinsPoint PointOf(AssetTag tag)
    {
        return tag.ReadAddressOnce(OmronFinsPoint.Read);
    }

    /// <summary>
    /// Throws when <paramref name="code"/> says the exchange fell silent or the frame never
    /// reached the PLC, rather than that the address was refused.
    /// </summary>
    private static void ThrowWhenNotAboutThePoint(FinsEndCode code)
    {
        if (code.IsSilence)
        {
            throw Silence(code);
        }
        if (code.IsRouteFault)
        {
            throw new IOException("The FINS request did not reach the Omron PLC: end code " + code.Describe() + ".");
        }
    }

    private static TimeoutException Silence(FinsEndCode code)
    {
        return new TimeoutException("The Omron PLC did not answer in time: end code " + code.Describe() + ".");
    }

    private static string Answered(FinsEndCode code)
    {
        return string.Format(CultureInfo.InvariantCulture, "the PLC answered with end code {0}.", code.Describe());
    }

    private FinsClient Client
    {
        get
        {
            lock (_stateLock)
            {
                // Reads and writes on a disconnected asset throw rather than being refused.
                return _client ?? throw new InvalidOperationException("The Omron FINS asset is not connected.");
            }
        }
    }

    /// <summary>
    /// An IP literal is used as given. A host name takes its first IPv4 address, falls back to the
    /// first address of any family, and throws IOException when DNS returns none. For example, a
    /// name resolving to an IPv6 and then an IPv4 address yields the IPv4 one.
    /// </summary>
    private static async Task<IPEndPoint> ResolveAsync(string host, int port, CancellationToken cancellationToken)
    {
        if (!IPAddress.TryParse(host, out var address))
        {
            var addresses = await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);
            address = Array.Find(addresses, candidate => candidate.AddressFamily == AddressFamily.InterNetwork)
                ?? addresses.FirstOrDefault()
                ?? throw new IOException($"The name {host} resolves to no address.");
        }
        return new IPEndPoint(address, port);
    }
}

/// <summary>One FINS word of an Omron PLC: an area, an offset and, for one bit, the bit.</summary>
internal sealed class OmronFinsPoint
{
    private OmronFinsPoint(OmronFinsAddress address, int characters, string refusal)
    {
        Address = address;
        Characters = characters;
        Refusal = refusal;
    }

    internal OmronFinsAddress Address { get; }

    /// <summary>The declared length of a text, 16 where the address gives none.</summary>
    internal int Characters { get; }

    /// <summary>
    /// Why this address can never be used, fixed when it is parsed; null when it parsed.
    /// </summary>
    internal string Refusal { get; }

    /// <summary>
    /// One point: an address FINS addresses one memory word reads from or writes to, and a count
    /// of the characters a text spans.
    /// </summary>
    internal static OmronFinsPoint Read(string href)
    {
        // Splits on the first '?' only: "D100?20" gives address D100 and length 20, while a second
        // '?' stays in the length part and fails its parse.
        var parts = (href ?? string.Empty).Split('?', 2);
        var characters = 16;
        string named;
        // NumberStyles.None rejects signs, spaces and separators, so "?+20" is refused. A bad
        // length refuses the point with no address, and the address part is never parsed.
        if (parts.Length == 2 && (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out characters) || characters is <= 0 or > 1998))
        {
            return new OmronFinsPoint(null, 0, string.Format(CultureInfo.InvariantCulture, "the text length {0} is not one this driver reads, which is 1 to {1} characters.", parts[1], 1998));
        }

        // Trimming lets " D100 " match, and the refusal messages quote the trimmed text.
        named = parts[0].Trim();
        OmronFinsAddress address = default;
        // Each known fault from Check gets its own message; any other fault value gets the generic
        // format message.
        string refusal = OmronFinsAddress.Check(named, out address) switch
        {
            OmronFinsAddressFault.None => null,
            OmronFinsAddressFault.WordOutOfRange => string.Format(CultureInfo.InvariantCulture, "'{0}' is past the last word of its area on any CJ, CS or CP controller.", named),
            OmronFinsAddressFault.BitOutOfRange => string.Format(CultureInfo.InvariantCulture, "'{0}' names a bit past {1}: a word holds bits 00 to {1}.", named, 15),
            OmronFinsAddressFault.BankOutOfRange => string.Format(CultureInfo.InvariantCulture, "'{0}' names an extended memory bank past 18, the last one a CJ2 holds.", named),
            _ => string.Format(CultureInfo.InvariantCulture, "'{0}' is not a FINS memory address: it is an area, a word and, for one bit, a dot and the bit, for example D100, W0.01, CIO100.05 or E0_100.", named),
        };
        // A point with a refusal is still returned, so the reason is reported per tag rather than
        // thrown.
        return new OmronFinsPoint(address, characters, refusal);
    }

    /// <summary>The reason this point cannot carry a value of <paramref name="type"/>, or null.</summary>
    internal string RefusalFor(string type)
    {
        // Parse refusals come before any type check.
        if (Refusal != null || Address is null)
        {
            return Refusal;
        }

        if (!FinsValueCodec.IsFinsType(type))
        {
            return FinsValueCodec.NotAFinsType(type);
        }
        // Bit points take only BOOL and word points never take it: "D100.03" as INT is refused,
        // and "D100" as BOOL is told to use D100.00 to D100.15.
        if (Address.Bit is not null && type != "BOOL")
        {
            return string.Format(CultureInfo.InvariantCulture, "'{0}' names one bit, which is read as a BOOL.", Address.Canonical);
        }
        if (Address.Bit is null && type == "BOOL")
        {
            return string.Format(CultureInfo.InvariantCulture, "a BOOL is one bit, named after a dot, and '{0}' names a whole word: write {0}.00 to {0}.15.", Address.Canonical);
        }
        // A two-item value starting at the area's last word would run past the area's end, so it
        // is refused before any request is sent.
        if (FinsValueCodec.Items(type, Characters) == 2 && Address.Word == OmronFinsAddress.LastWordOf(Address.Area))
        {
            return string.Format(CultureInfo.InvariantCulture, "'{0}' is the last word of its area, so it starts no double word.", Address.Canonical);
        }

        return null;
    }

    /// <summary>
    /// Bit and word access to the same area are passed separately to FinsAreaCode, together with
    /// the bank.
    /// </summary>
    internal byte AreaCode => FinsAreaCode.Of(Address.Area, Address.Bank, Address.Bit is not null);

    internal int Bit => Address?.Bit ?? 0;
}
