/*
 * Saves, enables or disables, and deletes action definitions. Saving takes the whole draft, the
 * other calls only an id, and only SetActionEnabledAsync returns a bool.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Features.Logic.Definitions;

namespace Lab.Desktop.Domain.Features.Logic.Abstractions;

public interface IActionService
{
    Task SaveActionAsync(ActionDefinition draft, CancellationToken cancellationToken = default);

    Task<bool> SetActionEnabledAsync(Guid id, bool enabled, CancellationToken cancellationToken = default);

    Task DeleteActionAsync(Guid id, CancellationToken cancellationToken = default);
}
