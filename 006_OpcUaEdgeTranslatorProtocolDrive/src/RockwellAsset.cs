/*
 * Drives one EtherNet/IP controller through libplctag tags behind IRockwellTag. ConnectAsync only
 * checks that the controller's TCP port answers and then stores the route; reads and writes need
 * that route and throw InvalidOperationException until it is set. A read parses the tag's address,
 * uses the named controller tag through the tag cache and decodes the value at the offset. A write
 * reads the tag's type bytes, lets RockwellWriteTargetResolver choose the member or bit, then
 * reads, patches and writes that target. Address refusals are recorded in _refused, which
 * ExplainMissingValue answers from.
 */
using System.Globalization;
using System.Net.Sockets;
using libplctag;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.Common;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// One EtherNet/IP controller reached by its tags: a read opens the controller tag an address
/// names (kept open by the tag cache) and takes the value at the address's offset; a write aims at
/// the member or bit the resolver finds there.
/// </summary>
internal sealed class RockwellAsset : IAsyncAsset, IAssetReadDiagnostics
{
    /// <summary>The EtherNet/IP port a controller answers on.</summary>
    internal const int EtherNetIpPort = 44818;

    /// <summary>
    /// Bounds the TCP probe in ConnectAsync; the caller's token can still end it sooner.
    /// </summary>
    private static readonly TimeSpan ReachTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Builds a tag for a route and a name. The cache opens its tags with it, and write resolution
    /// takes its own tags from it directly.
    /// </summary>
    private readonly Func<RockwellRoute, string, IRockwellTag> _tagFactory;
    private readonly string _controllerName;
    private readonly RockwellTagCache _tags;
    private readonly RefusedTagAddressLog _refused = new("Rockwell");
    /// <summary>
    /// Null means disconnected. The route is set only after a successful probe and cleared by
    /// Disconnect.
    /// </summary>
    private RockwellRoute? _route;

    internal RockwellAsset(Func<RockwellRoute, string, IRockwellTag> tagFactory, string controllerName)
    {
        _tagFactory = tagFactory ?? throw new ArgumentNullException(nameof(tagFactory));
        // A null name becomes empty, so log and error messages still format.
        _controllerName = controllerName ?? string.Empty;
        _tags = new RockwellTagCache(tagFactory);
    }

    /// <summary>
    /// Reports only that a probe once succeeded; it does not follow the controller after that.
    /// </summary>
    public bool IsConnected => _route is not null;

