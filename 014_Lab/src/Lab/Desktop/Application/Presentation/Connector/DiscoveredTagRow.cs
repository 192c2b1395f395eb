using Lab.Desktop.Domain.Components.Communication.Entities;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>One row of the dialog's drawer: a folder or a tag.</summary>
public sealed class DiscoveredTagRow
{
	internal DiscoveredTagRow(string key, int depth, string label, DiscoveredTagItem? leaf, IReadOnlyList<DiscoveredTagItem> leaves)
	{
		Key = key;
		Depth = depth;
		Label = label;
		Leaf = leaf;
		Leaves = leaves;
	}

	/// <summary>Identity: a folder's name path, or a tag's folder path and id.</summary>
	public string Key { get; }

	public int Depth { get; }

	/// <summary>The name shown at this level: the tag's name, or the folder's segment.</summary>
	public string Label { get; }

	/// <summary>The tag this row presents as itself; <see langword="null"/> on a folder.</summary>
	public DiscoveredTagItem? Leaf { get; }

	/// <summary>The tags under this row: itself, or every tag in the folder.</summary>
	public IReadOnlyList<DiscoveredTagItem> Leaves { get; }

	public bool IsBranch => Leaf is null;

	/// <summary>A folder is chosen when all of its tags are.</summary>
	public bool IsSelected => Leaf is not null ? Leaf.IsSelected : Leaves.Count > 0 && Leaves.All(leaf => leaf.IsSelected);

	/// <summary>
	/// On a folder this sets every tag beneath it, nested folders included; on a tag, only that
	/// tag.
	/// </summary>
	public void Select(bool selected)
	{
		foreach (var leaf in Leaves)
		{
			leaf.IsSelected = selected;
		}
	}

	public string TypeText => Leaf?.TypeText ?? string.Empty;

	public string AccessText(IStringLocalizer text) => Leaf?.AccessText(text) ?? string.Empty;

	/// <summary>"n of m selected" under a folder; <see langword="null"/> on a tag.</summary>
	public string? BranchSummary(IStringLocalizer text)
	{
		ArgumentNullException.ThrowIfNull(text);
		if (!IsBranch)
		{
			return null;
		}
		var selected = Leaves.Count(leaf => leaf.IsSelected);
		// The single-tag form mirrors the device summary's, so both use the same resource keys.
		return Leaves.Count == 1
			? text["Scan_SelectedOfOneTag", selected]
			: text["Scan_SelectedOfTags", selected, Leaves.Count];
	}
}
