/*
 * Lets a type expose the ProcedureRefusal it carries.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;

namespace Lab.Desktop.Domain.Features.Process.Abstractions;

public interface IProcedureRefusal
{
    ProcedureRefusal Refusal { get; }
}
