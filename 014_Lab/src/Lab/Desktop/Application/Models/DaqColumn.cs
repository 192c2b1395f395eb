/*
 * Binds a column to a tag, a variable or nothing, together with the data type its values take; the
 * factories set the binding and the type in one step.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Models;

public sealed class DaqColumn
{
    public Tag? Tag { get; init; }
    public VariableDefinition? Variable { get; init; }
    public ApplicationDataType DataType { get; init; } = ApplicationDataType.Real;
    public bool IsBound => Tag is not null || Variable is not null;
    /// <summary>
    /// A shared instance with no binding and the default Real type.
    /// </summary>
    public static DaqColumn Unbound { get; } = new();

    public static DaqColumn ForTag(Tag tag, ApplicationDataType dataType)
        => new()
        {
            Tag = tag,
            DataType = dataType,
        };

    /// <summary>
    /// The type is taken from the variable's OutputType, so unlike ForTag the caller cannot choose
    /// it.
    /// </summary>
    public static DaqColumn ForVariable(VariableDefinition variable)
        => new()
        {
            Variable = variable,
            DataType = variable.OutputType
        };
}
