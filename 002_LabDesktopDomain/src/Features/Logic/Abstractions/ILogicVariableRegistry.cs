/*
 * Holds variable definitions, looked up by key or by path with nullable results. It is told of
 * saves and deletions, and deletion goes by Guid rather than by key.
 */
using System;
using System.Collections.Generic;
using Lab.Desktop.Domain.Features.Logic.Definitions;

namespace Lab.Desktop.Domain.Features.Logic.Abstractions;

public interface ILogicVariableRegistry
{
    IReadOnlyList<VariableDefinition> Variables { get; }

    VariableDefinition? ResolveVariableByKey(string key);

    VariableDefinition? ResolveVariableByPath(string path);

    void NotifySaved(VariableDefinition draft);

    void NotifyDeleted(Guid id);
}
