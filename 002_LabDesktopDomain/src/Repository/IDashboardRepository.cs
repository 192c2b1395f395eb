using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Lab.Desktop.Domain.Repository;

/// <summary>
/// Dashboard collection persistence. The repository decouples the
/// dashboard service from the concrete format.
/// </summary>
public interface IDashboardRepository {
  /// <summary>
  /// Returns dashboards only; type overrides are stored elsewhere.
  /// </summary>
  Task<IReadOnlyList<DashboardDefinition>>
      GetAllAsync(CancellationToken cancellationToken = default);

  Task<DashboardDefinition?> GetAsync(Guid id,
                                      CancellationToken cancellationToken =
                                          default);

  Task SaveAsync(DashboardDefinition dashboard,
                 CancellationToken cancellationToken = default);

  /// <summary>
  /// Deletes the definition.
  /// </summary>
  Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
