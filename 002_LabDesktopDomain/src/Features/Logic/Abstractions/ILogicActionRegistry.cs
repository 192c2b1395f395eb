/*
 * Holds the live set of actions. ResolveActionById may return null and ValidateAction returns a
 * nullable string. RunActionAsync runs an action with a trigger label, and the Notify methods are
 * told of saves and deletions.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Domain.Features.Logic.Abstractions;

public interface ILogicActionRegistry
{
    IReadOnlyList<ActionDefinition> Actions { get; }

    ActionDefinition? ResolveActionById(Guid id);

    string? ValidateAction(ActionDefinition action);

    Task<ActionRunResult> RunActionAsync(
        ActionDefinition action, string trigger, CancellationToken cancellationToken = default);

    void NotifyActionSaved(ActionDefinition draft);

    void NotifyActionDeleted(Guid id);
}
