/*
 * Connects to one OPC UA server and reads or writes single node values for tags whose address is a
 * node id. ConnectAsync opens a fresh client and session and swaps it in atomically.
 * DisconnectAsync swaps it out, and both dispose whatever client they displaced. Reads and writes
 * go through Target, which requires a connected SDK client and parses the tag address into a node.
 * Writes first convert the value to the tag's declared type and report conversion or server
 * refusals as answers, while read failures throw.
 */
using System.Globalization;
using Lab.Desktop.Application.EdgeRuntime.Common;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Client;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// One OPC UA server as a device: a session opened as the device's credentials name (or anonymously), its tags read
/// and written by the node id their address gives.
/// </summary>
internal sealed class OpcUaClientAsset : IAsyncAsset
{
    private readonly string _endpoint;
    private readonly AssetCredentials? _credentials;
    private readonly IOpcUaBrowseClientFactory _clients;
    /// <summary>
    /// Null while disconnected. It is only replaced through Interlocked.Exchange, so concurrent
    /// connects and disconnects each dispose exactly the client they displaced.
    /// </summary>
    private IOpcUaBrowseClient? _client;

    public OpcUaClientAsset(string endpoint, AssetCredentials? credentials, IOpcUaBrowseClientFactory clients)
    {
        _endpoint = endpoint;
        _credentials = credentials;
        _clients = clients;
    }

    /// <summary>
    /// True only for the SDK client type that also reports itself connected. Target requires that
    /// same type.
    /// </summary>
    public bool IsConnected => _client is SdkOpcUaBrowseClient { IsConnected: true };

    public async Task ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken)
    {
        // Every connect builds a new client and does not reuse the current one.
        var client = _clients.Create();
        try
        {
            await client.SelectEndpointAsync(_endpoint, cancellationToken).ConfigureAwait(false);
            // Without stored credentials, an AssetCredentials of empty strings is passed instead
            // of null.
            await client.OpenSessionAsync(_credentials ?? new AssetCredentials(string.Empty, string.Empty, string.Empty),
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A client that failed to open is disposed here, and the previously connected client
            // stays in place.
            await client.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        // The old client is disposed only after the new session is open, so a failed reconnect
        // keeps the earlier session.
        if (Interlocked.Exchange(ref _client, client) is { } previous)
            await previous.DisposeAsync().ConfigureAwait(false);
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        // A second disconnect finds null and does nothing.
        if (Interlocked.Exchange(ref _client, null) is { } client)
            await client.DisposeAsync().ConfigureAwait(false);
    }

    public async ValueTask<AssetReading> ReadAsync(AssetTag tag, CancellationToken cancellationToken)
    {
        var (session, node) = Target(tag);
        // Reads only the Value attribute of one node, with source timestamps.
        var response = await session.ReadAsync(null, 0, TimestampsToReturn.Source,
            [new ReadValueId { NodeId = node, AttributeId = Attributes.Value }], cancellationToken).ConfigureAwait(false);
        var value = response.Results.FirstOrDefault()
            ?? throw new InvalidOperationException($"The server read nothing for '{tag.Address}'.");
        // Only Bad codes throw. Uncertain values are returned.
        if (StatusCode.IsBad(value.StatusCode))
            throw new InvalidOperationException($"The server refused to read '{tag.Address}' ({value.StatusCode}).");

        // A default source timestamp is reported as no timestamp.
        return new AssetReading(value.Value, value.SourceTimestamp == default ? null : value.SourceTimestamp);
    }

    public async Task<AssetWriteAnswer> WriteAsync(AssetTag tag, object value, CancellationToken cancellationToken)
    {
        var (session, node) = Target(tag);
        object typed;
        try
        {
            // Converts to the tag's type. For example "4.5" into Int throws FormatException and
            // "300" into Byte throws OverflowException; both become a ValueNotAccepted refusal
            // instead of an exception.
            typed = Typed(tag.Type, value);
        }
        catch (Exception failure) when (failure is FormatException or InvalidCastException or OverflowException)
        {
            return AssetWriteAnswer.Refused($"The value {value} is no {tag.Type}: {failure.Message}",
                WriteRefusal.For(WriteRefusalReason.ValueNotAccepted));
        }

        var response = await session.WriteAsync(null,
            [new WriteValue { NodeId = node, AttributeId = Attributes.Value, Value = new DataValue(new Variant(typed)) }],
            cancellationToken).ConfigureAwait(false);
        var status = response.Results.FirstOrDefault();
        // A non-good status code is passed back as the refusal code text.
        return StatusCode.IsGood(status)
            ? AssetWriteAnswer.Delivered
            : AssetWriteAnswer.Refused($"The server refused the write to '{tag.Address}' ({status}).",
                WriteRefusal.Code(status.ToString()));
    }

    public Task<AssetActionAnswer> ExecuteActionAsync(MethodState method, IList<object> inputArgs, CancellationToken cancellationToken)
        => Task.FromResult(new AssetActionAnswer(string.Empty, new List<object?>()));

    private (ISession Session, NodeId Node) Target(AssetTag tag)
    {
        ArgumentNullException.ThrowIfNull(tag);
        if (_client is not SdkOpcUaBrowseClient client)
            throw new InvalidOperationException("The OPC UA asset is disconnected.");

        NodeId node;
        try
        {
            // The address is parsed as an expanded node id and resolved through the client.
            // Because reads share this path, a malformed address raises an AddressNotWritable
            // refusal on reads as well.
            node = client.ResolveNodeId(ExpandedNodeId.Parse(tag.Address));
        }
        catch (Exception failure) when (failure is FormatException or ArgumentException)
        {
            throw ThrownWriteRefusal.Carrying(
                new ArgumentException($"'{tag.Address}' is not a node id.", failure),
                WriteRefusal.For(WriteRefusalReason.AddressNotWritable));
        }

        // Reads and writes use the session the client currently holds open.
        return (client.OpenSession, node);
    }

    /// <summary>The value as the type a tag's form names (its XML schema type).</summary>
    private static object Typed(string type, object value) => type switch
    {
        nameof(TypeString.Boolean) => Convert.ToBoolean(value, CultureInfo.InvariantCulture),
        nameof(TypeString.Byte) => Convert.ToByte(value, CultureInfo.InvariantCulture),
        nameof(TypeString.Double) => Convert.ToDouble(value, CultureInfo.InvariantCulture),
        nameof(TypeString.Float) => Convert.ToSingle(value, CultureInfo.InvariantCulture),
        nameof(TypeString.Int) => Convert.ToInt32(value, CultureInfo.InvariantCulture),
        nameof(TypeString.Short) => Convert.ToInt16(value, CultureInfo.InvariantCulture),
        nameof(TypeString.String) => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
        _ => value,
    };
}
