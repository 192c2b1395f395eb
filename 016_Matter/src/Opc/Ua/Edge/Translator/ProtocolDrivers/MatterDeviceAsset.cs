using System.Globalization;
using Lab.Desktop.Application.EdgeRuntime.Common;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Matter.Core;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Everything Translator knows about a Matter device. The Device holds one
/// <see cref="MatterNodeLease"/> from the Matter controller and serves reads and writes of
/// its attributes through it until it is disconnected.
/// </summary>
internal sealed class MatterDeviceAsset : IAsyncAsset, ISelfRecoveringAsset, IAssetReadDiagnostics
{
    private readonly IMatterController _controller;
    private readonly RefusedTagAddressLog _refusedAddresses = new("Matter");
    private readonly object _lifecycleGate = new();
    private MatterNodeLease? _lease;

    private MatterDeviceAsset(IMatterController controller, MatterNodeLease lease)
    {
        _controller = controller;
        _lease = lease;
    }

    /// <summary>
    /// Acquires a node lease for the trimmed <paramref name="endpoint"/> from the
    /// <paramref name="controller"/> and makes sure it is connected; the lease is released
    /// again when connecting fails.
    /// </summary>
    internal static async Task<MatterDeviceAsset> ConnectAsync(IMatterController controller,
        string endpoint, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(controller);
        ArgumentNullException.ThrowIfNull(endpoint);
        // The endpoint is trimmed before it reaches the controller, so surrounding whitespace in
        // the configuration cannot produce a different node lease.
        var lease = controller.AcquireNode(endpoint.Trim());
        try
        {
            await lease.EnsureConnectedAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            lease.Dispose();
            throw;
        }

        return new MatterDeviceAsset(controller, lease);
    }

    /// <summary>Node id leased from the Matter controller.</summary>
    internal ulong NodeId => Lease.NodeId;

    /// <summary>True when the Device holds a leased Matter node.</summary>
    public bool IsConnected => _lease?.IsConnected ?? false;

