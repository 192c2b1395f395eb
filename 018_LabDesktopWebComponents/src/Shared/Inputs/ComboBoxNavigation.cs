namespace Lab.Desktop.Web.Components.Shared.Inputs;

// The behaviour of ComboBox that can be expressed without rendering or JavaScript
// interop: filtering the entries by the typed text, stepping through enabled
// entries and type-to-find.
public static class ComboBoxNavigation
{
    // Indices of the entries matching the request, ordered so entries starting
    // with the request come first. The request is compared case-insensitively.
    // An empty request matches every entry.
    public static IReadOnlyList<int> Filter(string? query, IReadOnlyList<string> labels)
    {
        var result = new List<int>();
        if (string.IsNullOrEmpty(query))
        {
            for (var i = 0; i < labels.Count; i++) result.Add(i);
            return result;
        }
        var contains = new List<int>();
        for (var i = 0; i < labels.Count; i++)
        {
            // Prefix matches keep their original order, followed by substring-only matches in
            // their original order; each index appears once because of the else.
            if (labels[i].StartsWith(query, StringComparison.CurrentCultureIgnoreCase)) result.Add(i);
            else if (labels[i].Contains(query, StringComparison.CurrentCultureIgnoreCase)) contains.Add(i);
        }
        result.AddRange(contains);
        return result;
    }

    // First and last enabled entries, -1 when there is none.
    public static int First(IReadOnlyList<bool> disabled)
    {
        for (var i = 0; i < disabled.Count; i++) if (!disabled[i]) return i;
        return -1;
    }

    public static int Last(IReadOnlyList<bool> disabled)
    {
        for (var i = disabled.Count - 1; i >= 0; i--) if (!disabled[i]) return i;
        return -1;
    }

    // Entry after/before current stepping in the given direction, skipping
    // disabled entries, staying put when no further entry is enabled, and
    // falling back to an end otherwise.
    public static int Step(int current, int step, IReadOnlyList<bool> disabled)
    {
        if (disabled.Count == 0) return -1;
        // Stops at either end without wrapping.
        for (var i = current + step; i >= 0 && i < disabled.Count; i += step)
            if (!disabled[i]) return i;
        // A still-enabled current entry is kept when nothing beyond it is enabled, so stepping
        // past the last entry stays on it.
        if (current >= 0 && current < disabled.Count && !disabled[current]) return current;
        // Reached when current is out of range or disabled; returns -1 when every entry is
        // disabled.
        return step > 0 ? First(disabled) : Last(disabled);
    }

    // Enabled entry whose label begins with the typed letters, searching from
    // start and wrapping. Returns -1 for no match.
    public static int Typeahead(string prefix, IReadOnlyList<string> labels, int start, IReadOnlyList<bool> disabled)
    {
        if (string.IsNullOrEmpty(prefix) || labels.Count == 0) return -1;
        var count = labels.Count;
        // Normalises start into 0..count-1 even when negative or past the end, e.g. start 5 with
        // count 3 gives 2, and -1 gives 2.
        var origin = ((start % count) + count) % count;
        for (var step = 0; step < count; step++)
        {
            var i = (origin + step) % count;
            // Entries beyond the disabled list count as enabled.
            if (i < disabled.Count && disabled[i]) continue;
            if (labels[i].StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase)) return i;
        }
        return -1;
    }

    // Next typeahead buffer after a character arrives. A single repeated letter
    // stays a single letter and starts the search after the current highlight,
    // so repeating a letter steps through its own matches instead of staying on
    // the first. expired discards the earlier buffer first.
    public static (string Buffer, int Start) Type(string buffer, char ch, int current, bool expired)
    {
        if (expired) buffer = string.Empty;
        // Compared case-insensitively, so typing "a" after "A" also counts as a repeat.
        if (buffer.Length == 1 && char.ToUpperInvariant(buffer[0]) == char.ToUpperInvariant(ch))
            return (buffer, current + 1);
        var typed = buffer + ch;
        // The first letter of a new buffer searches after the highlight; longer buffers search
        // from the highlight, so it stays put while it still matches.
        return (typed, typed.Length == 1 ? current + 1 : current);
    }
}
