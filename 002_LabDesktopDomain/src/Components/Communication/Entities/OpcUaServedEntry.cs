using System;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Entities;

/// <summary>
/// One entry of an OPC UA server's address space, pointing at a platform tag, plant variable, alarm or
/// command. The source is stored as a set of nullable ids, at most one of which is set.
/// </summary>
public sealed partial class OpcUaServedEntry
{
    /// <summary>
    /// A fresh Guid is drawn for each new instance. The copy constructor overwrites it with the
    /// source's id.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>The platform tag the entry serves (<c>ServedSourceKind.Tag</c>).</summary>
    public Guid? SourceTagId { get; set; }

    /// <summary>The plant variable the entry serves (<c>ServedSourceKind.Variable</c>).</summary>
    public Guid? SourceVariableId { get; set; }

    /// <summary>The alarm the entry serves (<c>ServedSourceKind.Alarm</c>).</summary>
    public Guid? SourceAlarmId { get; set; }

    /// <summary>The command the entry serves (<c>ServedSourceKind.Command</c>).</summary>
    public Guid? SourceCommandId { get; set; }

    /// <summary>
    /// Whether the entry's value is writable remotely. Only the entry kinds that take writes
    /// (<see cref="KindTakesWrites"/>) may be stored writable.
    /// </summary>
    public bool Writable { get; set; }

    /// <summary>
    /// Which kind of referent this entry serves, derived from which of the four pointers is set rather than
    /// stored alongside them — there is no way for a row to disagree about its own kind. Null for an entry
    /// with no source at all.
    /// </summary>
    public ServedSourceKind? Kind => SourceTagId  is not null ? ServedSourceKind.Tag
                                   : SourceVariableId is not null ? ServedSourceKind.Variable
                                   : SourceAlarmId    is not null ? ServedSourceKind.Alarm
                                   : SourceCommandId  is not null ? ServedSourceKind.Command
                                   : null;

    /// <summary>The source's id, whichever kind it is, or null.</summary>
    public Guid? SourceId => SourceTagId ?? SourceVariableId ?? SourceAlarmId ?? SourceCommandId;

    /// <summary>Whether the entry serves a source at all.</summary>
    public bool HasSource => Kind is not null;

    /// <summary>
    /// Whether a remote write into this entry actuates its source. The same fact <see cref="CheckStorable"/>
    /// gates, so a stored entry and a served write can never disagree about it.
    /// </summary>
    public bool KindTakesWrites => Kind is ServedSourceKind.Tag or ServedSourceKind.Variable or ServedSourceKind.Alarm;

    /// <summary>
    /// Points the entry at a source — its id in the column the kind names, and nulls in the other three.
    /// Null, an empty kind or an empty id binds "no source".
    /// </summary>
    public void Bind(ServedSourceKind? kind, Guid? id)
    {
        // An empty Guid counts as "no source", so Bind(Tag, Guid.Empty) leaves all four pointers
        // null, exactly as Bind(null, id) does.
        var value = id is { } given && given != Guid.Empty ? (Guid?) given : null;
        // All four pointers are assigned on every call. Rebinding from Alarm to Tag therefore also
        // clears the old alarm id, and at most one pointer is set afterwards.
        SourceTagId      = kind == ServedSourceKind.Tag      ? value : null;
        SourceVariableId = kind == ServedSourceKind.Variable ? value : null;
        SourceAlarmId    = kind == ServedSourceKind.Alarm    ? value : null;
        SourceCommandId  = kind == ServedSourceKind.Command  ? value : null;
    }

    /// <summary>
    /// The refusal a stored entry violates, or null when it is admissible: a writable entry needs a source,
    /// and that source's kind must take writes.
    /// </summary>
    public OpcUaServedRefusal? CheckStorable() =>
        Writable && !HasSource ? OpcUaServedRefusal.For(OpcUaServedRefusalReason.SourceRequiredForWrites) :
        Writable && !KindTakesWrites ? OpcUaServedRefusal.For(OpcUaServedRefusalReason.SourceNotWritable) :
        null;

    /// <summary>
    /// Whether <paramref name="other"/> serves the same source as this entry — the same <see cref="Kind"/>
    /// and the same id. Always false when <paramref name="other"/> has this entry's id: a stored row is never
    /// its own duplicate.
    /// </summary>
    public bool ServesSameSource(OpcUaServedEntry other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Comparing Kind as well as SourceId keeps a tag and a variable that happen to share a
        // Guid from counting as duplicates. The Id check makes an entry compared with itself, or
        // with a copy carrying its id, never a duplicate.
        return other.Id != Id && HasSource
            && other.Kind == Kind
            && other.SourceId == SourceId;
    }

    /// <summary>
    /// A new entry has no source and is not writable, so CheckStorable returns null for it.
    /// </summary>
    public OpcUaServedEntry()
    {
    }

    /// <summary>A copy of <paramref name="source"/>, id included.</summary>
    public OpcUaServedEntry(OpcUaServedEntry source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The id is copied here rather than in CopyStateFrom, so that method can refresh an
        // existing row's state without changing its identity.
        Id = source.Id;
        CopyStateFrom(source);
    }

    /// <summary>Makes this entry a copy of <paramref name="source"/> — every property but the id.</summary>
    public void CopyStateFrom(OpcUaServedEntry source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The pointers are copied field by field rather than through Bind, so the copy keeps the
        // same Kind and SourceId as the source.
        SourceTagId      = source.SourceTagId;
        SourceVariableId = source.SourceVariableId;
        SourceAlarmId    = source.SourceAlarmId;
        SourceCommandId  = source.SourceCommandId;
        // Writable is copied together with the pointers, so the copy gets the same CheckStorable
        // result as the source.
        Writable         = source.Writable;
    }
}
