/*
 * Builds and caches a two-level folder tree of devices. `Fold` collects mutable builders from
 * declared folder paths and from each device's folder path. `Materialize` then turns them into
 * name-sorted `DeviceFolderNode`s, reusing instances already in `nodesByPath` so node identity
 * survives rebuilds and dropping entries whose paths no longer exist. Each node's aggregates and
 * health are recomputed as its contents are set.
 */
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

public sealed class DeviceFolderNode
{
    public IReadOnlyList<DeviceFolderNode> Children { get; private set; } = Array.Empty<DeviceFolderNode>();
    public IReadOnlyList<DeviceNode> Devices { get; private set; } = Array.Empty<DeviceNode>();
    /// <summary>
    /// Holds this folder's own devices followed by those of every descendant.
    /// </summary>
    public IReadOnlyList<DeviceNode> AllDevices { get; private set; } = Array.Empty<DeviceNode>();
    /// <summary>
    /// Folders come first, then devices, in one mixed list.
    /// </summary>
    public IReadOnlyList<object> Rows { get; private set; } = Array.Empty<object>();

    internal DeviceFolderNode(string path, string name)
    {
        Path = path;
        Name = name;
    }

    public string Path { get; }
    public string Name { get; }
    public string Glyph => NodeGlyphs.Folder;
    public ConnectionHealth Health { get; private set; }

    public string DeviceSummary(IStringLocalizer text) => AllDevices.Count switch
    {
        0 => (string)text["Tree_NoDevices"],
        1 => (string)text["Tree_OneDevice"],
        _ => (string)text["Tree_ManyDevices", AllDevices.Count]!
    };

    /// <summary>
    /// Health is rolled up from `AllDevices` directly, so it does not depend on the children's
    /// health values.
    /// </summary>
    public void RecalculateHealth()
    {
        foreach (var child in Children)
        {
            child.RecalculateHealth();
        }
        Health = ConnectionHealthRollup.Of(AllDevices.Select((device) => device.Health));
    }

    private void SetContents(
        IReadOnlyList<DeviceFolderNode> children,
        IReadOnlyList<DeviceNode> devices)
    {
        Children = children;
        Devices = devices;
        // With no children, the folder's own device list is reused as is.
        AllDevices = children.Count == 0
            ? devices
            : [.. devices, .. children.SelectMany((child) => child.AllDevices)];
        Rows = [.. ((IReadOnlyList<object>)children), .. ((IReadOnlyList<object>)devices)];
        // This assumes the children already have their `AllDevices` set, which `Materialize`
        // guarantees by building children first.
        RecalculateHealth();
    }

    internal static (IReadOnlyList<DeviceFolderNode> Folders, IReadOnlyList<DeviceNode> RootDevices) Fold(
        IEnumerable<DeviceNode> devices,
        IEnumerable<string> declared,
        Dictionary<string, DeviceFolderNode> nodesByPath)
    {
        var builders = new Dictionary<string, Builder>(DeviceFolderPath.Comparer);
        var roots = new List<Builder>();

        Builder? EnsureBuilder(string path)
        {
            Builder? parent = null;
            string? parentPath = null;
            // Only the first two segments are used, so a device in "a/b/c" is filed under "a/b".
            foreach (var name in DeviceFolderPath.Segments(path).Take(2))
            {
                var segmentPath = parentPath is null ? name : parentPath + "/" + name;
                if (!builders.TryGetValue(segmentPath, out var builder))
                {
                    builder = new Builder(segmentPath, name);
                    builders[segmentPath] = builder;
                    (parent?.Children ?? roots).Add(builder);
                }
                parent = builder;
                parentPath = segmentPath;
            }
            // Returns null when the path yields no segments; such a device stays at the root.
            return parent;
        }

        // Declared paths are created first so that folders without devices still appear.
        foreach (var path in declared)
        {
            EnsureBuilder(path);
        }

        var rootDevices = new List<DeviceNode>();
        foreach (var device in devices)
        {
            var folder = EnsureBuilder(device.FolderPath);
            if (folder is null)
            {
                rootDevices.Add(device);
            }
            else
            {
                folder.Devices.Add(device);
            }
        }

        // The stale keys are copied to a list because the dictionary is modified while they are
        // removed.
        foreach (var stale in nodesByPath.Keys.Where((path) => !builders.ContainsKey(path)).ToList())
        {
            nodesByPath.Remove(stale);
        }

        return (Materialize(roots, nodesByPath), rootDevices);
    }

    private static IReadOnlyList<DeviceFolderNode> Materialize(
        List<Builder> builders,
        Dictionary<string, DeviceFolderNode> nodesByPath)
    {
        var folders = new List<DeviceFolderNode>();
        // Folders are sorted by name with the path comparer; devices keep their input order.
        folders.AddRange(builders.OrderBy((builder) => builder.Name, DeviceFolderPath.Comparer).Select(Node));

        DeviceFolderNode Node(Builder builder)
        {
            // Children are materialized first so their `AllDevices` exist before `SetContents`
            // runs on this node.
            var children = Materialize(builder.Children, nodesByPath);
            // An existing node for the path is reused and refilled rather than replaced.
            if (!nodesByPath.TryGetValue(builder.Path, out var folder))
            {
                folder = new DeviceFolderNode(builder.Path, builder.Name);
                nodesByPath[builder.Path] = folder;
            }
            folder.SetContents(children, builder.Devices);
            return folder;
        }

        return [.. folders];
    }

    /// <summary>
    /// A mutable accumulator used only while `Fold` runs.
    /// </summary>
    private sealed class Builder
    {
        public Builder(string path, string name)
        {
            Path = path;
            Name = name;
        }

        public string Path { get; }
        public string Name { get; }
        public List<Builder> Children { get; } = [];
        public List<DeviceNode> Devices { get; } = [];
    }
}
