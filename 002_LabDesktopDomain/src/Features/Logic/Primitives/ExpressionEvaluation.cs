namespace Lab.Desktop.Domain.Features.Logic.Primitives;

/// <summary>
/// The outcome of evaluating one expression.
/// </summary>
/// <param name="Value">The resolved value — <c>null</c> for a gap, a failure, or an address whose value was <c>Null</c>.</param>
/// <param name="Good">
/// The address's OPC-DA quality is Good. <c>false</c> for a gap (the address resolved to
/// nothing) and for a failure.
/// </param>
/// <param name="Error">
/// The failure's message; <c>null</c> when the expression was clean OR when a gap made it
/// not-good (a gap is data, not an evaluation error). Distinguishing "clean" from "gap" is
/// <see cref="Good"/>.
/// </param>
public readonly record struct ExpressionEvaluation(object? Value, bool Good, string? Error)
{
    /// <summary>A clean good value.</summary>
    public static ExpressionEvaluation Ok(object? value) => new(value, true, null);

    /// <summary>
    /// A <b>gap</b>: the address resolved to nothing — no value, not good, and deliberately NO error.
    /// </summary>
    public static ExpressionEvaluation Gap() => new(null, false, null);

    /// <summary>A failed evaluation carrying its cause.</summary>
    public static ExpressionEvaluation Fail(string error) => new(null, false, error);

    /// <summary>
    /// <c>true</c> when no error was recorded — a clean value or a gap — and <c>false</c> for a
    /// genuine failure (<see cref="Error"/> set).
    /// </summary>
    public bool Succeeded => Error is null;
}
