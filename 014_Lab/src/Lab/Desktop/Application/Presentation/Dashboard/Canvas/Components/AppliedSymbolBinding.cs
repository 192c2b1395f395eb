using System.Collections.Generic;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// The outcome of applying one <see cref="SymbolBinding"/> for a frame: the
/// element that was told, what was told, and whether the tag offered anything.
///
/// <para><see cref="Good"/> false is itself a signal: a view distinguishes an
/// unusable tag from a failure to look. <see cref="Mapped"/> false means no value
/// reached the element at all (an empty or missing map), which is a separate
/// thing: not "the signal is bad" but "nothing says what a reading means".</para>
/// </summary>
public sealed record AppliedSymbolBinding(
    string ElementId,
    string Kind,
    string Value,
    bool Good)
{
    public bool Mapped { get; init; } = true;

    /// <summary>
    /// Compares element by element in order with record value equality, so the same bindings in
    /// another order count as different. Two empty lists are equal.
    /// </summary>
    public static bool SameValues(
        IReadOnlyList<AppliedSymbolBinding> left,
        IReadOnlyList<AppliedSymbolBinding> right)
    {
        // The same list instance needs no walk.
        if (ReferenceEquals(left, right))
        {
            return true;
        }

        if (left.Count != right.Count)
        {
            return false;
        }

        for (var index = 0; index < left.Count; index++)
        {
            if (left[index] != right[index])
            {
                return false;
            }
        }

        return true;
    }
}
