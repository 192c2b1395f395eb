/*
 * Holds one channel's reading for the connector as an immutable record, so whole snapshots compare
 * by value. Of builds a snapshot from a presented TagSnapshot. CarryingLastGoodFrom keeps the last
 * good value and its timestamps across readings taken while communication is bad.
 */
namespace Lab.Desktop.Application.Presentation.Connector;

using Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>
/// The connector's view of one channel, written for it and compared wholesale.
/// </summary>
internal sealed record ChannelReadingSnapshot(
	object Raw,
	bool IsLive,
	bool CommunicationGood,
	DateTimeOffset? SourceTimestamp,
	DateTimeOffset? ApplicationTimestamp,
	object LastGoodRaw = null,
	DateTimeOffset? LastGoodSourceTimestamp = null,
	DateTimeOffset? LastGoodApplicationTimestamp = null,
	bool WentSilent = false,
	bool AwaitingFirstValue = false,
	DateTimeOffset? ReadAt = null)
{
	/// <summary>
	/// All defaults: no raw value, not live, communication not good, and no timestamps.
	/// </summary>
	public static ChannelReadingSnapshot Empty { get; } = new(default, default, default, default, default);

	public static ChannelReadingSnapshot Of(TagSnapshot presented)
	{
		ArgumentNullException.ThrowIfNull(presented);
		TagReading reading = presented.Reading;

		// IsLive only says a raw value is present, regardless of CommunicationGood;
		// AwaitingFirstValue and ReadAt keep their defaults here.
		return new ChannelReadingSnapshot(
			Raw: reading.Raw,
			IsLive: reading.Raw is not null,
			CommunicationGood: presented.Communicating,
			SourceTimestamp: reading.SourceTimestamp,
			ApplicationTimestamp: reading.ApplicationTimestamp,
			LastGoodRaw: reading.LastGoodRaw,
			LastGoodSourceTimestamp: reading.LastGoodSourceTimestamp,
			LastGoodApplicationTimestamp: reading.LastGoodApplicationTimestamp,
			WentSilent: presented.WentSilent);
	}

	/// <summary>This reading with its last good value, taken from <paramref name="previous"/> when this one is bad.</summary>
	public ChannelReadingSnapshot CarryingLastGoodFrom(ChannelReadingSnapshot previous)
	{
		// While communication is bad, the previous snapshot's last-good fields replace this one's;
		// while it is good, the current raw value and timestamps become the new last good.
		if (!CommunicationGood)
		{
			return this with
			{
				LastGoodRaw = previous.LastGoodRaw,
				LastGoodSourceTimestamp = previous.LastGoodSourceTimestamp,
				LastGoodApplicationTimestamp = previous.LastGoodApplicationTimestamp
			};
		}

		return this with
		{
			LastGoodRaw = Raw,
			LastGoodSourceTimestamp = SourceTimestamp,
			LastGoodApplicationTimestamp = ApplicationTimestamp
		};
	}
}
