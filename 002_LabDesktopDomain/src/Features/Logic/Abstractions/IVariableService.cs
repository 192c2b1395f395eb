/*
 * Saves variable drafts and deletes variables by id; unlike the action, alarm and trigger
 * services, it has no enable call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Features.Logic.Definitions;

namespace Lab.Desktop.Domain.Features.Logic.Abstractions;

public interface IVariableService
{
    Task SaveVariableAsync(VariableDefinition draft, CancellationToken cancellationToken = default);

    Task DeleteVariableAsync(Guid id, CancellationToken cancellationToken = default);
}
