namespace Lab.Desktop.Domain.Components.Communication.Primitives;

public sealed record TagReading(
    object? Raw,
    bool Good,
    DateTimeOffset? SourceTimestamp,
    DateTimeOffset? ApplicationTimestamp,
    object? LastGoodRaw,
    DateTimeOffset? LastGoodSourceTimestamp,
    DateTimeOffset? LastGoodApplicationTimestamp)
{
    public static TagReading Empty { get; } = new(null, false, null, null, null, null, null);

    // A read the live driver silenced: not good, with nothing current; the prior reading and its
    // timestamps move into the last-good slots.
    public bool WentSilent { get; init; }

    /// <summary>
    /// Unlike a bad Next, this also moves the current value into the last-good slots, even when
    /// that value was not good, and it keeps the prior timestamps as the current ones.
    /// </summary>
    public TagReading Silenced() => new(null, false, SourceTimestamp, ApplicationTimestamp, Raw, SourceTimestamp, ApplicationTimestamp) { WentSilent = true };

    public TagReading Next(
        object? raw,
        bool good,
        DateTimeOffset? source,
        DateTimeOffset? application)
    {
        // A good read refreshes both the current slots and the last-good slots. A bad read keeps
        // its raw value as current but carries the earlier last-good slots forward unchanged.
        return good
            ? new TagReading(raw, true, source, application, raw, source, application)
            : new TagReading(raw, false, source, application, LastGoodRaw, LastGoodSourceTimestamp, LastGoodApplicationTimestamp);
    }
}
