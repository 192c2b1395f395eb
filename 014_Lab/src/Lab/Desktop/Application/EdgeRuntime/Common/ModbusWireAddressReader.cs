using System.Globalization;
using Opc.Ua.Edge.Translator.Models;

namespace Lab.Desktop.Application.EdgeRuntime.Common;

/// <summary>
/// Reads a Modbus tag's href, <c>{register}?quantity={count}</c> as the domain's source address builds it, into the
/// start register and quantity the exchange sends, or the reason either cannot be read.
/// </summary>
public static class ModbusWireAddressReader
{
    private const string Shape = "'{register}?quantity={count}'";

    /// <summary>The address of <paramref name="tag"/>, parsed once per address.</summary>
    public static ModbusWireAddress Of(AssetTag tag)
    {
        ArgumentNullException.ThrowIfNull(tag);
        return tag.ReadAddressOnce(Read);
    }

    /// <summary>The quantity is read first, then the register: a register that cannot be read still leaves the
    /// quantity standing.</summary>
    private static ModbusWireAddress Read(string address)
    {
        var text = address.Trim();
        if (text.Length == 0)
            return ModbusWireAddress.Unreadable($"the address is empty; a Modbus point is addressed as {Shape}.");

        var query = text.IndexOf('?');
        var registerText = (query < 0 ? text : text[..query]).Trim();
        var quantityText = query < 0 ? null : QuantityOf(text[(query + 1)..]);
        if (quantityText is null)
            return ModbusWireAddress.Unreadable($"the address names no quantity; a Modbus point is addressed as {Shape}.");

        if (!ushort.TryParse(quantityText, NumberStyles.None, CultureInfo.InvariantCulture, out var quantity)
            || quantity == 0)
            return ModbusWireAddress.Unreadable(
                $"the quantity '{quantityText}' is not a register count from 1 to {ushort.MaxValue}.");

        if (!ushort.TryParse(registerText, NumberStyles.None, CultureInfo.InvariantCulture, out var register))
            return ModbusWireAddress.WithoutRegister(quantity,
                $"the start register '{registerText}' is not a zero-based register from 0 to {ushort.MaxValue}.");

        // The last register read must still be on the wire: 65535 with quantity 2 runs past it.
        if (register + quantity - 1 > ushort.MaxValue)
            return ModbusWireAddress.WithoutRegister(quantity,
                $"{quantity} register(s) from {register} run past the last register, {ushort.MaxValue}.");

        return ModbusWireAddress.At(register, quantity);
    }

    private static string? QuantityOf(string query)
    {
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var equals = pair.IndexOf('=');
            if (equals > 0 && string.Equals(pair[..equals].Trim(), "quantity", StringComparison.OrdinalIgnoreCase))
                return pair[(equals + 1)..].Trim();
        }

        return null;
    }
}
