using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The exception codes a Modbus server answers with (Modbus Application Protocol, section 7), and
/// the write refusal each one stands for.
/// </summary>
internal static class ModbusExceptionCodes
{
    private static readonly IReadOnlyDictionary<byte, string> Names = new Dictionary<byte, string>
    {
        [0x01] = "ILLEGAL FUNCTION",
        [0x02] = "ILLEGAL DATA ADDRESS",
        [0x03] = "ILLEGAL DATA VALUE",
        [0x04] = "SERVER DEVICE FAILURE",
        [0x05] = "ACKNOWLEDGE",
        [0x06] = "SERVER DEVICE BUSY",
        [0x08] = "MEMORY PARITY ERROR",
        [0x0A] = "GATEWAY PATH UNAVAILABLE",
        [0x0B] = "GATEWAY TARGET DEVICE FAILED TO RESPOND",
    };

    /// <summary>Whether the code is one the protocol defines.</summary>
    public static bool IsKnown(byte code) => Names.ContainsKey(code);

    /// <summary>
    /// The refusal a write answered with this code carries: an address the server does not hold,
    /// a function it does not take and a value it does not accept have reasons of their own; any
    /// other code is named as the equipment's code.
    /// </summary>
    public static WriteRefusal Refusal(byte code) => code switch
    {
        0x01 => WriteRefusal.For(WriteRefusalReason.AddressNotWritable),
        0x02 => WriteRefusal.For(WriteRefusalReason.TargetMissing),
        0x03 => WriteRefusal.For(WriteRefusalReason.ValueNotAccepted),
        _ => WriteRefusal.Code(Names.TryGetValue(code, out var name)
            ? $"{code:X2} {name}"
            : $"{code:X2}"),
    };
}
