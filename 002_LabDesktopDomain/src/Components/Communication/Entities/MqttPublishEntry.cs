using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Entities;

/// <summary>
/// One delivery on a broker: a source — a tag, a variable or an alarm, exactly one named —
/// published on a topic. <see cref="Writable"/>, the direction engaged besides reads, is
/// accepted for tags and variables only.
/// </summary>
public sealed partial class MqttPublishEntry
{
    /// <summary>
    /// Row identity; the Id comparisons in the duplicate checks rely on it, so an entry never
    /// conflicts with itself.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>The broker the source is published on.</summary>
    public Guid BrokerId { get; set; }

    /// <summary>The topic the source is published on. Blank only while no source is set.</summary>
    public string Topic { get; set; } = string.Empty;

    /// <summary>The configured data item the entry posts — the id of a <see cref="Tag"/>. null
    /// when it does not (<see cref="Kind"/>).</summary>
    public Guid? SourceTagId { get; set; }

    /// <summary>The computed variable the entry posts — the id of a <see cref="Variable"/>.
    /// null when it does not.</summary>
    public Guid? SourceVariableId { get; set; }

    /// <summary>The alarm the entry posts — the id of an <see cref="Alarm"/>. null when it does
    /// not.</summary>
    public Guid? SourceAlarmId { get; set; }

    /// <summary>Whether writes arriving on <see cref="WriteTopic"/> are applied to the source.
    /// Only tags and variables take writes; an alarm is read-only.</summary>
    public bool Writable { get; set; }

    /// <summary>
    /// The source's kind with its identity — <see cref="SourceTagId"/>,
    /// <see cref="SourceVariableId"/> or <see cref="SourceAlarmId"/> — which is set; every
    /// writer points an entry through <see cref="Bind"/>, so whichever is set is the whole
    /// statement. null only while none is set.
    /// </summary>
    public ServedSourceKind? Kind
        => SourceTagId is not null ? ServedSourceKind.Tag
            : SourceVariableId is not null ? ServedSourceKind.Variable
            : SourceAlarmId is not null ? ServedSourceKind.Alarm
            : null;

    /// <summary>The source's id — whichever kind it is (null while none).</summary>
    public Guid? SourceId => SourceTagId ?? SourceVariableId ?? SourceAlarmId;

    /// <summary>Whether the entry publishes a source at all.</summary>
    public bool HasSource => Kind is not null;

    /// <summary>
    /// Whether the source's kind takes writes — tags and variables do, an alarm is read-only.
    /// </summary>
    public bool KindTakesWrites => Kind is ServedSourceKind.Tag or ServedSourceKind.Variable;

    /// <summary>The topic write events arrive on —
    /// <see cref="MqttPublishTopic.WriteTopicOf"/> of <see cref="Topic"/>. Blank where the topic is.</summary>
    public string WriteTopic => Topic.Length > 0 ? MqttPublishTopic.WriteTopicOf(Topic) : string.Empty;

    /// <summary>Points this entry at the source of the given kind — the one place the trio is
    /// written together.</summary>
    public void Bind(ServedSourceKind? kind, Guid? id)
    {
        // Guid.Empty counts as no source, just like null.
        var bound = id is { } source && source != Guid.Empty ? source : (Guid?)null;
        // A null kind, or a kind without a usable id, clears all three ids, leaving the entry
        // unbound.
        SourceTagId = kind is ServedSourceKind.Tag ? bound : null;
        SourceVariableId = kind is ServedSourceKind.Variable ? bound : null;
        SourceAlarmId = kind is ServedSourceKind.Alarm ? bound : null;
    }

    /// <summary>Trims the topic — the source's names are guids, nothing to trim.</summary>
    public void Normalize()
        => Topic = Topic?.Trim() ?? string.Empty;

    /// <summary>
    /// Whether the entry can be stored as it stands: the broker set, writes only with a source
    /// that takes them, a well-formed topic, and a topic wherever a source is set.
    /// </summary>
    public MqttPublishRefusal? CheckStorable()
    {
        // The broker is checked first: without one, no other rule on the same broker can be
        // judged.
        if (BrokerId == Guid.Empty) return MqttPublishRefusal.For(MqttPublishRefusalReason.BrokerMissing);
        if (Writable && !HasSource) return MqttPublishRefusal.For(MqttPublishRefusalReason.SourceRequiredForWrites);
        // This is reached only with a source, so a writable alarm fails here.
        if (Writable && !KindTakesWrites) return MqttPublishRefusal.For(MqttPublishRefusalReason.SourceNotWritable);
        // A blank topic skips the shape check; whether blank is allowed depends on the source and
        // is decided on the next line.
        if (Topic.Length > 0 && MqttPublishTopic.Check(Topic) is { } reason) return MqttPublishRefusal.For(reason);
        if (HasSource && Topic.Length == 0)
            return MqttPublishRefusal.For(MqttPublishRefusalReason.TopicRequired);
        return null;
    }

    /// <summary>
    /// Whether another entry on the same broker publishes the same source as the same kind.
    /// </summary>
    public bool PublishesSameSource(MqttPublishEntry other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // An unbound entry never counts as a duplicate, so several blank rows may coexist.
        return other.Id != Id && other.BrokerId == BrokerId && HasSource
            && other.Kind == Kind && other.SourceId == SourceId;
    }

    /// <summary>
    /// Whether another entry on the same broker publishes on the same topic. Blank topics are
    /// never compared.
    /// </summary>
    public bool PublishesSameTopic(MqttPublishEntry other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Comparison is ordinal: topics that differ only in case are distinct, as MQTT treats
        // them.
        return other.Id != Id && other.BrokerId == BrokerId
            && Topic.Length > 0 && string.Equals(other.Topic, Topic, StringComparison.Ordinal);
    }

    /// <summary>
    /// Whether the two entries' topics collide across directions on the same broker: this
    /// entry's topic is the other's write topic, or this entry's write topic is the other's
    /// topic. Blank topics are never compared.
    /// </summary>
    public bool PublishesOnWriteTopicOf(MqttPublishEntry other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Both directions are checked, so the result is the same whichever of the two entries is
        // tested first.
        return other.Id != Id && other.BrokerId == BrokerId
            && Topic.Length > 0 && other.Topic.Length > 0
            && (string.Equals(Topic, other.WriteTopic, StringComparison.Ordinal)
                || string.Equals(WriteTopic, other.Topic, StringComparison.Ordinal));
    }

    public MqttPublishEntry() { }

    /// <summary>A copy with the same identity and every value.</summary>
    public MqttPublishEntry(MqttPublishEntry source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Identity and broker are copied only by this constructor; CopyStateFrom leaves both alone
        // so an edit can be applied back onto the stored row.
        Id = source.Id;
        BrokerId = source.BrokerId;
        CopyStateFrom(source);
    }

    /// <summary>Copies the source's values except its <see cref="Id"/> and <see cref="BrokerId"/>.</summary>
    public void CopyStateFrom(MqttPublishEntry source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The three ids are copied as they stand without going through Bind, so a source holding
        // several ids keeps all of them.
        SourceTagId = source.SourceTagId;
        SourceVariableId = source.SourceVariableId;
        SourceAlarmId = source.SourceAlarmId;
        Topic = source.Topic;
        Writable = source.Writable;
    }
}
