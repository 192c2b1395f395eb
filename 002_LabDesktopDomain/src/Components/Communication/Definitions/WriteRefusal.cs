/*
 * Records why a write is refused as a reason plus the ordered values for its sentence, with a
 * shortcut for equipment codes.
 */
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Definitions;

/// <summary>
/// A typed line that says why a write is not going through: a reason picks the sentence and
/// <see cref="Arguments"/> are the values substituted into it, in order.
/// </summary>
public sealed record WriteRefusal(WriteRefusalReason Reason, IReadOnlyList<object> Arguments)
{
    /// <summary>A write with these arguments under <paramref name="reason"/>.</summary>
    public static WriteRefusal For(WriteRefusalReason reason, params object[] arguments) => new(reason, arguments);

    /// <summary>A refusal for the equipment code <paramref name="code"/>.</summary>
    public static WriteRefusal Code(string code)
    {
        // A null, empty or whitespace code throws before anything is built, so a refusal made here
        // always carries a real code.
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        return new(WriteRefusalReason.EquipmentCode, [code]);
    }
}
