/*
 * Exposes folder-path handling for devices by passing calls to FolderPathGrammar, with a depth
 * limit of two applied to normalizing, combining and comparing paths. Fold is the only logic of
 * its own. It maps a path onto the spelling already used by existing paths, so that prefixes which
 * match under Comparer reuse the stored text.
 */
using Lab.Desktop.Domain.Components.Filing;

namespace Lab.Desktop.Domain.Components.Communication.Primitives;

public static class DeviceFolderPath
{
    public const char Separator = FolderPathGrammar.Separator;
    /// <summary>
    /// Only TryNormalize, TryCombine and IsSame pass this limit on; Segments, Depth, Name, Parent,
    /// IsWithin and Rebase are called without it.
    /// </summary>
    public const int MaxDepth = 2;
    public static StringComparer Comparer => FolderPathGrammar.Comparer;

    public static bool TryNormalize(string? path, out string normalized)
        => FolderPathGrammar.TryNormalize(path, MaxDepth, out normalized);

    public static IReadOnlyList<string> Segments(string? path)
        => FolderPathGrammar.Segments(path);

    public static int Depth(string? path)
        => FolderPathGrammar.Depth(path);

    public static string? Name(string? path)
        => FolderPathGrammar.Name(path);

    public static string? Parent(string? path)
        => FolderPathGrammar.Parent(path);

    public static bool TryCombine(string? parent, string? name, out string combined)
        => FolderPathGrammar.TryCombine(parent, name, MaxDepth, out combined);

    public static bool IsSame(string? first, string? second)
        => FolderPathGrammar.IsSame(first, second, MaxDepth);

    public static bool IsWithin(string? path, string? folder)
        => FolderPathGrammar.IsWithin(path, folder);

    public static string? Rebase(string? path, string folder, string? destination)
        => FolderPathGrammar.Rebase(path, folder, destination);

    public static string? Fold(string? path, IEnumerable<string> existingPaths)
    {
        var segments = Segments(path);
        // A null or segment-less path folds to null, not to an empty string.
        if (segments.Count == 0)
            return null;
        // Maps every prefix of every existing path to its own spelling; TryAdd keeps the first
        // spelling seen when two prefixes are equal under Comparer.
        var byFolded = new Dictionary<string, string>(Comparer);
        foreach (var existing in existingPaths)
        {
            string? prefix = null;
            foreach (var segment in Segments(existing))
            {
                prefix = prefix is null ? segment : $"{prefix}{Separator}{segment}";
                byFolded.TryAdd(prefix, prefix);
            }
        }
        string? folded = null;
        foreach (var segment in segments)
        {
            var candidate = folded is null ? segment : $"{folded}{Separator}{segment}";
            // Each candidate is built on the already-folded prefix, so a matched parent spelling
            // carries into deeper lookups. For example, existing "A/B" stores keys "A" and "A/B";
            // a path whose first segment matches "A" continues as "A/…", and an unmatched segment
            // keeps its own text.
            folded = byFolded.TryGetValue(candidate, out var existing) ? existing : candidate;
        }
        return folded;
    }
}
