using System.ComponentModel.DataAnnotations.Schema;

using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Domain.Features.Process.Sessions;

/// <summary>
/// One page of runs from <see cref="IDaqSessionRepository.GetPageAsync"/>: the
/// matching rows in the query's order plus the TOTAL count the query matches,
/// so the caller can page without fetching rows it will never show.
/// </summary>
/// <param name="Runs">The page's runs.</param>
/// <param name="TotalCount">The number of runs the query matches in all.</param>
/// <param name="MetadataPending">True when run metadata is still being acquired, so
/// metadata-dependent columns of this page are not populated yet.</param>
public sealed record DaqSessionPage(IReadOnlyList<DaqSession> Runs, int TotalCount, bool MetadataPending = false)
{
  /// <summary>A page with no matches and none elsewhere.</summary>
  public static DaqSessionPage Empty { get; } = new([], 0);
}
