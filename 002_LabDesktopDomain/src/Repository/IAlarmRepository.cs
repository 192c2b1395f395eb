using Lab.Desktop.Domain.Features.Logic.Definitions;

namespace Lab.Desktop.Domain.Repository;

/// <summary>
/// Persists the alarm collection without guarding its count. The
/// operator-facing project limit is enforced only by the application service's
/// explicit new-definition path, so existing projects above the recommendation
/// keep opening and saving unchanged.
/// </summary>
public interface IAlarmRepository
{
    /// <summary>
    /// Returns every stored alarm with no count limit.
    /// </summary>
    Task<IReadOnlyList<AlarmDefinition>> GetAllAsync(
        CancellationToken cancellationToken = default);

    Task<AlarmDefinition?> GetAsync(
        Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Saving never enforces the project limit, so large projects still save.
    /// </summary>
    Task SaveAsync(AlarmDefinition alarm,
                   CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid id,
                     CancellationToken cancellationToken = default);
}
