using Lab.Desktop.Domain.Components.Communication.Discovery;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>Remembers what a scan reported — the cut and the channels refused — for the note the empty state shows.</summary>
/// <remarks>Every report is passed on unchanged to the inner progress, if any.</remarks>
public sealed class DiscoveryScanFacts : IProgress<DiscoveryProgress>
{
	private readonly IProgress<DiscoveryProgress>? _inner;
	private DiscoveryProgress? _cut;
	private IReadOnlyList<DiscoveryRefusal>? _refusedChannels;

	public DiscoveryScanFacts(IProgress<DiscoveryProgress>? inner = null)
	{
		_inner = inner;
	}

	/// <summary>The last report whose step cuts the list; <see langword="null"/> when no step was cut.</summary>
	public DiscoveryProgress? Cut => Volatile.Read(ref _cut);

	/// <summary>The channels last reported as refused; <see langword="null"/> until a report names any.</summary>
	public IReadOnlyList<DiscoveryRefusal>? RefusedChannels => Volatile.Read(ref _refusedChannels);

	public void Report(DiscoveryProgress value)
	{
		ArgumentNullException.ThrowIfNull(value);
		var refused = value.RefusedChannels;
		// A report naming no refused channels keeps the last non-empty list rather than clearing
		// it.
		if (refused is { Count: > 0 })
		{
			Volatile.Write(ref _refusedChannels, refused);
		}
		// Only reports whose step cuts the list are kept; a later one of these replaces the
		// earlier.
		if (value.Step is { CutsTheList: true })
		{
			Volatile.Write(ref _cut, value);
		}
		// The inner progress is called last, after the facts are recorded, with the report
		// unchanged.
		_inner?.Report(value);
	}
}
