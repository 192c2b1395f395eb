using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Abstractions;

/// <summary>
///     One served reading (<c>05 §6.4</c> P2-14/15) — the collection side's opaque value type, shaped so the
///     library's own context seam can reuse it: <see cref="Value" /> is the decoded CLR value (or
///     <see langword="null" /> when none is served) and <see cref="Gap" /> the diagnosable reason when it is null.
/// </summary>
public sealed record ModbusServedReading(object? Value, ModbusServedGap Gap)
{
    /// <summary>A served value, no gap.</summary>
    public static ModbusServedReading Of(object? value) => new(value, ModbusServedGap.None);

    /// <summary>A nothing-served reading with its diagnosable reason.</summary>
    public static ModbusServedReading Missing(ModbusServedGap gap) => new(null, gap);

    /// <summary>Whether the reading is a usable value — no gap and a non-null value.</summary>
    public bool Good => Gap == ModbusServedGap.None && Value is not null;
}
