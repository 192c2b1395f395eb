namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// Whether a switching-variable reading names one of a component's declared states, by its exact
/// value. "Another Color" is a reading that names none.
/// </summary>
public static class LedStates
{
    /// <summary>
    /// Ascending by value; a state whose value the survey never declared has none and is not addressable.
    /// </summary>
    public static IReadOnlyList<LedState> Ordered(IReadOnlyList<LedState>? states)
    {
        // Null or empty input gives an empty list, never null.
        if (states is null || states.Count == 0)
        {
            return [];
        }

        var declared = new List<LedState>();
        // Null entries and non-finite values are dropped. The remaining states keep their relative
        // order when values are equal.
        declared.AddRange(states.Where(state => state is not null && double.IsFinite(state.Value))
            .OrderBy(state => state.Value));
        return declared;
    }

    /// <summary>The declared state the reading names, or none: the component is then Another Color.</summary>
    public static LedState? Match(double? reading, IReadOnlyList<LedState>? states)
    {
        // A missing or non-finite reading names no state.
        if (reading is not { } value || !double.IsFinite(value) || states is null)
        {
            return null;
        }

        foreach (LedState state in states)
        {
            // Returns the first matching state in list order, so a later duplicate value is never
            // reached.
            if (state is not null && Math.Abs(state.Value - value) < double.Epsilon)
            {
                return state;
            }
        }

        return null;
    }
}
