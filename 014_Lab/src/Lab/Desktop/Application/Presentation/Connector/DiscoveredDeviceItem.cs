using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>The Connector dialog's working copy of a discovered device.</summary>
/// <remarks>
/// The discovered original (<see cref="Source"/>) is never edited; the dialog reads it for the
/// device's name, endpoint and points. The user's choice lives on the tag items, and
/// <see cref="SelectedTags"/> collects the chosen tags as a fresh list.
/// </remarks>
public sealed class DiscoveredDeviceItem
{
	/// <summary>The configured device's channel count at the last comparison.</summary>
	private int _channelsCheckedAgainst;

	/// <summary>
	/// Set only by OfDeviceScan; when true the item never rematches, never appends to another
	/// device, and re-checks its points in DropTaken.
	/// </summary>
	private readonly bool _ownPoints;

	/// <summary>A discovered device, offered against the configured device it matches, if any.</summary>
	public DiscoveredDeviceItem(Device source, DeviceNode? existingDevice = null)
	{
		Source = source;
		Endpoint = source.BaseUri;
		Name = source.Name;
		ExistingDevice = existingDevice;
		OfferedCount = source.Tags.Count;
		Tags = OfferedOn(source, existingDevice);
	}

	/// <summary>A configured device's own scan: it offers the discovered points the device does not have yet.</summary>
	private DiscoveredDeviceItem(Device source, DeviceNode device, bool ownPoints)
	{
		Source = source;
		Endpoint = device.Endpoint;
		Name = device.Name;
		ExistingDevice = device;
		OfferedCount = source.Tags.Count;
		_ownPoints = ownPoints;
		// Baseline for DropTaken: a later pass does work only when the configured device's channel
		// count differs from this.
		_channelsCheckedAgainst = device.Channels.Count;
		Tags = DevicePointIdentity.NotYetOn(source.Tags, device.ToDevice(), source.BrowsedNamespaceUris)
			.Select(t => new DiscoveredTagItem(t)).ToList();
	}

	/// <summary>The scan of a configured device: its points are compared against the device's own channels.</summary>
	public static DiscoveredDeviceItem OfDeviceScan(Device source, DeviceNode device)
	{
		ArgumentNullException.ThrowIfNull(source);
		ArgumentNullException.ThrowIfNull(device);
		return new DiscoveredDeviceItem(source, device, ownPoints: true);
	}

	/// <summary>Re-evaluates the work list against the channels added since the last pass.</summary>
	/// <returns>Whether any point was dropped.</returns>
	public bool DropTaken()
	{
		// Equal channel counts mean nothing was added since the last pass, so the work list is
		// kept as is.
		if (!_ownPoints || ExistingDevice is not { } device || device.Channels.Count == _channelsCheckedAgainst)
		{
			return false;
		}
		_channelsCheckedAgainst = device.Channels.Count;
		var source = device.ToDevice();
		// Points are compared by reference, since NotYetOn returns the very Tag objects it was
		// given; a tag stays only if it is still lacking on the device.
		var lacking = DevicePointIdentity.NotYetOn(Tags.Select(t => t.Source), source, Source.BrowsedNamespaceUris)
			.ToHashSet(ReferenceEqualityComparer.Instance);
		return Tags.RemoveAll(t => !lacking.Contains(t.Source)) > 0;
	}

	/// <summary>
	/// Each device kind decides "already there" in its own way; with no configured device, or one
	/// of another kind, every discovered point is offered.
	/// </summary>
	private static List<DiscoveredTagItem> OfferedOn(Device source, DeviceNode? existingDevice) => existingDevice switch
	{
		{ IsMatter: true } device
			=> MatterDevicePoints.NotYetOn(source.Tags, device.Channels).Select(t => new DiscoveredTagItem(t)).ToList(),
		{ IsSnmp: true } device
			=> SnmpDevicePoints.NotYetOn(source.Tags, device.Channels).Select(t => new DiscoveredTagItem(t)).ToList(),
		{ IsFile: true } device
			=> FileDevicePoints.NotYetOn(source.Tags, device).Select(t => new DiscoveredTagItem(t)).ToList(),
		{ IsDatabase: true } device
			=> DatabaseDevicePoints.NotYetOn(source.Tags, device).Select(t => new DiscoveredTagItem(t)).ToList(),
		{ IsS7ByName: true } device
			=> DevicePointIdentity.NotYetOn(source.Tags, device.ToDevice(), namespaceUris: null).Select(t => new DiscoveredTagItem(t)).ToList(),
		_ => source.Tags.Select(t => new DiscoveredTagItem(t)).ToList(),
	};

	public Device Source { get; }

	public string Endpoint { get; }

	public string Name { get; set; }

	public DeviceNode? ExistingDevice { get; private set; }

	/// <summary>Matches the device anew against a configured device and rebuilds the offered points; a configured device's own scan never rematches.</summary>
	public bool Rematch(DeviceNode? existingDevice)
	{
		// Rematching to the same configured device would rebuild Tags and throw away the user's
		// picks, so it is skipped.
		if (_ownPoints || ReferenceEquals(existingDevice, ExistingDevice))
		{
			return false;
		}
		ExistingDevice = existingDevice;
		// A new match rebuilds the list, so every point starts selected again.
		Tags = OfferedOn(Source, existingDevice);
		return true;
	}

	public bool IsAlreadyConfigured => ExistingDevice is not null;

	/// <summary>Adding appends to the configured device — a Matter, SNMP, file, database or S7 by-name device.</summary>
	public bool AddsToExistingDevice => !_ownPoints && ExistingDevice is { IsMatter: true } or { IsSnmp: true } or { IsFile: true } or { IsDatabase: true } or { IsS7ByName: true };

	public int OfferedCount { get; }

	public List<DiscoveredTagItem> Tags { get; private set; }

	/// <summary>The drawer's tag list as a symbol tree; <see langword="null"/> when the device's points are not a tree.</summary>
	public IReadOnlyList<DiscoveredTagRow>? TagTree => DiscoveredTagTree.Rows(Source, Tags);

	/// <summary>The number of points this device will contribute when you configure it.</summary>
	public int SelectedCount => Tags.Count(t => t.IsSelected);

	public IReadOnlyList<Tag> SelectedTags
	{
		get
		{
			// A new list on each read; later toggles or drops do not change a list already handed
			// out.
			return [.. Tags.Where(t => t.IsSelected).Select(t => t.Source)];
		}
	}

	/// <summary>Removes the chosen points, so none is offered again.</summary>
	public void DropSelected() => Tags.RemoveAll(t => t.IsSelected);

	public string SelectionSummary(Microsoft.Extensions.Localization.IStringLocalizer text)
	{
		ArgumentNullException.ThrowIfNull(text);
		// A single point takes its own resource, since "n of 1" reads differently from the plural
		// form.
		return Tags.Count == 1
			? text["Scan_SelectedOfOneTag", SelectedCount]
			: text["Scan_SelectedOfTags", SelectedCount, Tags.Count];
	}
}
