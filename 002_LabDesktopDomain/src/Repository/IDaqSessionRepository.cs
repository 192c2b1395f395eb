/*
 * Declares storage for DaqSession records keyed by Guid, with whole-list reads, paged queries and
 * a separate read for resumable sessions.
 */
using Lab.Desktop.Domain.Features.Process.Sessions;

namespace Lab.Desktop.Domain.Repository;

/// <summary>
/// Persistence of DAQ session records.
/// </summary>
public interface IDaqSessionRepository
{
    Task SaveAsync(DaqSession session, CancellationToken cancellationToken = default);

    Task<DaqSession?> GetAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// DaqSessionState names Created, Running, Held and Saving as its non-terminal states, and a
    /// Saving session already carries its final verdict.
    /// </summary>
    Task<IReadOnlyList<DaqSession>> GetResumableAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DaqSession>> GetAllAsync(CancellationToken cancellationToken = default);

    Task<DaqSessionPage> QueryAsync(DaqSessionQuery query, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
