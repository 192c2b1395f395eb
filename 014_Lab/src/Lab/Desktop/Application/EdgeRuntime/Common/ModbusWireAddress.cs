using System.Diagnostics.CodeAnalysis;

namespace Lab.Desktop.Application.EdgeRuntime.Common;

/// <summary>An address carried from validation into the exchange as one
/// thing: a start register and a quantity, either of which may be missing,
/// with the reason why.
///
/// <para>Constructible only through <see cref="At" />, <see cref="WithoutRegister" />
/// and <see cref="Unreadable" />; every accessor that has nothing to give
/// names the reason.</para>
/// </summary>
public sealed class ModbusWireAddress
{
    private readonly ushort _register;
    private readonly ushort _quantity;
    private readonly bool _hasQuantity;
    private readonly bool _hasRegister;
    /// <summary>
    /// Empty for addresses built by At, where neither accessor ever returns it.
    /// </summary>
    private readonly string _refusal;

    private ModbusWireAddress(
        ushort register,
        ushort quantity,
        bool hasQuantity,
        bool hasRegister,
        string refusal)
    {
        _register = register;
        _quantity = quantity;
        _hasQuantity = hasQuantity;
        _hasRegister = hasRegister;
        _refusal = refusal;
    }

    /// <summary>No address at all: validation refused before one was claimed.</summary>
    public static ModbusWireAddress Unreadable(string refusal) => new(0, 0, false, false, refusal);

    /// <summary>A quantity that was read but a start that was not.</summary>
    public static ModbusWireAddress WithoutRegister(ushort quantity, string refusal)
        => new(0, quantity, true, false, refusal);

    /// <summary>A caller-stated start and quantity.</summary>
    public static ModbusWireAddress At(ushort register, ushort quantity)
        => new(register, quantity, true, true, string.Empty);

    /// <param name="quantity">The quantity this address carries.</param>
    /// <param name="refusal">Why no quantity is carried, or null when one is.</param>
    /// <returns>Whether a quantity is carried.</returns>
    public bool TryReadQuantity(out ushort quantity, [NotNullWhen(false)] out string? refusal)
    {
        // The out value is 0 whenever no quantity is carried; callers should read the return value
        // first.
        quantity = _quantity;
        refusal = _hasQuantity ? null : _refusal;
        return _hasQuantity;
    }

    /// <param name="register">The start register this address carries.</param>
    /// <param name="refusal">Why no start register is carried, or null when one is.</param>
    /// <returns>Whether a start register is carried.</returns>
    public bool TryReadRegister(out ushort register, [NotNullWhen(false)] out string? refusal)
    {
        // Returns 0 as the register when none is carried, including for WithoutRegister.
        register = _register;
        refusal = _hasRegister ? null : _refusal;
        return _hasRegister;
    }
}
