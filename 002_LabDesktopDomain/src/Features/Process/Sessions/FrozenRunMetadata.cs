using System.ComponentModel.DataAnnotations.Schema;

using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Domain.Features.Process.Sessions;

/// <summary>
/// A run's captured metadata values as a detached snapshot — the template data
/// each value carried when its run froze, so displaying a run keeps showing
/// what it froze as and cannot move with the template meanwhile.
/// </summary>
/// <remarks>
/// Immutable: built once from the run's <see cref="RunMetadataValue"/> rows
/// (ordered by their frozen field order) and never edited — no setter and no
/// mutating method touches these values.
/// </remarks>
public sealed class FrozenRunMetadata
{
  /// <summary>Builds a snapshot over already-frozen values.</summary>
  public FrozenRunMetadata(IReadOnlyList<FrozenMetadataValue> values)
  {
    ArgumentNullException.ThrowIfNull(values);
    this.Values = values;
  }

  /// <summary>A snapshot with no values — a run that froze with nothing
  /// stored, shared since the snapshot is immutable.</summary>
  public static FrozenRunMetadata Empty { get; } =
      new(Array.Empty<FrozenMetadataValue>());

  /// <summary>
  /// The frozen values in their frozen field order — same names, same kinds,
  /// same ids as the run's rows carried at freeze time.
  /// </summary>
  public IReadOnlyList<FrozenMetadataValue> Values { get; }

  /// <summary>
  /// Freezes a run's stored rows, ordered by their frozen field order.
  /// </summary>
  public static FrozenRunMetadata From(
      IEnumerable<RunMetadataValue> rows)
  {
    ArgumentNullException.ThrowIfNull(rows);
    // ToArray detaches the snapshot from the source sequence, so the rows can change later without
    // altering it. OrderBy is stable, so rows with equal Order keep their input order.
    var frozen = rows
        .OrderBy(row => row.Order)
        .Select(FrozenMetadataValue.From)
        .ToArray();
    // An empty input gives back the shared Empty instance instead of a new object.
    return frozen.Length == 0 ? FrozenRunMetadata.Empty : new FrozenRunMetadata(frozen);
  }

  /// <summary>
  /// Resolves the frozen value this run should show for a template field:
  /// first the value stored under <paramref name="fieldId"/>; failing that, a
  /// value stored without a field id whose trimmed name matches
  /// <paramref name="fieldName"/> case-insensitively.
  /// </summary>
  public FrozenMetadataValue? Find(Guid fieldId, string? fieldName)
  {
    // An exact field-id match wins over any name match, even one that comes earlier in the list.
    foreach (var value in this.Values)
    {
      if (value.FieldId == fieldId)
      {
        return value;
      }
    }

    if (!string.IsNullOrWhiteSpace(fieldName))
    {
      var name = fieldName.Trim();
      foreach (var value in this.Values)
      {
        // Only values without a field id are matched by name, so a value tied to another field is
        // never taken over by a matching name.
        if (value.FieldId is null
            && string.Equals(value.Name.Trim(), name, StringComparison.OrdinalIgnoreCase))
        {
          return value;
        }
      }
    }

    // No id match, and the name is blank or matches nothing.
    return null;
  }
}
