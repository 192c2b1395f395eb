namespace Lab.Desktop.Domain.Components.Filing;

/// <summary>
/// The one grammar of folder paths shared by devices, dashboards and processes: segments joined by
/// <see cref="Separator"/>, each trimmed, empty segments dropped, compared without regard to case.
/// The root (no segments) normalizes to null.
/// </summary>
public static class FolderPathGrammar
{
    public const char Separator = '/';

    public static StringComparer Comparer => StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Fails when a segment holds a control character or when the path is deeper than
    /// <paramref name="maxDepth"/>; an empty path is the root and gives null.
    /// </summary>
    public static bool TryNormalize(string? path, int maxDepth, out string normalized)
    {
        normalized = null!;
        var segments = Split(path);
        if (segments.Any(segment => segment.Any(char.IsControl)) || segments.Count > maxDepth)
            return false;
        normalized = segments.Count == 0 ? null! : string.Join(Separator, segments);
        return true;
    }

    public static IReadOnlyList<string> Segments(string? path) => Split(path);

    public static int Depth(string? path) => Split(path).Count;

    /// <summary>The last segment; null for the root.</summary>
    public static string? Name(string? path)
    {
        var segments = Split(path);
        return segments.Count == 0 ? null : segments[^1];
    }

    /// <summary>The path less its last segment; null when that leaves the root.</summary>
    public static string? Parent(string? path)
    {
        var segments = Split(path);
        return segments.Count <= 1 ? null : string.Join(Separator, segments.Take(segments.Count - 1));
    }

    /// <summary>
    /// Appends one name under the parent; fails when the name is empty, holds a separator or a
    /// control character, or the result is deeper than <paramref name="maxDepth"/>.
    /// </summary>
    public static bool TryCombine(string? parent, string? name, int maxDepth, out string combined)
    {
        combined = null!;
        var child = name?.Trim() ?? string.Empty;
        if (child.Length == 0 || child.Contains(Separator) || child.Any(char.IsControl))
            return false;
        if (!TryNormalize(parent, maxDepth, out var normalizedParent))
            return false;
        return TryNormalize(
            normalizedParent is null ? child : normalizedParent + Separator + child,
            maxDepth,
            out combined);
    }

    /// <summary>True when both paths normalize, within the depth, to one location.</summary>
    public static bool IsSame(string? first, string? second, int maxDepth) =>
        TryNormalize(first, maxDepth, out var a)
        && TryNormalize(second, maxDepth, out var b)
        && Comparer.Equals(a ?? string.Empty, b ?? string.Empty);

    /// <summary>True when the path is the folder itself or lies beneath it; every path is within the root.</summary>
    public static bool IsWithin(string? path, string? folder)
    {
        var inner = Split(path);
        var outer = Split(folder);
        if (outer.Count > inner.Count)
            return false;
        for (var i = 0; i < outer.Count; i++)
        {
            if (!Comparer.Equals(inner[i], outer[i]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Moves a path that lies in the folder to the same place under the destination; a path outside
    /// the folder comes back as it was.
    /// </summary>
    public static string? Rebase(string? path, string? folder, string? destination)
    {
        if (!IsWithin(path, folder))
            return path;
        var rest = Split(path).Skip(Split(folder).Count);
        var moved = Split(destination).Concat(rest).ToList();
        return moved.Count == 0 ? null : string.Join(Separator, moved);
    }

    private static List<string> Split(string? path) =>
        string.IsNullOrWhiteSpace(path)
            ? []
            : path.Split(Separator).Select(segment => segment.Trim()).Where(segment => segment.Length > 0).ToList();
}
