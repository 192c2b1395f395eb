/*
 * Links a procedure to a process action by both ids, with its own `Id`.
 */
namespace Lab.Desktop.Domain.Features.Process.Definitions;

public sealed class ProcedureAction
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProcedureId { get; set; }
    public Procedure? Procedure { get; set; }
    public Guid ActionId { get; set; }
    public ProcessAction? Action { get; set; }
}
