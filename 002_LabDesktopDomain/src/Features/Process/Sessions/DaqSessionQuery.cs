using System.ComponentModel.DataAnnotations.Schema;

using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Domain.Features.Process.Sessions;

/// <summary>
/// Filter set for querying runs.
/// </summary>
/// <remarks>
/// <para>
/// Every filter is optional. Null fields are ignored, and all constraints combine with
/// AND.
/// </para>
/// <para>
/// <see cref="UnitId"/> filters on <see cref="DaqSession.UnitId"/>, not on the
/// caller-supplied Bench or station.
/// </para>
/// </remarks>
public sealed class DaqSessionQuery
{
  /// <summary>
  /// Free-text match against the stored metadata values
  /// (<see cref="DaqSession.MetadataSearchText"/>; the query layer applies the
  /// provider-appropriate case-insensitive containment).
  /// </summary>
  public string? TextSearch { get; init; }

  /// <summary>If set, only runs whose lifecycle state is one of these values.</summary>
  public IReadOnlyList<DaqSessionState> States { get; init; } = Array.Empty<DaqSessionState>();

  /// <summary>If set, only runs that ended with this verdict.</summary>
  public RunVerdict? Verdict { get; init; }

  /// <summary>If set, only runs of this unit (<see cref="DaqSession.UnitId"/>).</summary>
  public Guid? UnitId { get; init; }

  /// <summary>
  /// If set, only runs related to this actor (RiDi-1 8.1.2.9): a
  /// <see cref="RunActorKind.User"/> actor filters on the acting user — matched
  /// directly against the run's user id, so a rename cannot empty the user's run
  /// list — an <see cref="RunActorKind.Automatic"/> actor on the non-user runs a
  /// daemon started, and <see cref="RunActorKind.Unrecorded"/> on the
  /// whole-system activity which belongs to no user.
  /// </summary>
  public RunActor? StartedBy { get; init; }

  /// <summary>Inclusive lower bound on <see cref="DaqSession.StartedAt"/> (UTC).</summary>
  public DateTimeOffset? StartedFrom { get; init; }

  /// <summary>Exclusive upper bound on <see cref="DaqSession.StartedAt"/> (UTC).</summary>
  public DateTimeOffset? StartedBefore { get; init; }

  /// <summary>Maximum number of rows to return; <c>0</c> means unbounded. Default 50.</summary>
  public int Limit { get; init; } = 50;

  /// <summary>Rows to skip before the window starts — offset-paging for the
  /// run-history table.</summary>
  public int Offset { get; init; }
}