    /// <summary>
    /// Connects to the controller an address names (<c>eip://host:slot</c>, or with its family as
    /// <c>eip://host?family=plc5</c>); the port beside it is not used, EtherNet/IP has its own.
    /// </summary>
    public Task ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken) =>
        ConnectAsync(RouteOf(ipAddress), cancellationToken);

    /// <summary>
    /// Takes the route once the controller's EtherNet/IP port answers; a controller that does not
    /// answer leaves the asset disconnected rather than failing, so the caller may try another route.
    /// </summary>
    internal async Task ConnectAsync(RockwellRoute route, CancellationToken cancellationToken)
    {
        // Any earlier route is dropped first, so a failed probe leaves the asset disconnected
        // rather than still pointing at the old controller.
        Disconnect();
        using var client = new TcpClient();
        // The linked source cancels either at the timeout or when the caller cancels; the catch
        // filter below tells the two apart.
        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        window.CancelAfter(ReachTimeout);
        try
        {
            // The TCP connection only proves that the port answers; the client is disposed when
            // the method returns.
            await client.ConnectAsync(route.Gateway, EtherNetIpPort, window.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is SocketException || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // A refused connection or the timeout is logged and swallowed; cancellation by the
            // caller is not caught and propagates.
            AppLog.For(LogSource.Connector).Information(
                "The {Controller} controller at {Endpoint} does not answer on the EtherNet/IP port: {Reason}",
                _controllerName, route.Gateway, exception.Message);
            return;
        }

        // The route is stored only after the port has answered.
        _route = route;
    }

    public Task DisconnectAsync(CancellationToken cancellationToken)
    {
        Disconnect();
        return Task.CompletedTask;
    }

    /// <summary>Forgets the route and closes every controller tag no operation holds.</summary>
    internal void Disconnect()
    {
        // Clearing the route first makes later reads and writes throw until a new connect
        // succeeds.
        _route = null;
        _tags.CloseAll();
    }

    public async ValueTask<AssetReading> ReadAsync(AssetTag tag, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tag);
        // Taking the route first makes a disconnected asset throw before any address work is done.
        RockwellRoute route = Route;
        // ReadAddressOnce is handed the parser; an address whose parse carries a Refusal never
        // reaches the controller.
        RockwellControllerAddress address = tag.ReadAddressOnce(RockwellControllerAddress.Read);
        if (address.Refusal is not null)
        {
            // The refusal is recorded so ExplainMissingValue can say why this tag has no value,
            // and the read returns an empty reading instead of throwing.
            _refused.RefuseRead(tag, address.Refusal);
            return new AssetReading(null);
        }

        try
        {
            // UseAsync runs the callback on the cached tag for the controller tag's name, so the
            // read and the decode both happen on that one tag.
            object? value = await _tags.UseAsync(route, address.Name, async controllerTag =>
            {
                await controllerTag.ReadAsync(cancellationToken).ConfigureAwait(false);
                // A tag the session could not fill holds nothing the controller stands behind.
                return controllerTag.HoldsData ? Decode(controllerTag, tag.Type, address.Offset) : null;
            }).ConfigureAwait(false);
            return new AssetReading(value);
        }
        catch (LibPlcTagException failure) when (RockwellAddressFault.Is(failure, route.Family))
        {
            // Only failures that RockwellAddressFault.Is classifies as address faults for this
            // family become a refusal exception; other libplctag failures propagate unchanged.
            throw RockwellAddressFault.Refusal(tag.Address, failure);
        }
    }

    public AssetReadRefusal? ExplainMissingValue(AssetTag tag) => _refused.Explain(tag);

    public async Task<AssetWriteAnswer> WriteAsync(AssetTag tag, object? value, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tag);
        // A null value is rejected before anything else is done.
        ArgumentNullException.ThrowIfNull(value);
        RockwellRoute route = Route;
        RockwellControllerAddress address = tag.ReadAddressOnce(RockwellControllerAddress.Read);
        if (address.Refusal is not null)
        {
            // This is the same address refusal as on a read, but it is answered as a refused write
            // with AddressNotWritable instead of an empty reading.
            return AssetWriteAnswer.Refused(_refused.RefuseWrite(tag, address.Refusal),
                Lab.Desktop.Domain.Components.Communication.Definitions.WriteRefusal.For(WriteRefusalReason.AddressNotWritable));
        }

        try
        {
            // The type the controller gives the tag decides what the write may cover.
            byte[] typeBytes = await _tags.UseAsync(route, address.Name, async controllerTag =>
            {
                await controllerTag.ReadAsync(cancellationToken).ConfigureAwait(false);
                // The raw type bytes are what the resolver uses to choose a member, a bit or a
                // refusal.
                return controllerTag.GetRawTypeBytes();
            }).ConfigureAwait(false);
            // The resolver takes tags straight from the factory, not from the cache, for any names
            // it needs to inspect.
            var resolver = new RockwellWriteTargetResolver(name => _tagFactory(route, name));
            RockwellWriteTarget target = await resolver.ResolveAsync(address.Name, address.Offset, tag.Type, typeBytes, cancellationToken).ConfigureAwait(false);
            if (target.Refusal is not null)
            {
                return AssetWriteAnswer.Refused(_refused.RefuseWrite(tag, target.Refusal),
                    Lab.Desktop.Domain.Components.Communication.Definitions.WriteRefusal.For(WriteRefusalReason.AddressNotWritable));
            }

            // The write goes to the resolved target's name and offset, which can differ from the
            // address's own name and offset.
            await _tags.UseAsync(route, target.Name, async controllerTag =>
            {
                // The buffer is read first so a write of one member leaves the rest as the controller holds it.
                await controllerTag.ReadAsync(cancellationToken).ConfigureAwait(false);
                // Encode converts the value with Convert and the invariant culture. For example,
                // the string "1.5" becomes 1.5 for REAL, while 300 for SINT throws
                // OverflowException, which is not caught here.
                Encode(controllerTag, tag.Type, target.Offset, value);
                await controllerTag.WriteAsync(cancellationToken).ConfigureAwait(false);
            }).ConfigureAwait(false);
            return AssetWriteAnswer.Delivered;
        }
        catch (LibPlcTagException failure) when (!RockwellAddressFault.AnswersAboutTheName(failure)
            && RockwellAddressFault.WriteCode(failure) is { } code)
        {
            // A libplctag failure that is not about the tag name and carries a write code becomes
            // a refused answer with that code; any other failure, name faults included,
            // propagates.
            return AssetWriteAnswer.Refused(_refused.RefuseWrite(tag, RockwellAddressFault.Refusal(tag.Address, failure).Message), code);
        }
    }

    /// <summary>A controller answers no method calls through this driver.</summary>
    public Task<AssetActionAnswer> ExecuteActionAsync(MethodState method, IList<object?> inputArgs, CancellationToken cancellationToken) =>
        Task.FromResult(new AssetActionAnswer(string.Empty, new List<object?>()));

    /// <summary>
    /// Passes the interface's non-nullable argument list on unchanged; the null-forgiving operator
    /// only satisfies the nullable signature.
    /// </summary>
    Task<AssetActionAnswer> IAsyncAsset.ExecuteActionAsync(MethodState method, IList<object> inputArgs, CancellationToken cancellationToken) =>
        ExecuteActionAsync(method, inputArgs!, cancellationToken);

    /// <summary>
    /// Bridges the interface's non-nullable value to the public method, which still checks it for
    /// null.
    /// </summary>
    Task<AssetWriteAnswer> IAsyncAsset.WriteAsync(AssetTag tag, object value, CancellationToken cancellationToken) =>
        WriteAsync(tag, value, cancellationToken);

    /// <summary>
    /// Every read and write goes through this property, so none of them can run without a stored
    /// route.
    /// </summary>
    private RockwellRoute Route => _route ?? throw new InvalidOperationException($"The {_controllerName} asset is not connected.");

    /// <summary>The route an <c>eip://</c> address names: its host, the slot after a colon, and its family.</summary>
    internal static RockwellRoute RouteOf(string address)
    {
        (string hostAndSlot, RockwellControllerFamily? family) = RockwellEndpoint.Read(address);
        // A family that RockwellEndpoint.Read cannot name is refused before any host parsing.
        if (family is null)
        {
            throw new ArgumentException($"'{address}' names no controller family this driver reads.", nameof(address));
        }

        // The scheme and its :// are cut off and any trailing slash is trimmed; text without them
        // is taken as the authority as it is.
        string authority = hostAndSlot.StartsWith(RockwellEndpoint.Scheme + "://", StringComparison.OrdinalIgnoreCase)
            ? hostAndSlot[(RockwellEndpoint.Scheme.Length + 3)..].TrimEnd('/')
            : hostAndSlot;
        int colon = authority.LastIndexOf(':');
        int slot = 0;
        // A bracketed IPv6 host such as [fe80::1] ends with ], so its colons are never read as a
        // slot, while [fe80::1]:3 takes slot 3. NumberStyles.None refuses signs and spaces, so
        // host:-1 keeps the whole text as the host with slot 0. A colon at position 0 is never
        // split off.
        if (colon > 0 && !authority.EndsWith(']') && int.TryParse(authority[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out int parsed))
        {
            slot = parsed;
            authority = authority[..colon];
        }
        if (authority.Length == 0)
        {
            throw new ArgumentException($"'{address}' names no controller host.", nameof(address));
        }

        // Brackets are trimmed only here, so the host handed on is fe80::1, not [fe80::1].
        return new RockwellRoute(authority.Trim('[', ']'), slot, family.Value);
    }

    /// <summary>
    /// Each type name maps to the tag's getter at the byte offset, and for BOOL the offset goes to
    /// GetBit. STRING is decoded here, but Encode has no STRING case, so a STRING write throws
    /// NotSupportedException.
    /// </summary>
    private static object? Decode(IRockwellTag tag, string type, int offset) => type switch
    {
        "BOOL" => tag.GetBit(offset),
        "SINT" => tag.GetInt8(offset),
        "INT" => tag.GetInt16(offset),
        "DINT" => tag.GetInt32(offset),
        "LINT" => tag.GetInt64(offset),
        "USINT" => tag.GetUInt8(offset),
        "UINT" => tag.GetUInt16(offset),
        "UDINT" => tag.GetUInt32(offset),
        "ULINT" => tag.GetUInt64(offset),
        "REAL" => tag.GetFloat32(offset),
        "LREAL" => tag.GetFloat64(offset),
        "STRING" => tag.GetString(offset),
        _ => throw new NotSupportedException($"The controller tag type '{type}' is not one this driver reads."),
    };

    private static void Encode(IRockwellTag tag, string type, int offset, object value)
    {
        // The invariant culture makes text values parse the same on every machine, with a dot as
        // the decimal separator.
        IFormatProvider culture = CultureInfo.InvariantCulture;
        switch (type)
        {
            case "BOOL": tag.SetBit(offset, Convert.ToBoolean(value, culture)); break;
            case "SINT": tag.SetInt8(offset, Convert.ToSByte(value, culture)); break;
            case "INT": tag.SetInt16(offset, Convert.ToInt16(value, culture)); break;
            case "DINT": tag.SetInt32(offset, Convert.ToInt32(value, culture)); break;
            case "LINT": tag.SetInt64(offset, Convert.ToInt64(value, culture)); break;
            case "USINT": tag.SetUInt8(offset, Convert.ToByte(value, culture)); break;
            case "UINT": tag.SetUInt16(offset, Convert.ToUInt16(value, culture)); break;
            case "UDINT": tag.SetUInt32(offset, Convert.ToUInt32(value, culture)); break;
            case "ULINT": tag.SetUInt64(offset, Convert.ToUInt64(value, culture)); break;
            case "REAL": tag.SetFloat32(offset, Convert.ToSingle(value, culture)); break;
            case "LREAL": tag.SetFloat64(offset, Convert.ToDouble(value, culture)); break;
            default: throw new NotSupportedException($"The controller tag type '{type}' is not one this driver writes.");
        }
    }
}