    /// <summary>Make sure the leased Matter node is connected.</summary>
    public Task ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken)
        => Lease.EnsureConnectedAsync(cancellationToken);

    /// <summary>Release the Matter Node lease; idempotent.</summary>
    public Task DisconnectAsync(CancellationToken cancellationToken)
    {
        // Any exception from Disconnect is returned inside the task rather than thrown
        // synchronously, so callers see every failure only when they await.
        try
        {
            Disconnect();
            return Task.CompletedTask;
        }
        catch (Exception exception)
        {
            return Task.FromException(exception);
        }
    }

    private void Disconnect()
    {
        // The gate makes release idempotent under concurrent calls: only the first caller disposes
        // the lease and clears it, and later callers find null and return.
        lock (_lifecycleGate)
        {
            var lease = _lease;
            if (lease is null)
            { return; }

            lease.Dispose();
            _lease = null;
        }
    }

    /// <summary>Read one Matter attribute through the leased node.</summary>
    public async ValueTask<AssetReading> ReadAsync(AssetTag tag, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tag);
        var address = TagAddress(tag);
        // A malformed address is logged as a refusal so that ExplainMissingValue can say why the
        // tag has no value. The read then yields a null value instead of throwing.
        if (!address.IsUsable(out var refusal))
        {
            _refusedAddresses.RefuseRead(tag, refusal!);
            return new AssetReading(null);
        }

        // Lease throws InvalidOperationException once the asset is disconnected, so reads after
        // DisconnectAsync fail rather than touching a released node.
        var value = await _controller.ReadAttributeAsync(Lease, address.Endpoint,
            address.Cluster, address.Attribute, cancellationToken).ConfigureAwait(false);
        return new AssetReading(ConvertValue(value, tag.Type));
    }

    /// <summary>Explain why a Matter tag has no value from its malformed cluster address.</summary>
    public AssetReadRefusal? ExplainMissingValue(AssetTag tag) => _refusedAddresses.Explain(tag);

    /// <summary>Change a Matter attribute the firmware declared writable, on the Device's node.</summary>
    public async Task<AssetWriteAnswer> WriteAsync(AssetTag tag, object value, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tag);
        ArgumentNullException.ThrowIfNull(value);
        var address = TagAddress(tag);
        if (!address.IsUsable(out var refusal))
        {
            return AssetWriteAnswer.Refused(_refusedAddresses.RefuseWrite(tag, refusal!), WriteRefusal.For(WriteRefusalReason.AddressNotWritable));
        }

        // An address with no value-table row is refused as a read-only point, because the driver has no way
        // to encode a write for it.
        var row = MatterValueTable.Find(address.Cluster, address.Attribute);
        if (row is null)
        {
            return AssetWriteAnswer.Refused(
                _refusedAddresses.RefuseWrite(tag, $"the driver does not know how the device changes {UnknownValueLabel(address)}, so the tag only reads it."),
                WriteRefusal.For(WriteRefusalReason.ReadOnlyPoint));
        }

        // The row checks the value and builds the write. When it refuses, its own reason and
        // refusal kind are passed through unchanged.
        if (!row.TryPrepareWrite(address.Endpoint, value, out var write, out var reason, out var refused))
        {
            return AssetWriteAnswer.Refused(_refusedAddresses.RefuseWrite(tag, reason!), refused);
        }

        MatterStatusAnswer answer;
        try
        {
            answer = await _controller.WriteAsync(Lease, write!, cancellationToken).ConfigureAwait(false);
        }
        catch (MatterInteractionException refusedWrite)
        {
            return AssetWriteAnswer.Refused(
                _refusedAddresses.RefuseWrite(tag, $"the device refused it: {refusedWrite.Message}"));
        }

        // The device answered but rejected the write. The reason is logged for diagnostics, and
        // the answer carries the device's status code.
        if (!answer.IsSuccess)
        {
            _refusedAddresses.RefuseWrite(tag, $"the device refused it: {answer.Describe()}");
            return AssetWriteAnswer.Refused(answer.Code, WriteRefusal.Code(answer.Code));
        }

        return AssetWriteAnswer.Delivered;
    }

    /// <summary>Matter Devices expose data attributes only; command methods are not mapped.</summary>
    public Task<AssetActionAnswer> ExecuteActionAsync(Opc.Ua.MethodState method, IList<object?> inputArgs,
        CancellationToken cancellationToken)
        => Task.FromException<AssetActionAnswer>(new NotSupportedException(
            "Matter devices take no commands as methods: a value changes by writing its tag."));

    /// <summary>The leased node; throws when the Device is disconnected.</summary>
    private MatterNodeLease Lease => _lease ?? throw new InvalidOperationException("The Matter Device is disconnected.");

    /// <summary>Name a Matter address the catalogue does not know, for the refusal that says why a tag accepts no write.</summary>
    private static string UnknownValueLabel(MatterTagAddress address)
    {
        // Unknown ids fall back to hex with four digits, so cluster 6 with no catalogue name reads
        // as "cluster 0x0006".
        var cluster = MatterV13Clusters.IdToName
            .TryGetValue(address.Cluster, out var name)
                ? name
                : string.Create(CultureInfo.InvariantCulture, $"cluster 0x{address.Cluster:X4}");
        var attribute = MatterV13Attributes.Find(address.Cluster, address.Attribute)
                        ?? string.Create(CultureInfo.InvariantCulture, $"attribute 0x{address.Attribute:X4}");
        return $"{cluster} {attribute}";
    }

    private static MatterTagAddress TagAddress(AssetTag tag)
        => tag.ReadAddressOnce(MatterTagAddress.Read);

    private static object? ConvertValue(object? value, string type)
    {
        // A null from the device stays null for every configured type and never reaches Convert.
        if (value is null)
        {
            return null;
        }

        try
        {
            return type switch
            {
                "Boolean" => Convert.ToBoolean(value, CultureInfo.InvariantCulture),
                "Byte" => Convert.ToByte(value, CultureInfo.InvariantCulture),
                "Short" => Convert.ToInt16(value, CultureInfo.InvariantCulture),
                "Integer" => Convert.ToInt32(value, CultureInfo.InvariantCulture),
                "Long" => Convert.ToInt64(value, CultureInfo.InvariantCulture),
                "UnsignedLong" => Convert.ToUInt64(value, CultureInfo.InvariantCulture),
                "Float" => Convert.ToSingle(value, CultureInfo.InvariantCulture),
                "Double" => Convert.ToDouble(value, CultureInfo.InvariantCulture),
                "String" => Convert.ToString(value, CultureInfo.InvariantCulture),
                "DateTime" => Convert.ToDateTime(value, CultureInfo.InvariantCulture),
                "Duration" => value is TimeSpan duration
                    ? duration
                    : TimeSpan.FromMilliseconds(Convert.ToDouble(value, CultureInfo.InvariantCulture)),
                _ => value,
            };
        }
        catch (Exception exception)
            when (exception is FormatException or InvalidCastException or OverflowException)
        {
            // Only conversion failures are rewrapped, so an out-of-range value such as 300 for
            // "Byte" surfaces as a Matter interaction error naming the configured type.
            throw new MatterInteractionException(
                $"Matter returned a value incompatible with configured type '{type}'.");
        }
    }
}
