using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Reporting;

/// <summary>
/// Where an action script's writes go: a variable is written at once, a tag write completes when
/// the device answers.
/// </summary>
public interface ILogicWriter
{
    LogicWriteOutcome Write(VariableDefinition variable, object? value);

    Task<LogicWriteOutcome> WriteAsync(Tag tag, object? engineering);
}
