using System.ComponentModel.DataAnnotations.Schema;

using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Domain.Features.Process.Sessions;

/// <summary>
/// One stored metadata value as it stood when a run froze — the value plus
/// exactly the template data (id, name, kind) needed to display it, so the
/// persisted <c>RunMetadataValues</c> table remains the producer fact while
/// templates may evolve independently.
/// </summary>
public sealed record FrozenMetadataValue(
    Guid? FieldId,
    string Name,
    MetadataFieldKind Kind,
    string Value)
{
  /// <summary>
  /// Freezes a stored row — the field id comes off
  /// <see cref="RunMetadataValue.SourceMetadataFieldId"/>, the rest off the row itself.
  /// </summary>
  public static FrozenMetadataValue From(RunMetadataValue row)
  {
    // A null row is rejected before any of its fields is read.
    ArgumentNullException.ThrowIfNull(row);
    return new FrozenMetadataValue(
        row.SourceMetadataFieldId,
        row.Name,
        row.Kind,
        row.Value);
  }
}
