using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>One variable a datalog offers to its template: what its values are, so a control bound to it is offered only what fits.</summary>
/// <param name="Key">Which variable - what the bindings name.</param>
/// <param name="Name">Its display name, the word a bindings editor names the variable by.</param>
/// <param name="OutputType">What its values are.</param>
public sealed record VariableChoice(string Key, string Name, ApplicationDataType OutputType);
