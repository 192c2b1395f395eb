/*
 * Writes values from process logic either to a memory variable or to a tag. Both calls take a
 * source label and an owner Guid, default to an Ordinary write and return a LogicWriteOutcome.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Domain.Features.Logic.Abstractions;

public interface IProcessLogicWriteSink
{
    Task<LogicWriteOutcome> WriteMemoryAsync(
        VariableDefinition variable, object? value, string source, System.Guid owner,
        LogicWriteKind kind = LogicWriteKind.Ordinary,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The tag write takes its engineering value as an object that may be null.
    /// </summary>
    Task<LogicWriteOutcome> WriteTagAsync(
        Tag tag, object? engineering, string source, System.Guid owner,
        LogicWriteKind kind = LogicWriteKind.Ordinary,
        CancellationToken cancellationToken = default);
}
