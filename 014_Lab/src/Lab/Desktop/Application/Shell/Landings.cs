namespace Lab.Desktop.Application.Shell;

/// <summary>
/// Where a tree lands after an element was created: the element's row (<see cref="Marked"/>), the
/// page to select for it (<see cref="Page"/>), and the folders opened on the way down to it, from
/// the top (<see cref="Open"/>, without the element itself).
/// </summary>
public sealed record CreationLanding<T>(T Page, T Marked, IReadOnlyList<T> Open);

/// <summary>
/// Where a tree lands after an element was deleted: the row that takes the selection
/// (<see cref="Page"/>) and the rows opened to show it, from the top down to that row
/// (<see cref="Open"/>).
/// </summary>
public sealed record DeletionLanding<T>(T Page, IReadOnlyList<T> Open)
{
    /// <summary>The row the tree draws the eye to: the one that takes the selection.</summary>
    public T Marked => Page;
}

/// <summary>Finds a creation landing in a tree.</summary>
public static class CreationLandings
{
    /// <summary>
    /// Descends depth-first to the first node <paramref name="match"/> accepts; <c>null</c> when no
    /// node does.
    /// </summary>
    public static CreationLanding<T>? Of<T>(IEnumerable<T> roots, Func<T, IEnumerable<T>> children, Func<T, bool> match)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(children);
        ArgumentNullException.ThrowIfNull(match);
        var path = new List<T>();
        return TreeSearch.Find(roots, children, match, path) is { } found
            ? new CreationLanding<T>(found, found, [.. path])
            : null;
    }
}

/// <summary>Finds a deletion landing in a tree.</summary>
public static class DeletionLandings
{
    /// <summary>
    /// Descends depth-first to the first node <paramref name="match"/> accepts and opens the chain
    /// down to it, the node included; <c>null</c> when no node does.
    /// </summary>
    public static DeletionLanding<T>? Of<T>(IEnumerable<T> roots, Func<T, IEnumerable<T>> children, Func<T, bool> match)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(children);
        ArgumentNullException.ThrowIfNull(match);
        var path = new List<T>();
        return TreeSearch.Find(roots, children, match, path) is { } found
            ? new DeletionLanding<T>(found, [.. path, found])
            : null;
    }
}

internal static class TreeSearch
{
    /// <summary>The first node, depth-first, that matches; <paramref name="path"/> then holds its ancestors from the top.</summary>
    internal static T? Find<T>(IEnumerable<T> level, Func<T, IEnumerable<T>> children, Func<T, bool> match, List<T> path)
        where T : class
    {
        foreach (var node in level)
        {
            if (node is null)
            {
                continue;
            }

            if (match(node))
            {
                return node;
            }

            path.Add(node);
            if (Find(children(node) ?? [], children, match, path) is { } deeper)
            {
                return deeper;
            }

            path.RemoveAt(path.Count - 1);
        }

        return default;
    }
}
