using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// One <see cref="OpcUaServedEntry"/> as a row the browser table edits to the server.
/// </summary>
public sealed class OpcUaServedRow : IAutosavedRow<OpcUaServedEntry>
{
    /// <summary>The access choices a row offers.</summary>
    public static IReadOnlyList<TagAccessType> Accesses { get; } =
    [
        TagAccessType.ReadOnly,
        TagAccessType.ReadAndWrite
    ];

    /// <summary>
    /// Id is fixed here and never reloaded; LoadFrom sets only the editable fields.
    /// </summary>
    public OpcUaServedRow(OpcUaServedEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        Id = entry.Id;
        LoadFrom(entry);
    }

    /// <inheritdoc />
    public Guid Id { get; }

    /// <summary>The kind of source (<c>null</c> until one is picked).</summary>
    public ServedSourceKind? SourceKind { get; private set; }

    /// <summary>The picked source.</summary>
    public Guid? SourceId { get; private set; }

    /// <summary>Read and/or write.</summary>
    public TagAccessType Access { get; set; }

    /// <summary>Why the server refused the last save — <c>null</c> when it did not.</summary>
    public OpcUaServedRefusal? Refusal { get; set; }

    /// <inheritdoc />
    bool IAutosavedRow<OpcUaServedEntry>.Refused => Refusal is not null;

    /// <summary>Whether the row writes.</summary>
    public bool Writable => Access != TagAccessType.ReadOnly;

    /// <summary>Whether the picked kind offers <see cref="TagAccessType.WriteOnly"/> at all — a device tag or a variable does.</summary>
    public bool KindTakesWrites
        => SourceKind is ServedSourceKind.Tag or ServedSourceKind.Variable;

    /// <summary>
    /// The picked source as the browser names it. Picking a kind that takes no writes
    /// drops the row back to read-only.
    /// </summary>
    public string SourceKey
    {
        get => ServedSourceChoice.KeyFor(SourceKind, SourceId);
        set
        {
            (SourceKind, SourceId) = ServedSourceChoice.Parse(value);

            // Setting a source that takes no writes, such as an alarm, drops Access
            // to None, so the row never saves as writable on it.
            if (!KindTakesWrites)
                Access = TagAccessType.ReadOnly;
        }
    }

    /// <inheritdoc />
    public void LoadFrom(OpcUaServedEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        SourceKind = entry.Kind;
        SourceId = entry.SourceId;
        // The entry stores one flag, so any access other than None comes back as Read | Write.
        Access = entry.Writable ? TagAccessType.ReadAndWrite : TagAccessType.ReadOnly;
        // A successful load clears the refusal kept from an earlier save.
        Refusal = null;
    }

    /// <inheritdoc />
    public OpcUaServedEntry ToEntry()
    {
        // Writable comes from Access, which a non-writing kind has already forced to None.
        var entry = new OpcUaServedEntry { Id = Id, Writable = Writable };
        entry.Bind(SourceKind, SourceId);
        return entry;
    }
}
