/*
 * Drives one Modbus TCP server and unit through NModbus. ConnectAsync parses the endpoint and
 * opens the socket, builds either a plain TCP master or an RTU-framed master over the same socket,
 * and takes a lease from the coordinator registry for the endpoint's key. It then swaps all of
 * that in under the gate. Reads and writes first validate the tag's entity, quantity, type and
 * start address without touching the wire, then copy master, lease and unit under the gate. The
 * transaction runs on the thread pool inside the lease. A read refusal is logged and returns a
 * null value for ExplainMissingValue to explain later. A write refusal throws an exception
 * carrying a WriteRefusal.
 */
using System.Net.Sockets;
using Lab.Desktop.Application.EdgeRuntime.Common;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using NModbus;
using Opc.Ua.Edge.Translator.Interfaces;
using OpcUaModels = Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Modbus TCP southbound asset: one socket to one server and unit, its transactions paced by the
/// coordinator every client of the same server shares.
/// </summary>
public class ModbusTcpAsset : IAsyncAsset, IAssetReadDiagnostics
{
    /// <summary>
    /// The public constructor passes the process-wide Shared registry, so assets with the same
    /// endpoint key get the same pacing coordinator.
    /// </summary>
    private readonly ModbusTcpEndpointCoordinatorRegistry _coordinators;
    /// <summary>
    /// Guards the four connection fields. It is held only to swap them or copy them, never during
    /// socket I/O.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Filled by RefuseRead and read by ExplainMissingValue.
    /// </summary>
    private readonly RefusedTagAddressLog _refusedPoints = new("Modbus TCP");
    private TcpClient? _client;
    private IModbusMaster? _master;
    private IModbusTcpEndpointLease? _lease;
    private byte _unitId;

    public ModbusTcpAsset()
        : this(ModbusTcpEndpointCoordinatorRegistry.Shared)
    {
    }

    internal ModbusTcpAsset(ModbusTcpEndpointCoordinatorRegistry coordinators)
    {
        _coordinators = coordinators ?? throw new ArgumentNullException(nameof(coordinators));
    }

    public bool IsConnected
    {
        get
        {
            // Both must hold. TcpClient.Connected reflects the last socket operation, so it can
            // stay true after the peer goes away until an I/O call fails.
            lock (_gate) return _client?.Connected == true && _master is not null;
        }
    }

