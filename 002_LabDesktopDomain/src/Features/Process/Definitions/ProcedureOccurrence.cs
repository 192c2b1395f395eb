/*
 * Links a procedure to an occurrence definition by both ids, with its own `Id`.
 */
namespace Lab.Desktop.Domain.Features.Process.Definitions;

public sealed class ProcedureOccurrence
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProcedureId { get; set; }
    public Procedure? Procedure { get; set; }
    public Guid OccurrenceId { get; set; }
    public OccurrenceDefinition? Occurrence { get; set; }
}
