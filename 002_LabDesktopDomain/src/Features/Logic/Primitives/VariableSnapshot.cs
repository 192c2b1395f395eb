using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Features.Logic.Primitives;

/// <summary>
/// A typed read of one variable — its value, and whether the scan holds it good. A quality
/// failure holds the last good value per the registry's quality rule. Conversion methods are
/// invocable-family (ADR-0009): a script snapshot supports any conversion correctly.
/// </summary>
public sealed record VariableSnapshot(object? Value, bool Good, DateTimeOffset? ApplicationTimestamp)
{
    /// <summary>
    /// Shared instance for a variable with no read yet: null value, not good, no timestamp, so
    /// every conversion below sees a null Value.
    /// </summary>
    public static VariableSnapshot Empty { get; } = new(null, false, null);

    /// <summary>
    /// Each conversion reads Value as stored, so a non-good snapshot still converts the held last
    /// good value rather than failing.
    /// </summary>
    public bool? ValueToBool() => ValueConversion.ToBool(Value);
    public long? ValueToInteger() => ValueConversion.ToInteger(Value);
    public double? ValueToReal() => ValueConversion.ToReal(Value);
    public string? ValueToString() => ValueConversion.ToText(Value);
    public DateTimeOffset? ValueToDateTime() => ValueConversion.ToDateTime(Value);
}