    /// <summary>
    /// Connects to the server an endpoint address names (<c>modbus+tcp://host:port/unit</c>); the
    /// port given beside it is used only when it is positive.
    /// </summary>
    public async Task ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken)
    {
        // The endpoint is parsed before anything is closed, so a bad address leaves the current
        // connection in place.
        var endpoint = ModbusTcpEndpoint.Parse(ipAddress);
        var client = new TcpClient { NoDelay = true };
        try
        {
            // A positive port argument overrides the one in the address; zero or a negative value
            // falls back to endpoint.Port.
            await client.ConnectAsync(endpoint.Host, port > 0 ? port : endpoint.Port, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Disposing on failure, cancellation included, keeps the new socket from leaking,
            // while the existing connection stays untouched.
            client.Dispose();
            throw;
        }

        var factory = new ModbusFactory();
        // RTU framing sends the RTU frame with its CRC raw over the socket, for a serial-to-Ethernet
        // converter in transparent mode.
        IModbusMaster master = endpoint.Framing == ModbusTcpFraming.Rtu
            ? factory.CreateRtuMaster(new ModbusRtuOverTcpStreamResource(client))
            : factory.CreateMaster(client);
        // The new lease is acquired before the old one is released inside the lock, so during a
        // reconnect both are briefly held.
        var lease = _coordinators.Acquire(endpoint.EndpointKey, endpoint.MinimumTransactionIntervalMs);
        lock (_gate)
        {
            // The previous lease, master and socket are disposed before the new ones are stored,
            // so the asset never holds two connections.
            DisconnectCore();
            _client = client;
            _master = master;
            _lease = lease;
            _unitId = endpoint.UnitId;
        }
    }

    public Task DisconnectAsync(CancellationToken cancellationToken)
    {
        // Disconnecting only disposes objects, so it finishes synchronously and the token has
        // nothing to cancel.
        lock (_gate) DisconnectCore();
        return Task.CompletedTask;
    }

    public async ValueTask<AssetReading> ReadAsync(OpcUaModels.AssetTag tag, CancellationToken cancellationToken)
    {
        // A cancelled call stops here before any validation, logging or I/O.
        cancellationToken.ThrowIfCancellationRequested();
        var value = await ReadValueAsync(tag, cancellationToken).ConfigureAwait(false);
        return new AssetReading(value);
    }

    public async Task<AssetWriteAnswer> WriteAsync(OpcUaModels.AssetTag tag, object value, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await WriteValueAsync(tag, value, cancellationToken).ConfigureAwait(false);
        // Delivered is returned only when no exception was thrown; every refusal reaches the
        // caller as an exception.
        return AssetWriteAnswer.Delivered;
    }

    public Task<AssetActionAnswer> ExecuteActionAsync(MethodState method, IList<object> inputArgs, CancellationToken cancellationToken)
    {
        // Every method call gets the same empty answer, an empty string and an empty argument
        // list, whatever the method or its inputs.
        return Task.FromResult(new AssetActionAnswer(string.Empty, new List<object?>()));
    }

    public AssetReadRefusal? ExplainMissingValue(OpcUaModels.AssetTag tag) => _refusedPoints.Explain(tag);

    private async ValueTask<object?> ReadValueAsync(OpcUaModels.AssetTag tag, CancellationToken cancellationToken)
    {
        // An unknown entity throws instead of being logged as a read refusal, and the exception
        // carries a write refusal even on this read path.
        var isBitFunction = tag.Entity switch
        {
            "HoldingRegister" or "InputRegister" => false,
            "Coil" or "DiscreteInput" => true,
            _ => throw UnsupportedEntity(tag.Entity)
        };

        var wire = ModbusWireAddressReader.Of(tag);
        // The quantity is checked before the tag's type and the start address, as on a serial line.
        if (!wire.TryReadQuantity(out var count, out var refusal))
        {
            return RefuseRead(refusal, tag);
        }

        // Checks the tag's declared type against the quantity and against bit or register access;
        // a non-null result is the refusal reason.
        var tagRefusal = ModbusValueCodec.ValidateTag(tag, count, isBitFunction);
        if (tagRefusal is not null)
        {
            return RefuseRead(tagRefusal, tag);
        }

        if (!wire.TryReadRegister(out var startAddress, out refusal))
        {
            return RefuseRead(refusal, tag);
        }

        // The copy is taken after validation, so refusals are logged even while disconnected. A
        // disconnected asset makes this throw InvalidOperationException.
        var (master, lease, unitId) = Connection();
        var entity = tag.Entity;
        // The NModbus calls block, so they run on the thread pool inside the lease's pacing. The
        // token only keeps Task.Run from starting; once started, the blocking call runs to
        // completion.
        var bytes = await Task.Run(() => lease.Execute(() => entity switch
        {
            "HoldingRegister" => ModbusValueCodec.RegistersToWireBytes(master.ReadHoldingRegisters(unitId, startAddress, count)),
            "InputRegister" => ModbusValueCodec.RegistersToWireBytes(master.ReadInputRegisters(unitId, startAddress, count)),
            "Coil" => ModbusValueCodec.CoilsToWireBytes(master.ReadCoils(unitId, startAddress, count)),
            _ => ModbusValueCodec.CoilsToWireBytes(master.ReadInputs(unitId, startAddress, count)),
        }), cancellationToken).ConfigureAwait(false);

        // Bits and registers are both reduced to wire bytes, then decoded with the same count that
        // was requested.
        return isBitFunction
            ? ModbusValueCodec.DecodeBit(tag, count, bytes)
            : ModbusValueCodec.Decode(tag, count, bytes);
    }

    private async Task WriteValueAsync(OpcUaModels.AssetTag tag, object value, CancellationToken cancellationToken)
    {
        // Input registers and discrete inputs are refused as read-only, apart from an unknown entity.
        var coil = tag.Entity switch
        {
            "HoldingRegister" => false,
            "Coil" => true,
            "InputRegister" => throw ReadOnlyEntity(tag.Entity),
            "DiscreteInput" => throw ReadOnlyEntity(tag.Entity),
            _ => throw UnsupportedEntity(tag.Entity)
        };

        var wire = ModbusWireAddressReader.Of(tag);
        if (!wire.TryReadQuantity(out var count, out var refusal))
        {
            // A quantity the address cannot give is reported as an address that is not writable.
            throw RefusedAddress(tag, refusal);
        }

        // Coils need a boolean and registers need encoded bytes. Both checks run before the start
        // address is read, so a bad value is reported ahead of a bad address.
        var coilValue = coil ? ModbusValueCodec.RequireBoolean(tag, count, value) : (bool?)null;
        var registers = coil ? [] : ModbusValueCodec.WireBytesToRegisters(ModbusValueCodec.Encode(tag, count, value));
        if (!wire.TryReadRegister(out var startAddress, out refusal))
        {
            throw RefusedAddress(tag, refusal);
        }

        var (master, lease, unitId) = Connection();
        try
        {
            await Task.Run(() => lease.Execute<object?>(() =>
            {
                // A coil write always uses function 5 on one coil.
                if (coilValue.HasValue)
                {
                    master.WriteSingleCoil(unitId, startAddress, coilValue.Value);
                }
                // A single register uses function 6, and anything longer uses function 16.
                else if (registers.Length == 1)
                {
                    master.WriteSingleRegister(unitId, startAddress, registers[0]);
                }
                else
                {
                    master.WriteMultipleRegisters(unitId, startAddress, registers);
                }
                return null;
            }), cancellationToken).ConfigureAwait(false);
        }
        catch (SlaveException exception)
        {
            // A Modbus exception response gets a refusal mapped from its exception code, handed to
            // ThrownWriteRefusal.Carrying. The original exception is then rethrown with its stack,
            // while other failures pass through with no refusal attached.
            ThrownWriteRefusal.Carrying(exception, ModbusExceptionCodes.Refusal(exception.SlaveExceptionCode));
            throw;
        }
    }

    private (IModbusMaster Master, IModbusTcpEndpointLease Lease, byte UnitId) Connection()
    {
        lock (_gate)
        {
            return _master is not null && _lease is not null
                ? (_master, _lease, _unitId)
                : throw new InvalidOperationException("The Modbus TCP asset is disconnected.");
        }
    }

    private static Exception RefusedAddress(OpcUaModels.AssetTag tag, string refusal) =>
        ThrownWriteRefusal.Carrying(
            new ArgumentException($"The Modbus tag '{tag.Name}' has address '{tag.Address}', which this driver cannot write: {refusal}"),
            WriteRefusal.For(WriteRefusalReason.AddressNotWritable));

    /// <summary>
    /// A null entity is shown as (null), so the message still names what was missing.
    /// </summary>
    private static Exception UnsupportedEntity(string? entity) =>
        ThrownWriteRefusal.Carrying(
            new ArgumentException(
                $"Unsupported Modbus entity '{entity ?? "(null)"}'. " +
                "Expected one of: HoldingRegister, InputRegister, Coil, DiscreteInput."),
            WriteRefusal.For(WriteRefusalReason.AddressNotWritable));

    /// <summary>
    /// Known input entities get ReadOnlyPoint instead of the AddressNotWritable reason used for
    /// unknown entities and bad addresses.
    /// </summary>
    private static Exception ReadOnlyEntity(string? entity) =>
        ThrownWriteRefusal.Carrying(
            new InvalidOperationException($"Modbus entity '{entity ?? "(null)"}' is read-only and cannot be written."),
            WriteRefusal.For(WriteRefusalReason.ReadOnlyPoint));

    private void DisconnectCore()
    {
        // The fields are cleared after disposal, so a second call, or one made when never
        // connected, does nothing.
        _lease?.Dispose();
        _master?.Dispose();
        _client?.Dispose();
        _lease = null;
        _master = null;
        _client = null;
    }

    private object? RefuseRead(string reason, OpcUaModels.AssetTag tag)
    {
        // The null value becomes an empty AssetReading, and the logged reason is what
        // ExplainMissingValue later returns for this tag.
        _refusedPoints.RefuseRead(tag, reason);
        return null;
    }
}
