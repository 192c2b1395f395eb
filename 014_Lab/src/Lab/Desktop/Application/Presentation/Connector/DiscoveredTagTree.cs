using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>A discovered S7 device's points as a tree of their symbolic names.</summary>
/// <remarks>
/// The tree comes from the tags' names alone (<see cref="S7VariableName"/>).
/// Every other device's points come flat — <see langword="null"/> is their list.
/// </remarks>
public static class DiscoveredTagTree
{
	/// <summary>Every row of the drawer, flattened in display order, or <see langword="null"/> when the device's points are not a tree.</summary>
	public static IReadOnlyList<DiscoveredTagRow>? Rows(Device source, IReadOnlyList<DiscoveredTagItem> tags)
	{
		ArgumentNullException.ThrowIfNull(source);
		ArgumentNullException.ThrowIfNull(tags);
		// Only S7 devices accessed by name have symbol paths; every other device gets null and is
		// shown flat.
		if (source.DriverKind != DriverKind.Siemens || source.S7Access != S7Access.ByName)
		{
			return null;
		}
		var root = new Branch(string.Empty, string.Empty);
		foreach (var item in tags)
		{
			// The last level is the tag itself, so only the levels before it become folders; a
			// one-level name sits at the root.
			var levels = Levels(item.Source.Address);
			var node = root;
			for (var i = 0; i < levels.Count - 1; i++)
			{
				node = node.Child(levels[i]);
			}
			node.Add(item);
		}
		// Sized for about one folder row per tag, so the list rarely grows.
		var rows = new List<DiscoveredTagRow>(tags.Count * 2);
		Flatten(root, depth: 0, rows);
		return rows;
	}

	/// <summary>A symbol's names, outermost first: each structure member, then the parts of an element address one by one — <c>arr</c>, <c>[1]</c>, <c>[-5]</c>.</summary>
	public static IReadOnlyList<string> Levels(string name)
	{
		var levels = new List<string>();
		foreach (var part in S7VariableName.Levels(S7VariableName.Canonical(name)))
		{
			var bracket = part.IndexOf('[', StringComparison.Ordinal);
			// A bracket at position 0, or a part not ending in ']', is not an element address and
			// stays one level.
			if (bracket <= 0 || !part.EndsWith(']'))
			{
				levels.Add(part);
				continue;
			}
			levels.Add(part[..bracket]);
			var rest = part[bracket..];
			// Example: "arr[1][-5]" gives "arr", "[1]", "[-5]"; text after the last ']' is kept as
			// one final level.
			while (rest.Length > 0)
			{
				var close = rest.IndexOf(']', StringComparison.Ordinal);
				if (close < 0)
				{
					levels.Add(rest);
					break;
				}
				levels.Add(rest[..(close + 1)]);
				rest = rest[(close + 1)..];
			}
		}
		return levels;
	}

	private static void Flatten(Branch branch, int depth, List<DiscoveredTagRow> rows)
	{
		foreach (var entry in branch.Entries)
		{
			if (entry.Leaf is { } item)
			{
				// The tag's Id is part of the key, so two tags of the same name in one folder
				// still get distinct keys; the newline cannot clash with a name segment.
				rows.Add(new DiscoveredTagRow($"{branch.Key}\n#{item.Source.Id}", depth, item.Name, item, [item]));
				continue;
			}
			var folder = entry.Branch!;
			rows.Add(new DiscoveredTagRow(folder.Key, depth, folder.Label, leaf: null, folder.AllLeaves()));
			// Depth-first, each folder row is followed at once by its contents, in the order they
			// arrived.
			Flatten(folder, depth + 1, rows);
		}
	}

	/// <summary>A name-path folder: its subfolders and tags in arrival order.</summary>
	private sealed class Branch
	{
		private readonly Dictionary<string, Branch> _branches = new(StringComparer.Ordinal);

		public Branch(string key, string label)
		{
			Key = key;
			Label = label;
			Entries = [];
		}

		public string Key { get; }

		public string Label { get; }

		public List<(Branch? Branch, DiscoveredTagItem? Leaf)> Entries { get; }

		public Branch Child(string label)
		{
			if (!_branches.TryGetValue(label, out var branch))
			{
				// Keys join labels with newlines from the root down, so folders of the same name
				// under different parents stay apart.
				branch = new Branch(Key.Length == 0 ? label : $"{Key}\n{label}", label);
				_branches[label] = branch;
				// A folder enters Entries once, at its first tag, which fixes its position among
				// its siblings.
				Entries.Add((branch, Leaf: null));
			}
			return branch;
		}

		public void Add(DiscoveredTagItem leaf) => Entries.Add((Branch: null, leaf));

		public IReadOnlyList<DiscoveredTagItem> AllLeaves()
		{
			var leaves = new List<DiscoveredTagItem>();
			foreach (var entry in Entries)
			{
				if (entry.Leaf is { } leaf)
				{
					leaves.Add(leaf);
				}
				else
				{
					leaves.AddRange(entry.Branch!.AllLeaves());
				}
			}
			return leaves;
		}
	}
}
