/*
 * Loads, saves and deletes UnitHomeFiling records: GetAllAsync returns them as one list, SaveAsync
 * takes a whole filing and DeleteAsync only its id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Lab.Desktop.Domain.Features.Dashboard.Abstractions;

public interface IUnitHomeFilingService
{
    Task<IReadOnlyList<UnitHomeFiling>> GetAllAsync(
        CancellationToken cancellationToken = default);

    Task SaveAsync(
        UnitHomeFiling filing,
        CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
