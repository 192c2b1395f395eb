using System;
using System.Collections.Generic;
using Lab.Desktop.Domain.Components.Filing;

namespace Lab.Desktop.Domain.Features.Dashboard.Definitions;

/// <summary>
/// The comparison and normalization of <see cref="FolderPathGrammar"/>, limited to the two levels the
/// Catalog offers. It is a narrower view of <see cref="FolderPathGrammar"/>, not a copy of it.
/// </summary>
public static class DashboardFolderPath
{
    /// <summary>
    /// Paths are joined with this character; a dashboard folder path is at most two such segments
    /// deep.
    /// </summary>
    public const char Separator = '/';
    /// <summary>
    /// The Catalog offers only two levels, so any path deeper than this fails to normalize or
    /// combine.
    /// </summary>
    public const int MaxDepth = 2;

    /// <summary>
    /// Shares the grammar's comparer, so dashboard paths compare exactly as the general grammar
    /// compares them.
    /// </summary>
    public static StringComparer Comparer => FolderPathGrammar.Comparer;

    public static bool TryNormalize(string? path, out string normalized) =>
        FolderPathGrammar.TryNormalize(path, MaxDepth, out normalized);

    public static IReadOnlyList<string> Segments(string path) => FolderPathGrammar.Segments(path);

    public static int Depth(string path) => FolderPathGrammar.Depth(path);

    public static string Name(string path) => FolderPathGrammar.Name(path);

    public static string Parent(string path) => FolderPathGrammar.Parent(path);

    /// <summary>
    /// Fails when the combined path would exceed two levels, e.g. parent "A/B" with name "C".
    /// </summary>
    public static bool TryCombine(string parent, string name, out string combined) =>
        FolderPathGrammar.TryCombine(parent, name, MaxDepth, out combined);

    /// <summary>
    /// Compares under the two-level limit, so a path deeper than that is judged against this
    /// grammar, not the wider one.
    /// </summary>
    public static bool IsSame(string first, string second) =>
        FolderPathGrammar.IsSame(first, second, MaxDepth);

    public static bool IsWithin(string path, string folder) => FolderPathGrammar.IsWithin(path, folder);

    public static string Rebase(string path, string folder, string destination) =>
        FolderPathGrammar.Rebase(path, folder, destination);
}
