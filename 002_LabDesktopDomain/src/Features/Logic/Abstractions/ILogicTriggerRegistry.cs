/*
 * Holds trigger definitions, with a lookup by id that may return null and Notify methods for saves
 * and deletions.
 */
using System;
using System.Collections.Generic;
using Lab.Desktop.Domain.Features.Logic.Definitions;

namespace Lab.Desktop.Domain.Features.Logic.Abstractions;

public interface ILogicTriggerRegistry
{
    IReadOnlyList<TriggerDefinition> Triggers { get; }

    TriggerDefinition? ResolveTriggerById(Guid id);

    void NotifyTriggerSaved(TriggerDefinition draft);

    void NotifyTriggerDeleted(Guid id);
}
