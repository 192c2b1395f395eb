using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Features.Logic.Definitions;

namespace Lab.Desktop.Domain.Features.Logic.Primitives;

/// <summary>
/// Path arithmetic for the folder tree.
/// </summary>
public static class LogicFolderPath
{
    /// <summary>The folder's ancestors plus the folder itself, root-most first.</summary>
    public static IReadOnlyList<LogicFolder> Chain(
        IReadOnlyList<LogicFolder> folders, Guid? folderId)
    {
        // A null id or an empty folder list yields an empty chain, so the point sits directly
        // under its root.
        if (folderId is not { } id || folders.Count == 0)
        {
            return [];
        }

        var chain = new List<LogicFolder>(3);
        var current = folders.FirstOrDefault(folder => folder.Id == id);
        // The walk stops after three folders, so a deeper or cyclic parent link can never loop;
        // only the three nearest levels appear in paths.
        for (var step = 0; current is not null && step < 3; step++)
        {
            // Inserting at the front turns the upward walk into root-most-first order.
            chain.Insert(0, current);
            var parent = current.ParentId;
            // A parent id that matches no folder ends the chain there, as if that folder were a
            // root.
            current = parent is { } parentId
                ? folders.FirstOrDefault(folder => folder.Id == parentId)
                : null;
        }

        return chain;
    }

    /// <summary>Path segments from every governing folder root-most first.</summary>
    public static IReadOnlyList<string> Segments(
        IReadOnlyList<LogicFolder> folders, Guid? folderId) =>
        [.. Chain(folders, folderId).Select(folder => TagAddressing.Segment(folder.Name))];

    /// <summary>The writable tag string for a folder point.</summary>
    public static string Address(
        IReadOnlyList<LogicFolder> folders, LogicRoot root, Guid? folderId, string name)
    {
        var segments = Segments(folders, folderId);
        var itemSegments = TagAddressing.Segment(name);
        // With no folders the address is just root and item, e.g. "Process.Pump", otherwise
        // "Process.Area.Line.Pump".
        return segments.Count == 0
            ? $"{root}.{itemSegments}"
            : $"{root}.{string.Join('.', segments)}.{itemSegments}";
    }

    /// <summary>The reader path without the item name.</summary>
    public static string DisplayPath(IReadOnlyList<LogicFolder> folders, Guid? folderId) =>
        string.Join(" / ", Chain(folders, folderId).Select(folder => folder.Name));

    /// <summary>The reader path with the item name.</summary>
    public static string DisplayName(IReadOnlyList<LogicFolder> folders, Guid? folderId, string name)
    {
        var path = DisplayPath(folders, folderId);
        // An empty path means no folders, so the bare name is shown without a leading separator.
        return string.IsNullOrEmpty(path) ? name : path + " / " + name;
    }

    /// <summary>The depth a child of <paramref name="parentId"/> would occupy (a root is 1).</summary>
    public static int DepthOfChild(IReadOnlyList<LogicFolder> folders, Guid? parentId) =>
        parentId is { } id ? Chain(folders, id).Count + 1 : 1;

    /// <summary>The number of levels under <paramref name="folderId"/> (a leaf is 1).</summary>
    public static int HeightOf(
        IReadOnlyList<LogicFolder> folders, LogicSection section, Guid folderId) =>
        HeightOf(folders, section, folderId, 3);

    private static int HeightOf(
        IReadOnlyList<LogicFolder> folders, LogicSection section, Guid folderId, int budget)
    {
        // The budget caps the recursion at three levels, matching the three-step limit in Chain,
        // and stops a cycle from recursing forever.
        if (budget <= 1)
        {
            return 1;
        }

        var tallest = 1;
        foreach (var folder in folders)
        {
            if (folder.Section == section && folder.ParentId == folderId)
            {
                // Children in another section are ignored, so height counts only levels within the
                // same section.
                tallest = Math.Max(tallest, 1 + HeightOf(folders, section, folder.Id, budget - 1));
            }
        }

        return tallest;
    }

    /// <summary>Every folder of a section, in path order (the import-destination list).</summary>
    public static IReadOnlyList<LogicFolder> InSection(
        IReadOnlyList<LogicFolder> folders, LogicSection section) =>
        [.. folders.Where(folder => folder.Section == section)
            .OrderBy(folder => DisplayPath(folders, folder.Id), StringComparer.OrdinalIgnoreCase)];

    /// <summary>The direct children of one folder within a section, in name order.</summary>
    public static IReadOnlyList<LogicFolder> ChildrenOf(
        IReadOnlyList<LogicFolder> folders, LogicSection section, Guid? parentId) =>
        [.. folders.Where(folder => folder.Section == section && folder.ParentId == parentId)
            .OrderBy(folder => folder.Name, StringComparer.OrdinalIgnoreCase)];

    /// <summary>The folder at <paramref name="segments"/> down from a section's root, or null.</summary>
    public static LogicFolder? Find(
        IReadOnlyList<LogicFolder> folders, LogicSection section, IReadOnlyList<string> segments)
    {
        LogicFolder? current = null;
        foreach (var segment in segments)
        {
            var parentId = current?.Id;
            // Names are compared after the same segment mapping Address uses, so a segment taken
            // from an address finds its folder; an empty segment list returns null.
            current = folders.FirstOrDefault(folder =>
                folder.Section == section
                && folder.ParentId == parentId
                && string.Equals(
                    TagAddressing.Segment(folder.Name), segment, StringComparison.Ordinal));
            if (current is null)
            {
                return null;
            }
        }

        return current;
    }
}
