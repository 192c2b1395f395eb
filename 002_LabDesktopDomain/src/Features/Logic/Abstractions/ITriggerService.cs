/*
 * Saves, enables or disables, and deletes trigger definitions; only the enable call returns a
 * bool.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Features.Logic.Definitions;

namespace Lab.Desktop.Domain.Features.Logic.Abstractions;

public interface ITriggerService
{
    Task SaveTriggerAsync(TriggerDefinition draft, CancellationToken cancellationToken = default);

    Task<bool> SetTriggerEnabledAsync(Guid id, bool enabled, CancellationToken cancellationToken = default);

    Task DeleteTriggerAsync(Guid id, CancellationToken cancellationToken = default);
}
