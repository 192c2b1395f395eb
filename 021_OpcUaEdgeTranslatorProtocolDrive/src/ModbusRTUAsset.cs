/*
 * Serves one Modbus RTU asset by holding a lease on a shared serial line from ModbusRtuLinePool.
 * Each tag's entity is mapped to a Modbus function, and its quantity and start address are checked
 * through ModbusWireAddressReader and ModbusValueCodec. The request then runs on the lease at read
 * or write priority, with values converted to and from wire bytes. Connect swaps the lease under
 * _gate, while reads and writes fetch the current lease under the lock and run the request outside
 * it. A refused read is logged and yields null so that ExplainMissingValue can report why, while a
 * refused write throws an exception that carries a WriteRefusal.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.EdgeRuntime.Common;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua;
using Opc.Ua.Edge.Translator.Interfaces;
using OpcUaModels = Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Modbus RTU southbound asset.
/// </summary>
public class ModbusRTUAsset : IAsyncAsset, ISelfRecoveringAsset, IAssetReadDiagnostics
{
    private readonly ModbusRtuLinePool _linePool;
    private readonly object _gate = new();
    /// <summary>
    /// A null lease means disconnected; it is only read or replaced while holding _gate.
    /// </summary>
    private ModbusRtuLineLease? _lease;
    /// <summary>
    /// Remembers, per tag, why a read was refused, for ExplainMissingValue.
    /// </summary>
    private readonly RefusedTagAddressLog _refusedPoints = new("Modbus RTU");

    public ModbusRTUAsset()
        : this(new ModbusRtuLinePool())
    {
    }

    internal ModbusRTUAsset(ModbusRtuLinePool linePool)
    {
        _linePool = linePool ?? throw new ArgumentNullException(nameof(linePool));
    }

    /// <summary>
    /// Builds the pool from the supplied serial-port create, open and dispose delegates and the
    /// master factory, together with the system clock and the constant 4.
    /// </summary>
    internal ModbusRTUAsset(
        Func<string, int, SerialLineFormat, System.IO.Ports.SerialPort> serialPortFactory,
        Action<System.IO.Ports.SerialPort> openSerialPort,
        Func<System.IO.Ports.SerialPort, NModbus.IModbusMaster> masterFactory,
        Action<System.IO.Ports.SerialPort> disposeSerialPort)
        : this(new ModbusRtuLinePool(
            new NModbusRtuLineTransportFactory(
                serialPortFactory,
                openSerialPort,
                masterFactory,
                disposeSerialPort),
            TimeProvider.System,
            4))
    {
    }

    public bool IsConnected
    {
        get
        {
            lock (_gate) return _lease?.IsConnected == true;
        }
    }

    /// <summary>
    /// The ipAddress argument carries the RTU endpoint text, and port is not used. The work runs
    /// synchronously: cancellation before the start returns a canceled task, and any other failure
    /// returns a faulted task instead of throwing.
    /// </summary>
    public Task ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            Connect(ipAddress);
            return Task.CompletedTask;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled(cancellationToken);
        }
        catch (Exception exception)
        {
            return Task.FromException(exception);
        }
    }

    internal void Connect(string ipAddress)
    {
        // The endpoint is parsed before taking the lock, so a bad endpoint leaves the current
        // lease untouched.
        var endpoint = ModbusRtuEndpoint.Parse(ipAddress);
        lock (_gate)
        {
            // The old lease is released before the new one is acquired; if Acquire throws, the
            // asset is left disconnected.
            DisconnectCore();
            _lease = _linePool.Acquire(endpoint);
        }
    }

    public Task DisconnectAsync(CancellationToken cancellationToken)
    {
        lock (_gate) DisconnectCore();
        return Task.CompletedTask;
    }

    public async ValueTask<AssetReading> ReadAsync(OpcUaModels.AssetTag tag, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var value = await ReadValueAsync(tag, cancellationToken).ConfigureAwait(false);
        return new AssetReading(value);
    }

    public async Task<AssetWriteAnswer> WriteAsync(OpcUaModels.AssetTag tag, object value, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await WriteValueAsync(tag, value, cancellationToken).ConfigureAwait(false);
        return AssetWriteAnswer.Delivered;
    }

    /// <summary>
    /// No actions are supported; every call returns an empty answer.
    /// </summary>
    public Task<AssetActionAnswer> ExecuteActionAsync(MethodState method, IList<object> inputArgs, CancellationToken cancellationToken)
    {
        return Task.FromResult(new AssetActionAnswer(string.Empty, new List<object>()));
    }

    /// <summary>
    /// The order is quantity first, then the tag check against that quantity and bit or register
    /// kind, then the start address. Any refusal is logged and gives null rather than an exception.
    /// An unknown entity still throws.
    /// </summary>
    private async ValueTask<object?> ReadValueAsync(OpcUaModels.AssetTag tag, CancellationToken cancellationToken)
    {
        var (functionCode, isBitFunction) = tag.Entity switch
        {
            "HoldingRegister" => (ModbusFunctionCode.ReadHoldingRegisters, false),
            "InputRegister" => (ModbusFunctionCode.ReadInputRegisters, false),
            "Coil" => (ModbusFunctionCode.ReadCoils, true),
            "DiscreteInput" => (ModbusFunctionCode.ReadDiscreteInputs, true),
            _ => throw UnsupportedEntity(tag.Entity)
        };

        var wire = ModbusWireAddressReader.Of(tag);
        if (!wire.TryReadQuantity(out var count, out var refusal))
        {
            return RefuseRead(refusal, tag);
        }

        var tagRefusal = ModbusValueCodec.ValidateTag(tag, count, isBitFunction);
        if (tagRefusal is not null)
        {
            return RefuseRead(tagRefusal, tag);
        }

        if (!wire.TryReadRegister(out var startAddress, out refusal))
        {
            return RefuseRead(refusal, tag);
        }

        var registers = await ReadAsync(GetLease(), startAddress, functionCode, count, cancellationToken).ConfigureAwait(false);
        // An empty reply, as from the fallback arm in ReadAsync, gives null without logging a
        // refusal.
        if (registers.Length <= 0)
        {
            return null;
        }

        return isBitFunction
            ? ModbusValueCodec.DecodeBit(tag, count, registers)
            : ModbusValueCodec.Decode(tag, count, registers);
    }

    public AssetReadRefusal ExplainMissingValue(OpcUaModels.AssetTag tag)
    {
        return _refusedPoints.Explain(tag);
    }

    /// <summary>
    /// Only HoldingRegister and Coil can be written. A coil needs a boolean value and sends no
    /// register bytes, while a holding register value is encoded to wire bytes. Unlike reads,
    /// refusals here throw.
    /// </summary>
    private async Task WriteValueAsync(OpcUaModels.AssetTag tag, object value, CancellationToken cancellationToken)
    {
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
            throw RefusedAddress(tag, refusal);
        }

        var coilValue = coil ? ModbusValueCodec.RequireBoolean(tag, count, value) : (bool?)null;
        var values = coil ? [] : ModbusValueCodec.Encode(tag, count, value);
        if (!wire.TryReadRegister(out var startAddress, out refusal))
        {
            throw RefusedAddress(tag, refusal);
        }

        var lease = GetLease();
        try
        {
            await WriteAsync(lease, startAddress, values, coilValue, cancellationToken).ConfigureAwait(false);
        }
        catch (NModbus.SlaveException exception)
        {
            // The slave exception code is mapped to a refusal and attached to the exception, and
            // the same exception is rethrown with its stack intact.
            ThrownWriteRefusal.Carrying(exception, ModbusExceptionCodes.Refusal(exception.SlaveExceptionCode));
            throw;
        }
    }

    private static Exception RefusedAddress(OpcUaModels.AssetTag tag, string refusal) =>
        ThrownWriteRefusal.Carrying(
            new ArgumentException($"The Modbus tag '{tag.Name}' has address '{tag.Address}', which this driver cannot write: {refusal}"),
            WriteRefusal.For(WriteRefusalReason.AddressNotWritable));

    private static Exception UnsupportedEntity(string? entity) =>
        ThrownWriteRefusal.Carrying(
            new ArgumentException(
                $"Unsupported Modbus entity '{entity ?? "(null)"}'. " +
                "Expected one of: HoldingRegister, InputRegister, Coil, DiscreteInput."),
            WriteRefusal.For(WriteRefusalReason.AddressNotWritable));

    private static Exception ReadOnlyEntity(string? entity) =>
        ThrownWriteRefusal.Carrying(
            new InvalidOperationException($"Modbus entity '{entity ?? "(null)"}' is read-only and cannot be written."),
            WriteRefusal.For(WriteRefusalReason.ReadOnlyPoint));

    private ModbusRtuLineLease GetLease()
    {
        // The lease is taken under the lock, but the request itself runs after the lock is
        // released.
        lock (_gate) return _lease ?? throw new InvalidOperationException("The Modbus RTU asset is disconnected.");
    }

    /// <summary>
    /// Callers must hold _gate.
    /// </summary>
    private void DisconnectCore()
    {
        if (_lease is null)
        {
            return;
        }

        _lease.Dispose();
        _lease = null;
    }

    /// <summary>
    /// Bit functions are packed with CoilsToWireBytes and register functions with
    /// RegistersToWireBytes, so decoding always works on one byte form. An unmatched function gives
    /// an empty array.
    /// </summary>
    private static Task<byte[]> ReadAsync(
        ModbusRtuLineLease lease,
        ushort startAddress,
        ModbusFunctionCode function,
        ushort count,
        CancellationToken cancellationToken)
    {
        return lease.ExecuteAsync(
            ModbusRtuRequestPriority.Read,
            transport => function switch
            {
                ModbusFunctionCode.ReadHoldingRegisters => ModbusValueCodec.RegistersToWireBytes(transport.ReadHoldingRegisters(lease.UnitId, startAddress, count)),
                ModbusFunctionCode.ReadInputRegisters => ModbusValueCodec.RegistersToWireBytes(transport.ReadInputRegisters(lease.UnitId, startAddress, count)),
                ModbusFunctionCode.ReadCoils => ModbusValueCodec.CoilsToWireBytes(transport.ReadCoils(lease.UnitId, startAddress, count)),
                ModbusFunctionCode.ReadDiscreteInputs => ModbusValueCodec.CoilsToWireBytes(transport.ReadInputs(lease.UnitId, startAddress, count)),
                _ => Array.Empty<byte>()
            },
            cancellationToken);
    }

    /// <summary>
    /// A value in coilValue selects a single coil write. Otherwise the wire bytes are turned into
    /// registers: a single register uses WriteSingleRegister, and two or more use
    /// WriteMultipleRegisters.
    /// </summary>
    private static Task<object?> WriteAsync(
        ModbusRtuLineLease lease,
        ushort startAddress,
        byte[] values,
        bool? coilValue,
        CancellationToken cancellationToken)
    {
        return lease.ExecuteAsync<object?>(ModbusRtuRequestPriority.Write, transport =>
        {
            if (coilValue.HasValue)
            {
                transport.WriteSingleCoil(lease.UnitId, startAddress, coilValue.Value);
                return null;
            }

            var registers = ModbusValueCodec.WireBytesToRegisters(values);
            if (registers.Length == 1)
            {
                transport.WriteSingleRegister(lease.UnitId, startAddress, registers[0]);
            }
            else
            {
                transport.WriteMultipleRegisters(lease.UnitId, startAddress, registers);
            }

            return null;
        }, cancellationToken);
    }

    /// <summary>
    /// Returns null so that callers can write return RefuseRead(...) directly.
    /// </summary>
    private object? RefuseRead(string reason, OpcUaModels.AssetTag tag)
    {
        _refusedPoints.RefuseRead(tag, reason);
        return null;
    }
}
