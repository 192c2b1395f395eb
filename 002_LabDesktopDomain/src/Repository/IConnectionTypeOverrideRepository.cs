using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Lab.Desktop.Domain.Repository;

/// <summary>
/// Persists the dashboard connector type-override collection, one entry per
/// overridden type key. Keeps
/// <see cref="IDashboardRepository"/>'s dashboards-only contract unchanged.
/// </summary>
public interface IConnectionTypeOverrideRepository {
  /// <summary>
  /// One entry per type key.
  /// </summary>
  Task<IReadOnlyList<ConnectionTypeOverride>> GetAllAsync(
      CancellationToken cancellationToken = default);

  /// <summary>
  /// Replaces any entry with the same type key.
  /// </summary>
  Task SaveAsync(ConnectionTypeOverride value,
                 CancellationToken cancellationToken = default);

  Task DeleteAsync(string typeKey,
                   CancellationToken cancellationToken = default);

}
