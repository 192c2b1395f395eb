using System;
using System.Collections.Generic;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>
/// Editable rows of one datalog header — the channel choices and the extra
/// metadata fields. Rows are new each session and committed into the
/// domain entity when the operator saves.
/// </summary>
public sealed class DatalogChannelRow
{
    /// <summary>
    /// The row wraps the entity without copying, so every edit goes straight into the entity the
    /// save commits.
    /// </summary>
    public DatalogChannelRow(DatalogChannel entity) => Entity = entity;

    /// <summary>The underlying domain entity the save commits into.</summary>
    public DatalogChannel Entity { get; }

    public Guid ChannelId { get => Entity.ChannelId; set => Entity.ChannelId = value; }
}

public sealed class MetadataFieldRow
{
    /// <summary>
    /// Edits write through to the wrapped entity; the row holds no state of its own.
    /// </summary>
    public MetadataFieldRow(MetadataField entity) => Entity = entity;

    public MetadataField Entity { get; }

    public string Name { get => Entity.Name; set => Entity.Name = value; }

    /// <summary>
    /// The kinds are listed once for every row, in enum declaration order.
    /// </summary>
    public static IReadOnlyList<MetadataFieldKind> Kinds { get; } = Enum.GetValues<MetadataFieldKind>();

    public MetadataFieldKind Kind { get => Entity.Kind; set => Entity.Kind = value; }

    public bool Required { get => Entity.Required; set => Entity.Required = value; }
}
