using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// One <see cref="MqttPublishEntry"/> as a row the browser table edits to the server.
/// </summary>
public sealed class MqttPublishRow : IAutosavedRow<MqttPublishEntry>
{
    /// <summary>The access choices a row offers.</summary>
    public static IReadOnlyList<TagAccessType> Accesses { get; } =
    [
        TagAccessType.ReadOnly,
        TagAccessType.ReadAndWrite
    ];

    /// <summary>
    /// Id and BrokerId are fixed here and never reloaded, so a save that comes back with other
    /// values changes only the editable fields.
    /// </summary>
    public MqttPublishRow(MqttPublishEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        Id = entry.Id;
        BrokerId = entry.BrokerId;
        LoadFrom(entry);
    }

    /// <summary>The topic the row publishes under.</summary>
    public string Topic { get; set; } = string.Empty;

    /// <inheritdoc />
    public Guid Id { get; }

    /// <summary>The broker node that owns the row.</summary>
    public Guid BrokerId { get; }

    /// <summary>The kind of source (<c>null</c> until one is picked).</summary>
    public ServedSourceKind? SourceKind { get; private set; }

    /// <summary>The picked source (<c>null</c> for a folder).</summary>
    public Guid? SourceId { get; private set; }

    /// <summary>Read and/or write.</summary>
    public TagAccessType Access { get; set; }

    /// <summary>Why the server refused the last save — <c>null</c> when it did not.</summary>
    public MqttPublishRefusal? Refusal { get; set; }

    /// <inheritdoc />
    bool IAutosavedRow<MqttPublishEntry>.Refused => Refusal is not null;

    /// <summary>Whether the row writes.</summary>
    public bool Writable => Access != TagAccessType.ReadOnly;

    /// <summary>
    /// Whether the picked kind offers <see cref="TagAccessType.WriteOnly"/> at all. A device tag
    /// alone does — a variable or an alarm is read-only here.
    /// </summary>
    public bool KindTakesWrites
        => SourceKind is ServedSourceKind.Tag or ServedSourceKind.Tag;

    /// <summary>
    /// Where a client writes what this row serves back. Empty while the publish topic is.
    /// </summary>
    public string WriteTopic
    {
        get
        {
            // A null or all-blank topic gives no write topic; " " trims to empty and returns
            // empty.
            var topic = Topic?.Trim() ?? string.Empty;
            return topic.Length == 0 ? string.Empty : MqttPublishTopic.WriteTopicOf(topic);
        }
    }

    /// <summary>The picked source as the browser names it.</summary>
    public string SourceKey
        => ServedSourceChoice.KeyFor(SourceKind, SourceId);

    /// <summary>
    /// Picks the source the browser names. A row whose topic is still the previous suggestion
    /// drops it.
    /// </summary>
    public void PickSource(string key, string suggestedBefore)
    {
        (SourceKind, SourceId) = ServedSourceChoice.Parse(key);

        // Picking a variable or an alarm drops Access to None, so a row never saves as writable on
        // a kind that takes no writes.
        if (!KindTakesWrites)
            Access = TagAccessType.ReadOnly;

        // A topic the user typed is kept; an empty one or one that still equals the old suggestion
        // is cleared so a fresh one can be suggested.
        if (Topic.Length == 0 || string.Equals(Topic, suggestedBefore, StringComparison.Ordinal))
            Topic = string.Empty;
    }

    /// <inheritdoc />
    public void LoadFrom(MqttPublishEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        SourceKind = entry.Kind;
        SourceId = entry.SourceId;
        Topic = entry.Topic;
        // The entry stores one flag, so any access other than None comes back as Read | Write.
        Access = entry.Writable ? TagAccessType.ReadAndWrite : TagAccessType.ReadOnly;
        // A successful load clears the refusal kept from an earlier save.
        Refusal = null;
    }

    /// <inheritdoc />
    public MqttPublishEntry ToEntry()
    {
        var entry = new MqttPublishEntry { Id = Id, BrokerId = BrokerId };
        // The topic is trimmed on save, so " a/b " is saved as "a/b".
        entry.Topic = Topic?.Trim() ?? string.Empty;
        entry.Writable = Writable;
        entry.Bind(SourceKind, SourceId);
        return entry;
    }
}
